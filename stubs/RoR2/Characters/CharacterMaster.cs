// Stand-in for the host game's CharacterMaster (the controller that spawns its body with its loadout, links and respawns it), MinionOwnership and PlayerCharacterMasterController.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterMaster : NetworkBehaviour
    {
        public GameObject bodyPrefab;
        public bool spawnOnStart;
        [SerializeField] TeamIndex _teamIndex = TeamIndex.Neutral;
        public bool destroyOnBodyDeath = true;
        public bool preventGameOver;
        public bool isBoss;
        public bool killedByUnsafeArea;
        public bool godMode;
        [NonSerialized] public uint money;
        [NonSerialized] public bool lostBodyToDeath;
        [NonSerialized] public Loadout loadout = new Loadout();
        [NonSerialized] public Vector3 deathFootPosition;
        [NonSerialized] public Vector3 deathAimVector;
        [NonSerialized] public float luck;
        GameObject bodyInstanceObjectRef;
        bool trueKilled;
        bool extraLifePending;
        Inventory cachedInventory;

        public static readonly List<CharacterMaster> instancesList = new List<CharacterMaster>();
        public static readonly ReadOnlyCollection<CharacterMaster> readOnlyInstancesList = new ReadOnlyCollection<CharacterMaster>(instancesList);
        public static event Action<CharacterMaster> onStartGlobal;
        public static event Action<CharacterMaster> onCharacterMasterDiscovered;
        public static event Action<CharacterMaster> onCharacterMasterLost;
        public event Action<CharacterBody> onBodyStart;
        public event Action<CharacterBody> onBodyDeath;
        public event Action onBodyDestroyed;

        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set
            {
                _teamIndex = value;
                var body = GetBody();
                if (body && body.teamComponent) body.teamComponent.teamIndex = value;
            }
        }

        public Inventory inventory
        {
            get { if (!cachedInventory) cachedInventory = GetComponent<Inventory>(); return cachedInventory; }
        }

        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();
        public bool hasBody => bodyInstanceObjectRef;
        public bool IsDeadAndOutOfLivesServer() => (!GetBody() || !GetBody().healthComponent || !GetBody().healthComponent.alive) && !IsExtraLifePendingServer();
        public bool IsExtraLifePendingServer() => extraLifePending;

        void Awake()
        {
            bodyInstanceObjectRef = null;
            trueKilled = false;
            loadout = new Loadout();                                           // each master its own, not the prefab's
            if (!GetComponent<Inventory>()) cachedInventory = gameObject.AddComponent<Inventory>();
        }

        void OnEnable()
        {
            if (!instancesList.Contains(this))
            {
                instancesList.Add(this);
                onCharacterMasterDiscovered?.Invoke(this);
            }
        }

        void OnDisable()
        {
            if (instancesList.Remove(this)) onCharacterMasterLost?.Invoke(this);
        }

        void Start()
        {
            try { onStartGlobal?.Invoke(this); } catch (Exception e) { EngineLoop.LogException(e); }
            if (spawnOnStart && !hasBody) SpawnBody(transform.position, transform.rotation);
        }

        void OnDestroy()
        {
            instancesList.Remove(this);
        }

        public CharacterBody GetBody() => bodyInstanceObjectRef ? bodyInstanceObjectRef.GetComponent<CharacterBody>() : null;
        public GameObject GetBodyObject() => bodyInstanceObjectRef;

        /// <summary>
        /// SpawnBody runs on clients as well as the server here, and only the NetworkServer.Spawn
        /// call waits for an active server. In the game, SpawnBody is server-only and returns null
        /// when no server is active.
        /// </summary>
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab)
            {
                Debug.LogError("CharacterMaster.SpawnBody: " + name + " has no body prefab.");
                return null;
            }
            if (bodyInstanceObjectRef) Destroy(bodyInstanceObjectRef);
            var prefabBody = bodyPrefab.GetComponent<CharacterBody>();
            float foot = prefabBody ? prefabBody.FootOffset() : 0f;
            var bodyObject = Instantiate(bodyPrefab, position + Vector3.up * foot, rotation);
            bodyObject.SetActive(true);
            var spawned = bodyObject.GetComponent<CharacterBody>();
            if (spawned) spawned.SetLoadoutServer(loadout);
            if (NetworkServer.active && bodyObject.GetComponent<NetworkIdentity>()) NetworkServer.Spawn(bodyObject);
            return LinkBody(bodyObject);
        }

        CharacterBody LinkBody(GameObject bodyObject)
        {
            bodyInstanceObjectRef = bodyObject;
            lostBodyToDeath = false;
            var body = bodyObject.GetComponent<CharacterBody>();
            if (!body) return null;
            body.masterObject = gameObject;
            body.CacheComponents();
            if (body.teamComponent) body.teamComponent.teamIndex = teamIndex;
            var cd = bodyObject.GetComponent<CharacterDirection>();
            if (cd) cd.yaw = bodyObject.transform.eulerAngles.y;
            var im = bodyObject.GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
            if (im) im.SetPosition(bodyObject.transform.position);
            body.statsDirty = true;
            body.RecalculateStats();
            body.InitializeHealth();
            if (godMode && body.healthComponent) body.healthComponent.godMode = true;
            foreach (var ai in GetComponents<RoR2.CharacterAI.BaseAI>()) if (ai) ai.OnBodyStart(body);
            var pcmc = playerCharacterMasterController;
            if (pcmc) pcmc.OnBodyStart(body);
            try { onBodyStart?.Invoke(body); } catch (Exception e) { EngineLoop.LogException(e); }
            return body;
        }

        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool wasRevivedMidStage = false)
        {
            if (bodyInstanceObjectRef) Destroy(bodyInstanceObjectRef);
            bodyInstanceObjectRef = null;
            trueKilled = false;
            return SpawnBody(footPosition, rotation);
        }

        public void OnBodyDeath(CharacterBody body) =>
            On.RoR2.CharacterMaster.Invoke_OnBodyDeath((s, b) => s.OnBodyDeathCore(b), this, body);

        void OnBodyDeathCore(CharacterBody body)
        {
            if (!body || body.gameObject != bodyInstanceObjectRef) return;
            lostBodyToDeath = true;
            deathFootPosition = body.footPosition;
            deathAimVector = body.inputBank ? body.inputBank.aimDirection : body.transform.forward;
            try { onBodyDeath?.Invoke(body); } catch (Exception e) { EngineLoop.LogException(e); }
            foreach (var ai in GetComponents<RoR2.CharacterAI.BaseAI>()) if (ai) ai.OnBodyDeath(body);
            // Only the ExtraLife item grants the delayed revive here. The game also revives a
            // master that holds its void extra-life item.
            if (!trueKilled && HasExtraLife())
            {
                var inv = inventory;
                var extra = ItemCatalog.FindItemIndex("ExtraLife");
                inv.RemoveItem(extra, 1);
                var consumed = ItemCatalog.FindItemIndex("ExtraLifeConsumed");
                if (consumed != ItemIndex.None) inv.GiveItem(consumed, 1);
                extraLifePending = true;
                StartCoroutine(RespawnLater(2f, deathFootPosition, Quaternion.LookRotation(new Vector3(deathAimVector.x, 0f, deathAimVector.z).sqrMagnitude > 0f ? new Vector3(deathAimVector.x, 0f, deathAimVector.z) : Vector3.forward)));
                return;
            }
            preventGameOver = false;
            if (destroyOnBodyDeath && !playerCharacterMasterController) Destroy(gameObject, 1f);
        }

        IEnumerator RespawnLater(float delay, Vector3 foot, Quaternion rotation)
        {
            yield return new WaitForSeconds(delay);
            extraLifePending = false;
            Respawn(foot, rotation, true);
        }

        bool HasExtraLife()
        {
            var inv = inventory;
            if (!inv) return false;
            var extra = ItemCatalog.FindItemIndex("ExtraLife");
            return extra != ItemIndex.None && inv.GetItemCount(extra) > 0;
        }

        public void TrueKill() => TrueKill(null, null, default);

        public void TrueKill(GameObject killerOverride, GameObject inflictorOverride = null, DamageTypeCombo damageTypeOverride = default)
        {
            trueKilled = true;
            var body = GetBody();
            if (body && body.healthComponent && body.healthComponent.alive) body.healthComponent.Suicide(killerOverride, inflictorOverride, damageTypeOverride);
            else if (body) OnBodyDeath(body);
            if (destroyOnBodyDeath) Destroy(gameObject, 1f);
        }

        public void DestroyBody()
        {
            if (bodyInstanceObjectRef) Destroy(bodyInstanceObjectRef);
            bodyInstanceObjectRef = null;
            try { onBodyDestroyed?.Invoke(); } catch (Exception e) { EngineLoop.LogException(e); }
        }

        public void SetLoadoutServer(Loadout newLoadout)
        {
            if (newLoadout == null) return;
            newLoadout.Copy(loadout);
            var body = GetBody();
            if (body) body.SetLoadoutServer(loadout);
        }
    }

    public class MinionOwnership : MonoBehaviour
    {
        [NonSerialized] public CharacterMaster ownerMaster;
        public static event Action<MinionOwnership> onMinionOwnerChangedGlobal;
        public event Action<CharacterMaster> onOwnerChanged;

        public void SetOwner(CharacterMaster newOwnerMaster)
        {
            ownerMaster = newOwnerMaster;
            try { onOwnerChanged?.Invoke(newOwnerMaster); } catch (Exception e) { EngineLoop.LogException(e); }
            try { onMinionOwnerChangedGlobal?.Invoke(this); } catch (Exception e) { EngineLoop.LogException(e); }
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        static readonly List<PlayerCharacterMasterController> _instances = new List<PlayerCharacterMasterController>();
        public static ReadOnlyCollection<PlayerCharacterMasterController> instances { get; } = new ReadOnlyCollection<PlayerCharacterMasterController>(_instances);
        public static event Action<PlayerCharacterMasterController> onPlayerAdded;
        public static event Action<PlayerCharacterMasterController> onPlayerRemoved;
        public static event Action onLinkedToNetworkUserServer;

        [NonSerialized] public InputBankTest bodyInputs;
        [NonSerialized] public CharacterBody body;
        CharacterMaster cachedMaster;
        GameObject networkUserObjectRef;
        public float cameraMinPitch = -70f;
        public float cameraMaxPitch = 70f;
        public GameObject crosshair;
        public Vector3 crosshairPosition;
        public bool sprintInputPressReceived;

        public CharacterMaster master
        {
            get { if (!cachedMaster) cachedMaster = GetComponent<CharacterMaster>(); return cachedMaster; }
        }

        public NetworkUser networkUser => networkUserObjectRef ? networkUserObjectRef.GetComponent<NetworkUser>() : null;

        void Awake() => cachedMaster = GetComponent<CharacterMaster>();

        void OnEnable()
        {
            if (_instances.Contains(this)) return;
            _instances.Add(this);
            try { onPlayerAdded?.Invoke(this); } catch (Exception e) { EngineLoop.LogException(e); }
        }

        void OnDisable()
        {
            if (!_instances.Remove(this)) return;
            try { onPlayerRemoved?.Invoke(this); } catch (Exception e) { EngineLoop.LogException(e); }
        }

        internal void OnBodyStart(CharacterBody newBody)
        {
            body = newBody;
            bodyInputs = newBody ? newBody.inputBank : null;
        }

        public void LinkToNetworkUserServer(NetworkUser user)
        {
            networkUserObjectRef = user ? user.gameObject : null;
            try { onLinkedToNetworkUserServer?.Invoke(); } catch (Exception e) { EngineLoop.LogException(e); }
        }

        void SyncBody()
        {
            var b = master ? master.GetBody() : null;
            if (b != body) OnBodyStart(b);
        }

        public void Update() => On.RoR2.PlayerCharacterMasterController.Invoke_Update(s => s.UpdateCore(), this);

        /// <summary>
        /// This stub reads fixed keys and mouse buttons straight from UnityEngine.Input on every
        /// frame. In the game, player input comes from the local input bindings of the linked
        /// network user.
        /// </summary>
        void UpdateCore()
        {
            SyncBody();
            if (!bodyInputs) return;
            bodyInputs.skill1.PushState(Input.GetKey(KeyCode.Mouse0));
            bodyInputs.skill2.PushState(Input.GetKey(KeyCode.Mouse1));
            bodyInputs.skill3.PushState(Input.GetKey(KeyCode.LeftShift));
            bodyInputs.skill4.PushState(Input.GetKey(KeyCode.R));
            bodyInputs.jump.PushState(Input.GetKey(KeyCode.Space));
            bodyInputs.interact.PushState(Input.GetKey(KeyCode.E));
            bodyInputs.activateEquipment.PushState(Input.GetKey(KeyCode.Q));
            bodyInputs.ping.PushState(Input.GetKey(KeyCode.Mouse2));
            bool sprintKey = Input.GetKey(KeyCode.LeftControl);
            bodyInputs.sprint.PushState(sprintKey);
            if (sprintKey) sprintInputPressReceived = true;
            float x = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
            float z = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
            Vector3 aim = bodyInputs.aimDirection;
            Vector3 fwd = new Vector3(aim.x, 0f, aim.z);
            if (fwd.sqrMagnitude < 1e-6f) fwd = Vector3.forward;
            fwd.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            bodyInputs.moveVector = Vector3.ClampMagnitude(fwd * z + right * x, 1f);
        }

        public void FixedUpdate() => On.RoR2.PlayerCharacterMasterController.Invoke_FixedUpdate(s => s.FixedUpdateCore(), this);

        void FixedUpdateCore()
        {
            SyncBody();
            if (!body || !bodyInputs) return;
            if (sprintInputPressReceived)
            {
                sprintInputPressReceived = false;
                if (bodyInputs.moveVector.sqrMagnitude > 0.01f) body.isSprinting = true;
            }
            if (body.isSprinting && bodyInputs.moveVector.sqrMagnitude < 0.01f) body.isSprinting = false;
        }
    }
}
