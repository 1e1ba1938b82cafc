// Stand-in for RoR2's network users, camera rig, stage objects (teleporter, bosses, interactables, map zones) and music.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace RoR2
{
    public class NetworkUser : NetworkBehaviour
    {
        private static readonly List<NetworkUser> instances = new List<NetworkUser>();
        private static readonly List<NetworkUser> localPlayers = new List<NetworkUser>();
        public static readonly List<NetworkUser> instancesList = instances;
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instances.AsReadOnly();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyLocalPlayersList = localPlayers.AsReadOnly();
        public static event Action<NetworkUser> onPostNetworkUserStart;
        public static event Action<NetworkUser> onNetworkUserBodyPreferenceChanged;

        public LocalUser localUser;
        public GameObject masterObject;
        public BodyIndex bodyIndexPreference = BodyIndex.None;
        public string userName = "Player";
        public readonly List<UnlockableDef> unlockables = new List<UnlockableDef>();
        public uint lunarCoins;
        public bool isParticipating = true;

        public bool isLocalPlayer => localUser != null;
        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;

        protected void Awake()
        {
            instances.Add(this);
        }

        protected void OnDestroy()
        {
            instances.Remove(this);
            localPlayers.Remove(this);
            if (localUser != null && localUser.currentNetworkUser == this) localUser.currentNetworkUser = null;
        }

        // Links this network user to a local user (one host, so every user is local).
        public void Link(LocalUser user)
        {
            localUser = user;
            if (!localPlayers.Contains(this)) localPlayers.Add(this);
            if (user.userProfile != null)
            {
                userName = user.userProfile.name;
                unlockables.Clear();
                unlockables.AddRange(user.userProfile.unlockables);
                UserProfile.onUnlockableGranted += (p, u) =>
                {
                    if (this && p == user.userProfile && !unlockables.Contains(u)) unlockables.Add(u);
                };
            }
            user.LinkNetworkUser(this);
            onPostNetworkUserStart?.Invoke(this);
        }

        public void SetBodyPreference(BodyIndex newBodyIndexPreference)
        {
            bodyIndexPreference = newBodyIndexPreference;
            onNetworkUserBodyPreferenceChanged?.Invoke(this);
        }
        public bool HasUnlockable(UnlockableDef unlockableDef) => !unlockableDef || unlockables.Contains(unlockableDef);
    }

    public struct CameraState
    {
        public Vector3 position;
        public Quaternion rotation;
        public float fov;
    }

    public interface ICameraStateProvider
    {
        void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState);
        bool IsUserLookAllowed(CameraRigController cameraRigController);
        bool IsUserControlAllowed(CameraRigController cameraRigController);
        bool IsHudAllowed(CameraRigController cameraRigController);
    }

    public class CameraRigController : MonoBehaviour
    {
        private static readonly List<CameraRigController> instances = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = instances.AsReadOnly();

        public Camera sceneCam;
        public Camera uiCam;
        public GameObject nextTarget;
        public bool createHud = true;
        public bool suppressPlayerCameras;
        public bool enableFading = true;
        public float baseFov = 60f;
        public float fadeStartDistance = 1f;
        public float fadeEndDistance = 4f;
        public RoR2.UI.HUD hud;
        public LocalUser localUserViewer;
        public NetworkUser viewer;
        public CameraState currentCameraState;
        public CameraState desiredCameraState;
        public CameraTargetParams targetParams;
        public ICameraStateProvider cameraStateProvider { get; private set; }
        public TeamIndex targetTeamIndex { get; private set; } = TeamIndex.None;
        public CharacterBody targetBody { get; private set; }
        private GameObject targetObject;

        public GameObject target
        {
            get => targetObject;
            set
            {
                targetObject = value;
                nextTarget = value;
                targetBody = value ? value.GetComponent<CharacterBody>() : null;
                targetParams = value ? value.GetComponent<CameraTargetParams>() : null;
                targetTeamIndex = targetBody && targetBody.teamComponent ? targetBody.teamComponent.teamIndex : TeamIndex.None;
            }
        }

        protected void Awake()
        {
            instances.Add(this);
            if (!sceneCam) sceneCam = GetComponentInChildren<Camera>();
            currentCameraState = new CameraState { position = transform.position, rotation = transform.rotation, fov = baseFov };
        }

        protected void OnDestroy() => instances.Remove(this);

        protected void LateUpdate()
        {
            if (localUserViewer != null && localUserViewer.cachedBodyObject != targetObject && localUserViewer.cachedBodyObject) nextTarget = localUserViewer.cachedBodyObject;
            if (nextTarget != targetObject) target = nextTarget;
            var state = currentCameraState;
            // cameraStateProvider has only a private setter that nothing in this stub calls, so
            // the fixed follow below always runs: 6 units behind the aim and 1.5 up, with
            // targetParams, pitch limits and fov ignored. The game's rig can hand the camera to an
            // override provider and builds its view from the target's camera params.
            if (cameraStateProvider != null) cameraStateProvider.GetCameraState(this, ref state);
            else if (targetBody)
            {
                var aim = targetBody.inputBank ? targetBody.inputBank.aimDirection : targetBody.transform.forward;
                var pivot = targetBody.corePosition;
                state.rotation = Quaternion.LookRotation(aim);
                state.position = pivot - aim * 6f + Vector3.up * 1.5f;
            }
            currentCameraState = state;
            transform.SetPositionAndRotation(state.position, state.rotation);
            if (sceneCam) sceneCam.transform.SetPositionAndRotation(state.position, state.rotation);
        }
    }

    public struct BlendableFloat
    {
        public float value;
        public float alpha;
        public BlendableFloat(float value) { this.value = value; alpha = 1f; }
        public static implicit operator BlendableFloat(float value) => new BlendableFloat(value);
    }

    public struct BlendableVector3
    {
        public Vector3 value;
        public float alpha;
        public BlendableVector3(Vector3 value) { this.value = value; alpha = 1f; }
        public static implicit operator BlendableVector3(Vector3 value) => new BlendableVector3(value);
    }

    public struct BlendableBool
    {
        public bool value;
        public float alpha;
        public BlendableBool(bool value) { this.value = value; alpha = 1f; }
        public static implicit operator BlendableBool(bool value) => new BlendableBool(value);
    }

    public struct CharacterCameraParamsData
    {
        public BlendableFloat minPitch;
        public BlendableFloat maxPitch;
        public BlendableFloat wallCushion;
        public BlendableFloat pivotVerticalOffset;
        public BlendableVector3 idealLocalCameraPos;
        public BlendableFloat fov;
        public BlendableBool isFirstPerson;
        public BlendableFloat overrideFirstPersonFadeDuration;

        public static readonly CharacterCameraParamsData basic = new CharacterCameraParamsData
        {
            minPitch = -70f,
            maxPitch = 70f,
            wallCushion = 0.1f,
            pivotVerticalOffset = 1.6f,
            idealLocalCameraPos = new Vector3(0f, 0f, -12f),
            fov = 60f,
            isFirstPerson = false,
        };
    }

    public class CharacterCameraParams : ScriptableObject
    {
        public CharacterCameraParamsData data = CharacterCameraParamsData.basic;
    }

    public class CameraTargetParams : MonoBehaviour
    {
        public struct CameraParamsOverrideHandle
        {
            internal object target;
            public bool isValid => target != null;
        }

        public struct CameraParamsOverrideRequest
        {
            public CharacterCameraParamsData cameraParamsData;
            public float priority;
        }

        private class Override
        {
            public CameraParamsOverrideRequest request;
        }

        public CharacterCameraParams cameraParams;
        public Transform cameraPivotTransform;
        public float fovOverride = -1f;
        public bool dontRaycastToPivot;
        public CharacterCameraParamsData currentCameraParamsData;
        private readonly List<Override> overrides = new List<Override>();

        protected void Awake()
        {
            if (!cameraParams) cameraParams = ScriptableObject.CreateInstance<CharacterCameraParams>();
            currentCameraParamsData = cameraParams.data;
        }

        /// <summary>
        /// transitionDuration is ignored here, and the new request takes effect at once even if a
        /// higher-priority override is active; the game blends between parameter sets over the
        /// transition.
        /// </summary>
        public CameraParamsOverrideHandle AddParamsOverride(CameraParamsOverrideRequest request, float transitionDuration = 0.2f)
        {
            var o = new Override { request = request };
            overrides.Add(o);
            currentCameraParamsData = request.cameraParamsData;
            return new CameraParamsOverrideHandle { target = o };
        }

        public CameraParamsOverrideHandle RemoveParamsOverride(CameraParamsOverrideHandle handle, float transitionDuration = 0.2f)
        {
            overrides.Remove(handle.target as Override);
            var top = overrides.OrderByDescending(x => x.request.priority).FirstOrDefault();
            currentCameraParamsData = top != null ? top.request.cameraParamsData : cameraParams ? cameraParams.data : CharacterCameraParamsData.basic;
            return default;
        }
    }

    public class CombatSquad : MonoBehaviour
    {
        private readonly List<CharacterMaster> members = new List<CharacterMaster>();
        /// <summary>
        /// Nothing in this stub adds members or raises onDefeatedServer, so BossGroup's defeat
        /// event never fires from here; the game raises it once every member of the squad has died.
        /// </summary>
        public event Action onDefeatedServer;
    }

    public class BossGroup : MonoBehaviour
    {
        public static event Action<BossGroup> onBossGroupStartServer;
        public static event Action<BossGroup> onBossGroupDefeatedServer;
        public CombatSquad combatSquad;
        public bool shouldDisplayHealthBarOnHud = true;
        public string bestObservedName = "";
        public string bestObservedSubtitle = "";
        public int bonusRewardCount;

        protected void Awake()
        {
            combatSquad = GetComponent<CombatSquad>() ?? gameObject.AddComponent<CombatSquad>();
            combatSquad.onDefeatedServer += () => onBossGroupDefeatedServer?.Invoke(this);
            onBossGroupStartServer?.Invoke(this);
        }
    }

    /// <summary>
    /// This stub never spends monsterCredit or spawns anything, whereas the game's combat director
    /// spends its credit to spawn monsters.
    /// </summary>
    public class CombatDirector : MonoBehaviour
    {
        public CombatSquad combatSquad;
        public float monsterCredit;
        public float creditMultiplier = 1f;
        public bool shouldSpawnOneWave;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public Xoroshiro128Plus rng = new Xoroshiro128Plus(0UL);

        protected void Awake()
        {
            combatSquad = GetComponent<CombatSquad>();
        }
    }

    /// <summary>
    /// Here the teleporter is no IInteractable and nothing raises onTeleporterBeginChargingGlobal,
    /// so it can't be charged; the game's teleporter starts charging on interaction and raises that
    /// event.
    /// </summary>
    public class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance { get; private set; }
        public static event Action<TeleporterInteraction> onTeleporterBeginChargingGlobal;

        public BossGroup bossGroup;
        public CombatDirector bossDirector;
        public float holdoutZoneRadius = 60f;

        protected void Awake()
        {
            instance = this;
            if (!GetComponent<CombatSquad>()) gameObject.AddComponent<CombatSquad>();
            bossGroup = GetComponent<BossGroup>() ?? gameObject.AddComponent<BossGroup>();
            bossDirector = GetComponent<CombatDirector>() ?? gameObject.AddComponent<CombatDirector>();
            bossDirector.combatSquad = bossGroup.combatSquad;
        }

        protected void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }

    public enum CostTypeIndex
    {
        None,
        Money,
        PercentHealth,
        LunarCoin,
        WhiteItem,
        GreenItem,
        RedItem,
        Equipment,
        VolatileBattery,
        LunarItemOrEquipment,
        BossItem,
        ArtifactShellKillerItem,
        TreasureCacheItem,
        TreasureCacheVoidItem,
        VoidCoin,
        Count,
    }

    public enum Interactability
    {
        Disabled,
        ConditionsNotMet,
        Available,
    }

    public interface IInteractable
    {
        string GetContextString(Interactor activator);
        Interactability GetInteractability(Interactor activator);
        void OnInteractionBegin(Interactor activator);
        bool ShouldIgnoreSpherecastForInteractibility(Interactor activator);
        bool ShouldShowOnScanner();
    }

    [Serializable]
    public class InteractorUnityEvent : UnityEvent<Interactor>
    {
    }

    public class Interactor : MonoBehaviour
    {
        public float maxInteractionDistance = 1f;

        public void AttemptInteraction(GameObject interactableObject)
        {
            var interactable = interactableObject ? interactableObject.GetComponent<IInteractable>() : null;
            if (interactable != null && interactable.GetInteractability(this) == Interactability.Available) interactable.OnInteractionBegin(this);
        }

        /// <summary>
        /// raycastRay and maxRaycastDistance are ignored in this stub, and only available
        /// PurchaseInteraction objects count, nearest to overlapPosition within overlapRadius; the
        /// game's interactor also finds other interactables such as pickups and the teleporter.
        /// </summary>
        public GameObject FindBestInteractableObject(Ray raycastRay, float maxRaycastDistance, Vector3 overlapPosition, float overlapRadius)
        {
            GameObject best = null;
            float bestDistance = float.MaxValue;
            foreach (var pi in FindObjectsOfType<PurchaseInteraction>())
            {
                float d = Vector3.Distance(pi.transform.position, overlapPosition);
                if (d <= overlapRadius && d < bestDistance && pi.available)
                {
                    best = pi.gameObject;
                    bestDistance = d;
                }
            }
            return best;
        }
    }

    // A player body's driver of its interactor: the nearest interactable within reach, used when interact is pressed
    // (or, held, every quarter second).
    public class InteractionDriver : MonoBehaviour
    {
        public Interactor interactor;
        public InputBankTest inputBank;
        public CharacterBody characterBody;
        public GameObject currentInteractable { get; private set; }
        private float interactableCooldown;

        protected void Awake()
        {
            interactor = GetComponent<Interactor>();
            inputBank = GetComponent<InputBankTest>();
            characterBody = GetComponent<CharacterBody>();
        }

        protected void FixedUpdate()
        {
            if (!interactor || !inputBank || !characterBody) return;
            float reach = interactor.maxInteractionDistance;
            currentInteractable = interactor.FindBestInteractableObject(inputBank.GetAimRay(), reach, characterBody.corePosition, reach);
            interactableCooldown -= Time.fixedDeltaTime;
            if (!characterBody.hasEffectiveAuthority || !(inputBank.interact.justPressed || (inputBank.interact.down && interactableCooldown <= 0f))) return;
            interactableCooldown = 0.25f;
            if (currentInteractable) interactor.AttemptInteraction(currentInteractable);
        }
    }

    public class PurchaseInteraction : MonoBehaviour, IInteractable
    {
        public string displayNameToken = "";
        public string contextToken = "";
        public CostTypeIndex costType;
        public bool available = true;
        public int cost;
        public bool automaticallyScaleCostWithDifficulty;
        public bool setUnavailableOnTeleporterActivated;
        public bool isShrine;
        public bool isGoldShrine;
        public bool lockGameObject;
        public bool ignoreSpherecastForInteractability;
        public InteractorUnityEvent onPurchase = new InteractorUnityEvent();

        public void SetAvailable(bool newAvailable) => available = newAvailable;
        public string GetContextString(Interactor activator) => Language.GetString(contextToken);
        public Interactability GetInteractability(Interactor activator) => available ? Interactability.Available : Interactability.Disabled;
        /// <summary>
        /// Cost and costType are neither checked nor paid here; the game's purchase takes the cost
        /// from the activator before onPurchase runs.
        /// </summary>
        public void OnInteractionBegin(Interactor activator)
        {
            if (!available) return;
            onPurchase?.Invoke(activator);
        }
        public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator) => ignoreSpherecastForInteractability;
        public bool ShouldShowOnScanner() => available;
    }

    public class MapZone : MonoBehaviour
    {
        public enum TriggerType
        {
            TriggerExit,
            TriggerEnter,
        }

        public enum ZoneType
        {
            OutOfBounds,
            KickOutPlayers,
        }

        public TriggerType triggerType;
        public ZoneType zoneType;

        protected void OnTriggerEnter(Collider other)
        {
            if (triggerType == TriggerType.TriggerEnter) TryZoneStart(other);
        }

        protected void OnTriggerExit(Collider other)
        {
            if (triggerType == TriggerType.TriggerExit) TryZoneStart(other);
        }

        public void TryZoneStart(Collider other) => On.RoR2.MapZone.Invoke_TryZoneStart((s, c) => s.TryZoneStartCore(c), this, other);

        private void TryZoneStartCore(Collider other)
        {
            var body = other ? other.GetComponent<CharacterBody>() : null;
            if (!body || zoneType != ZoneType.OutOfBounds) return;
            // out of bounds: the body is put back on the ground near the origin
            body.transform.position = Vector3.up * 2f;
        }
    }

    /// <summary>
    /// Plays no music in this stub; the game's controller drives the music.
    /// </summary>
    public class MusicController : MonoBehaviour
    {
        public static MusicController Instance { get; private set; }
        private ulong musicListenerId;
        public GameObject target;
        public bool enableMusicSystem = true;

        protected void Awake()
        {
            Instance = this;
            musicListenerId = 1;
        }

        protected void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
