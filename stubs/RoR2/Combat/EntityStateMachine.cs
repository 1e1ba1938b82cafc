// Stand-in for the host game's EntityStateMachine: runs one EntityState at a time, with queued next states and interrupt priorities.
using System;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public struct CommonComponentCache
    {
        public Transform transform;
        public CharacterBody characterBody;
        public CharacterMotor characterMotor;
        public CharacterDirection characterDirection;
        public RigidbodyMotor rigidbodyMotor;
        public InputBankTest inputBank;
        public ModelLocator modelLocator;
        public HealthComponent healthComponent;
        public TeamComponent teamComponent;
        public SkillLocator skillLocator;
        public SfxLocator sfxLocator;
        public CameraTargetParams cameraTargetParams;

        public CommonComponentCache(GameObject gameObject)
        {
            transform = gameObject.transform;
            characterBody = gameObject.GetComponent<CharacterBody>();
            characterMotor = gameObject.GetComponent<CharacterMotor>();
            characterDirection = gameObject.GetComponent<CharacterDirection>();
            rigidbodyMotor = gameObject.GetComponent<RigidbodyMotor>();
            inputBank = gameObject.GetComponent<InputBankTest>();
            modelLocator = gameObject.GetComponent<ModelLocator>();
            healthComponent = gameObject.GetComponent<HealthComponent>();
            teamComponent = gameObject.GetComponent<TeamComponent>();
            skillLocator = gameObject.GetComponent<SkillLocator>();
            sfxLocator = gameObject.GetComponent<SfxLocator>();
            cameraTargetParams = gameObject.GetComponent<CameraTargetParams>();
        }
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName = "";
        public SerializableEntityStateType initialStateType = new SerializableEntityStateType(typeof(Uninitialized));
        public SerializableEntityStateType mainStateType = new SerializableEntityStateType(typeof(Idle));
        [NonSerialized] public EntityState state;
        [NonSerialized] public EntityState nextState;
        [NonSerialized] public bool destroying;
        [NonSerialized] public CommonComponentCache commonComponents;
        [NonSerialized] public NetworkIdentity networkIdentity;
        bool cached;

        void EnsureCache()
        {
            if (cached) return;
            cached = true;
            commonComponents = new CommonComponentCache(gameObject);
            networkIdentity = GetComponent<NetworkIdentity>();
        }

        void Awake()
        {
            cached = false;
            EnsureCache();
            nextState = null;
            destroying = false;
            state = new Uninitialized { outer = this };
        }

        void Start()
        {
            cached = false;
            EnsureCache();
            if (nextState == null && (state == null || state is Uninitialized))
            {
                var initial = EntityState.Instantiate(initialStateType);
                if (initial == null || initial is Uninitialized) initial = EntityState.Instantiate(mainStateType);
                if (initial != null) SetState(initial);
            }
        }

        public void SetNextState(EntityState newNextState)
        {
            if (newNextState == null) return;
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain()
        {
            SetNextState(EntityState.Instantiate(mainStateType) ?? new Idle());
        }

        public bool CanInterruptState(InterruptPriority interruptPriority)
        {
            var current = nextState ?? state;
            return current == null || current.GetMinimumInterruptPriority() <= interruptPriority;
        }

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        public bool IsInMainState() => state != null && state.GetType() == mainStateType.stateType;

        public bool HasPendingState() => nextState != null;

        // Stand-in extra: raised for every state a machine enters (before its OnEnter), for the start's account and tests.
        public static event Action<EntityStateMachine, EntityState> onStateEnteredGlobal;

        /// <summary>
        /// Exceptions from the old state's OnExit, the entered event and the new state's OnEnter
        /// are logged here and the switch still completes, whereas the game's machine lets them
        /// escape; the game's machine also sends authoritative state changes over the network,
        /// which nothing here does.
        /// </summary>
        public void SetState(EntityState newState)
        {
            if (newState == null) return;
            EnsureCache();
            nextState = null;
            newState.outer = this;
            var old = state;
            if (old != null)
            {
                old.ModifyNextState(newState);
                try { old.OnExit(); }
                catch (Exception e) { EngineLoop.LogException(e); }
            }
            state = newState;
            try { onStateEnteredGlobal?.Invoke(this, newState); }
            catch (Exception e) { EngineLoop.LogException(e); }
            try { state.OnEnter(); }
            catch (Exception e) { EngineLoop.LogException(e); }
        }

        void Update()
        {
            if (state == null) return;
            try { state.Update(); }
            catch (Exception e) { EngineLoop.LogException(e); }
        }

        void FixedUpdate()
        {
            ManagedFixedUpdate(Time.fixedDeltaTime);
        }

        public void ManagedFixedUpdate(float deltaTime) => On.RoR2.EntityStateMachine.Invoke_ManagedFixedUpdate((s, dt) => s.ManagedFixedUpdateCore(dt), this, deltaTime);

        void ManagedFixedUpdateCore(float deltaTime)
        {
            if (nextState != null) SetState(nextState);
            if (state == null) return;
            try { state.FixedUpdate(); }
            catch (Exception e) { EngineLoop.LogException(e); }
            if (nextState != null) SetState(nextState);
        }

        void OnDestroy()
        {
            destroying = true;
            if (state != null)
            {
                try { state.OnExit(); }
                catch (Exception e) { EngineLoop.LogException(e); }
                state = null;
            }
        }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (!gameObject) return null;
            foreach (var machine in gameObject.GetComponents<EntityStateMachine>())
                if (machine.customName == customName) return machine;
            return null;
        }
    }

    public class SfxLocator : MonoBehaviour
    {
        public string deathSound = "";
        public string barkSound = "";
        public string openSound = "";
        public string landingSound = "";
        public string fallDamageSound = "";
        public string aliveLoopStart = "";
        public string aliveLoopStop = "";
        public string sprintLoopStart = "";
        public string sprintLoopStop = "";
    }
}
