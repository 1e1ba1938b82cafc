// Stand-in for the host game's character helpers: CharacterDeathBehavior (puts the body in its death state), SetStateOnHurt (stuns, freezes, shocks), EntityLocator and VehicleSeat.
using System;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
        public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();
        [NonSerialized] public float deathTime = float.NegativeInfinity;

        public void OnDeath()
        {
            deathTime = Time.fixedTime;
            var body = GetComponent<CharacterBody>();
            if (body) body.OnDeathStart();
            var motor = GetComponent<CharacterMotor>();
            if (motor) motor.moveDirection = Vector3.zero;
            var locator = GetComponent<ModelLocator>();
            if (locator && locator.modelTransform)
            {
                var group = locator.modelTransform.GetComponent<HurtBoxGroup>();
                if (group) group.OnDeathStart();
            }
            if (deathStateMachine)
            {
                var state = EntityState.Instantiate(deathState);
                if (state == null) state = new GenericCharacterDeath();
                deathStateMachine.SetNextState(state);
            }
            if (idleStateMachine != null)
                foreach (var m in idleStateMachine)
                    if (m) m.SetNextState(new Idle());
        }
    }

    public class SetStateOnHurt : MonoBehaviour, IOnTakeDamageServerReceiver
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();
        public SerializableEntityStateType hurtState = new SerializableEntityStateType(typeof(StunState));
        public float hitThreshold = 0.1f;
        public bool canBeHitStunned = true;
        public bool canBeStunned = true;
        public bool canBeFrozen = true;
        public bool canBeShocked = true;

        bool Ready(out CharacterBody body)
        {
            body = GetComponent<CharacterBody>();
            return targetStateMachine && (!body || !body.healthComponent || body.healthComponent.alive);
        }

        void IdleOthers()
        {
            if (idleStateMachine == null) return;
            foreach (var m in idleStateMachine) if (m) m.SetNextState(new Idle());
        }

        public void SetStun(float duration)
        {
            if (!canBeStunned || !Ready(out _)) return;
            if (duration <= 0f) duration = 0.35f;
            targetStateMachine.SetInterruptState(new StunState { stunDuration = duration }, InterruptPriority.Frozen);
            IdleOthers();
        }

        public void SetFrozen(float duration)
        {
            if (!canBeFrozen || !Ready(out var body)) return;
            if (body && body.healthComponent) body.healthComponent.isInFrozenState = true;
            targetStateMachine.SetInterruptState(new FrozenState { freezeDuration = duration }, InterruptPriority.Frozen);
            IdleOthers();
        }

        public void SetShock(float duration)
        {
            if (!canBeShocked || !Ready(out _)) return;
            targetStateMachine.SetInterruptState(new StunState { stunDuration = duration }, InterruptPriority.Frozen);
            IdleOthers();
        }

        public void SetPain()
        {
            if (!canBeHitStunned || !Ready(out _)) return;
            var s = EntityState.Instantiate(hurtState);
            if (s != null) targetStateMachine.SetInterruptState(s, InterruptPriority.Pain);
        }

        public void Cleanse()
        {
            var body = GetComponent<CharacterBody>();
            if (body && body.healthComponent) body.healthComponent.isInFrozenState = false;
            if (targetStateMachine && (targetStateMachine.state is StunState || targetStateMachine.state is FrozenState))
                targetStateMachine.SetNextStateToMain();
        }

        public void OnTakeDamageServer(DamageReport damageReport)
        {
            var info = damageReport.damageInfo;
            var t = info.damageType.damageType;
            if ((t & DamageType.Freeze2s) != 0) SetFrozen(2f);
            else if ((t & DamageType.Shock5s) != 0) SetShock(5f);
            else if ((t & DamageType.Stun1s) != 0) SetStun(1f);
            else if (canBeHitStunned && damageReport.victim && damageReport.victim.fullCombinedHealth > 0f
                     && damageReport.damageDealt > damageReport.victim.fullCombinedHealth * hitThreshold) SetPain();
        }
    }

    public class EntityLocator : MonoBehaviour
    {
        public GameObject entity;
    }

    public class VehicleSeat : MonoBehaviour
    {
        public Transform seatPosition;
        public Transform exitPosition;
        public bool ejectOnCollision;
        public bool hidePassenger = true;
        public CharacterBody currentPassengerBody;
        public InputBankTest currentPassengerInputBank;
        public event Action<GameObject> onPassengerExit;

        public void EjectPassenger()
        {
            var b = currentPassengerBody;
            currentPassengerBody = null;
            currentPassengerInputBank = null;
            if (b)
            {
                b.currentVehicleObject = null;
                onPassengerExit?.Invoke(b.gameObject);
            }
        }
    }
}
