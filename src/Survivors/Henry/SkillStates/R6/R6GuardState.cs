/*
 * Holds a guard stance while the secondary button is held. It marks the R6Guard component as
 * guarding, stops sprinting and keeps the guard pose playing. Each authority tick it checks the
 * "Weapon" state machine and drops the guard when a heavy attack is underway. On exit it clears
 * the guard flag and fades out the pose only if that pose is still showing.
 */
using EntityStates;
using EntityStates.Commando;
using EvriNia.Survivors.Henry.Components;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry.SkillStates.R6
{
    /// <summary>
    /// Guard (held secondary): keeps the guard raised while the button is held; charged or heavy
    /// primary attacks and sword swings drop it.
    /// </summary>
    public class R6GuardState : BaseSkillState
    {
        private const string GestureLayer = "Gesture, Override";
        private const string GuardAnim = "BlockGuard";

        private R6Guard guard;
        private Animator animator;
        /// <summary>
        /// Stays at -1 when there is no animator or the layer is missing, which turns off the pose
        /// upkeep in Update.
        /// </summary>
        private int layer = -1;
        private EntityStateMachine weaponMachine;

        public override void OnEnter()
        {
            base.OnEnter();
            guard = GetComponent<R6Guard>();
            if (guard) guard.SetGuarding(true);
            weaponMachine = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            animator = GetModelAnimator();
            if (animator) layer = animator.GetLayerIndex(GestureLayer);
            PlayCrossfade(GestureLayer, GuardAnim, 0.08f);
            if (characterBody) characterBody.isSprinting = false;
            StartAimMode(1f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterBody) characterBody.SetAimTimer(1f);
            if (!isAuthority) return;
            // Sprint is cleared every tick, not just on entry, so sprint input can't resume
            // mid-guard.
            if (characterBody) characterBody.isSprinting = false;
            if (!IsHeld() || PrimaryBreaksGuard())
                outer.SetNextStateToMain();
        }

        public override void Update()
        {
            base.Update();
            // Return to the guard pose whenever the gesture layer falls back to empty.
            if (!animator || layer < 0 || !animator.isActiveAndEnabled) return;
            // Waiting out transitions keeps a crossfade that is already under way from being cut
            // off.
            if (animator.IsInTransition(layer)) return;
            if (animator.GetCurrentAnimatorStateInfo(layer).IsName("BufferEmpty"))
                animator.CrossFadeInFixedTime(GuardAnim, 0.1f, layer);
        }

        /// <summary>
        /// Virtual so that a subclass can decide what counts as holding the guard.
        /// </summary>
        protected virtual bool IsHeld()
            => inputBank && inputBank.skill2.down;

        private bool PrimaryBreaksGuard()
        {
            if (!weaponMachine) return false;
            switch (weaponMachine.state)
            {
                // A ChargePunch breaks guard only while it is charging, and a PunchAttack only at
                // half charge or more. The full-power punches and sword swings always break it.
                case ChargePunch charging: return charging.IsCharging;
                case PunchAttack punch: return punch.charge >= 0.5f;
                case FullPowerPunch _:
                case FullPowerPunchAttack _:
                case ClassicSwordSwing _:
                    return true;
                default: return false;
            }
        }

        public override void OnExit()
        {
            if (guard) guard.SetGuarding(false);
            if (animator && layer >= 0)
            {
                var now = animator.GetCurrentAnimatorStateInfo(layer);
                // The layer is cleared only if it still shows the guard, so a gesture started by
                // the next state is left alone.
                if (now.IsName(GuardAnim)) PlayCrossfade(GestureLayer, "BufferEmpty", 0.15f);
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
