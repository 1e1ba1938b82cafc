/*
 * Holds the caster in a charge-up pose and keeps refreshing the aim timer each fixed step. Once
 * the windup has passed, the authority switches the state machine to FullPowerPunchAttack.
 */
using UnityEngine;
using EntityStates;
using RoR2;

namespace EvriNia.Survivors.Henry.SkillStates.R6
{
    /// <summary>풀파워 펀치 — 대기 단계</summary>
    public class FullPowerPunch : BaseSkillState
    {
        private float windup;

        public override void OnEnter()
        {
            base.OnEnter();
            // Windup shrinks with attack speed: at 1.1 it is 2.2 / 1.1 = 2.0 seconds.
            windup = 2.2f / attackSpeedStat;
            StartAimMode(windup + 1f, false);
            PlayCrossfade("Gesture, Override", "PunchWindup", 0.15f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterBody) characterBody.SetAimTimer(1f);
            if (isAuthority && fixedAge >= windup)
            {
                outer.SetNextState(new FullPowerPunchAttack());
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
