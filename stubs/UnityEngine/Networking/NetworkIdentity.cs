// Stand-in for UNet's NetworkIdentity and NetworkBehaviour: spawn registry by netId, server/client/authority flags, SyncVar dirty bits.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace UnityEngine.Networking
{
    [DisallowMultipleComponent]
    public sealed class NetworkIdentity : MonoBehaviour
    {
        internal static readonly Dictionary<NetworkInstanceId, NetworkIdentity> spawned = new Dictionary<NetworkInstanceId, NetworkIdentity>();
        static uint s_NextSceneId = 1;

        [SerializeField] NetworkSceneId m_SceneId;
        [SerializeField] NetworkHash128 m_AssetId;
        [SerializeField] bool m_ServerOnly;
        [SerializeField] bool m_LocalPlayerAuthority;

        NetworkInstanceId m_NetId;
        bool m_IsServer;
        bool m_IsClient;
        bool m_HasAuthority;
        bool m_IsLocalPlayer;
        short m_PlayerId = -1;
        NetworkConnection m_ClientAuthorityOwner;
        NetworkConnection m_ConnectionToServer;
        NetworkConnection m_ConnectionToClient;
        bool m_IsLocalPlayerPending;

        public delegate void ClientAuthorityCallback(NetworkConnection conn, NetworkIdentity uv, bool authorityState);

        public static ClientAuthorityCallback clientAuthorityCallback;

        // A copy made by Instantiate carries the fields of a spawned original: only the registered instance counts as spawned.
        internal bool isLive => !m_NetId.IsEmpty() && spawned.TryGetValue(m_NetId, out var x) && ReferenceEquals(x, this);

        public bool isClient => isLive && m_IsClient;

        public bool isServer => isLive && m_IsServer && NetworkServer.active;

        public bool hasAuthority => isLive && m_HasAuthority;

        public bool isLocalPlayer => isLive && m_IsLocalPlayer;

        public NetworkInstanceId netId => isLive ? m_NetId : NetworkInstanceId.Zero;

        public NetworkSceneId sceneId => m_SceneId;

        public bool serverOnly
        {
            get => m_ServerOnly;
            set => m_ServerOnly = value;
        }

        public bool localPlayerAuthority
        {
            get => m_LocalPlayerAuthority;
            set => m_LocalPlayerAuthority = value;
        }

        public NetworkConnection clientAuthorityOwner => isLive ? m_ClientAuthorityOwner : null;

        public NetworkHash128 assetId => m_AssetId;

        public short playerControllerId => isLive ? m_PlayerId : (short)-1;

        public NetworkConnection connectionToServer => isLive ? m_ConnectionToServer : null;

        public NetworkConnection connectionToClient => isLive || m_IsLocalPlayerPending ? m_ConnectionToClient : null;

        public ReadOnlyCollection<NetworkConnection> observers => isLive ? NetworkServer.connections : null;

        public void ForceSceneId(int newSceneId) => m_SceneId = new NetworkSceneId((uint)newSceneId);

        public static void AddNetworkId(uint id)
        {
        }

        internal void SetDynamicAssetId(NetworkHash128 newAssetId)
        {
            if (!m_AssetId.IsValid() || m_AssetId.Equals(newAssetId)) m_AssetId = newAssetId;
        }

        internal void SetConnectionToClient(NetworkConnection conn, short newPlayerControllerId)
        {
            m_PlayerId = newPlayerControllerId;
            m_ConnectionToClient = conn;
            if (isLive) m_ClientAuthorityOwner = conn;
            else m_IsLocalPlayerPending = true;
        }

        internal void SetLocalPlayer(short localPlayerControllerId)
        {
            m_IsLocalPlayer = true;
            m_PlayerId = localPlayerControllerId;
            if (m_LocalPlayerAuthority) m_HasAuthority = true;
            var pc = new PlayerController(gameObject, localPlayerControllerId);
            ClientScene.SetLocalPlayer(pc);
            if (isLive)
            {
                ForEachBehaviour(b => b.OnStartLocalPlayer());
                if (m_HasAuthority) ForEachBehaviour(b => b.OnStartAuthority());
            }
        }

        NetworkBehaviour[] Behaviours() => GetComponents<NetworkBehaviour>();

        void ForEachBehaviour(Action<NetworkBehaviour> action)
        {
            foreach (var b in Behaviours())
            {
                if (!b) continue;
                try
                {
                    action(b);
                }
                catch (Exception e)
                {
                    EngineLoop.LogException(e);
                }
            }
        }

        internal void StartServer(NetworkInstanceId id)
        {
            bool pending = m_IsLocalPlayerPending;
            if (!pending)
            {
                m_ConnectionToClient = null;
                m_PlayerId = -1;
                m_IsLocalPlayer = false;
            }
            m_IsLocalPlayerPending = false;
            m_NetId = id;
            m_IsServer = true;
            m_IsClient = false;
            m_ClientAuthorityOwner = pending ? m_ConnectionToClient : null;
            m_HasAuthority = !m_LocalPlayerAuthority || pending && m_IsLocalPlayer;
            if (m_SceneId.IsEmpty() && !m_AssetId.IsValid()) m_AssetId = NetworkHash128.Parse(((uint)GetInstanceID()).ToString("x8"));
            spawned[id] = this;
            ForEachBehaviour(b => b.OnStartServer());
        }

        internal void StartClient(bool localClient)
        {
            if (!localClient) return;
            m_IsClient = true;
            m_ConnectionToServer = LocalHost.clientToServer;
            ForEachBehaviour(b => b.PreStartClient());
            ForEachBehaviour(b => b.OnStartClient());
            if (m_IsLocalPlayer) ForEachBehaviour(b => b.OnStartLocalPlayer());
            if (m_HasAuthority) ForEachBehaviour(b => b.OnStartAuthority());
        }

        public bool AssignClientAuthority(NetworkConnection conn)
        {
            if (!isServer)
            {
                Debug.LogError("AssignClientAuthority can only be call on the server for spawned objects.");
                return false;
            }
            if (!m_LocalPlayerAuthority)
            {
                Debug.LogError("AssignClientAuthority can only be used for NetworkIdentity component with LocalPlayerAuthority set.");
                return false;
            }
            if (m_ClientAuthorityOwner != null && conn != m_ClientAuthorityOwner)
            {
                Debug.LogError("AssignClientAuthority for " + gameObject + " already has an owner. Use RemoveClientAuthority() first.");
                return false;
            }
            if (conn == null)
            {
                Debug.LogError("AssignClientAuthority for " + gameObject + " owner cannot be null. Use RemoveClientAuthority() instead.");
                return false;
            }
            m_ClientAuthorityOwner = conn;
            conn.clientOwnedObjects.Add(m_NetId);
            clientAuthorityCallback?.Invoke(conn, this, true);
            if (conn == LocalHost.serverToClient && !m_HasAuthority)
            {
                m_HasAuthority = true;
                ForEachBehaviour(b => b.OnStartAuthority());
            }
            return true;
        }

        public bool RemoveClientAuthority(NetworkConnection conn)
        {
            if (!isServer)
            {
                Debug.LogError("RemoveClientAuthority can only be call on the server for spawned objects.");
                return false;
            }
            if (m_ClientAuthorityOwner == null || m_ClientAuthorityOwner != conn)
            {
                Debug.LogError("RemoveClientAuthority for " + gameObject + " has different owner.");
                return false;
            }
            m_ClientAuthorityOwner = null;
            conn.clientOwnedObjects.Remove(m_NetId);
            clientAuthorityCallback?.Invoke(conn, this, false);
            if (m_LocalPlayerAuthority && !m_IsLocalPlayer && m_HasAuthority)
            {
                m_HasAuthority = false;
                ForEachBehaviour(b => b.OnStopAuthority());
            }
            return true;
        }

        public void RebuildObservers(bool initialize)
        {
        }

        internal void Unregister()
        {
            if (!isLive) return;
            ForEachBehaviour(b => b.OnNetworkDestroy());
            spawned.Remove(m_NetId);
            m_ClientAuthorityOwner?.clientOwnedObjects.Remove(m_NetId);
            m_IsServer = m_IsClient = m_HasAuthority = m_IsLocalPlayer = false;
            m_ClientAuthorityOwner = null;
            m_NetId = NetworkInstanceId.Zero;
        }

        internal void UpdateDirty(NetworkWriter writer)
        {
            foreach (var b in Behaviours())
            {
                if (!b || b.dirtyBits == 0) continue;
                if (Time.time - b.lastSendTime < b.GetNetworkSendInterval()) continue;
                writer.StartMessage(MsgType.UpdateVars);
                writer.Write(m_NetId);
                try
                {
                    b.OnSerialize(writer, false);
                }
                catch (Exception e)
                {
                    EngineLoop.LogException(e);
                }
                writer.FinishMessage();
                b.lastSendTime = Time.time;
                b.ClearAllDirtyBits();
            }
        }

        // Writes every NetworkBehaviour's initial state, as a spawn message would; used by tests that want a round trip.
        public byte[] SerializeAll(bool initialState)
        {
            var w = new NetworkWriter();
            foreach (var b in Behaviours()) b.OnSerialize(w, initialState);
            return w.ToArray();
        }

        public void DeserializeAll(byte[] data, bool initialState)
        {
            var r = new NetworkReader(data);
            foreach (var b in Behaviours()) b.OnDeserialize(r, initialState);
        }

        void OnDestroy()
        {
            if (isLive) Unregister();
        }
    }

    [RequireComponent(typeof(NetworkIdentity))]
    public class NetworkBehaviour : MonoBehaviour
    {
        uint m_SyncVarDirtyBits;
        internal float lastSendTime = -1000f;
        NetworkIdentity m_MyView;

        public delegate void CmdDelegate(NetworkBehaviour obj, NetworkReader reader);

        protected delegate void EventDelegate(List<Delegate> targets, NetworkReader reader);

        static readonly Dictionary<int, CmdDelegate> s_CmdHandlers = new Dictionary<int, CmdDelegate>();

        NetworkIdentity myView
        {
            get
            {
                if (!m_MyView || m_MyView.gameObject != gameObject) m_MyView = GetComponent<NetworkIdentity>();
                return m_MyView;
            }
        }

        public NetworkIdentity networkIdentity => myView;

        public bool localPlayerAuthority => myView && myView.localPlayerAuthority;

        public bool isServer => myView && myView.isServer;

        public bool isClient => myView && myView.isClient;

        public bool isLocalPlayer => myView && myView.isLocalPlayer;

        public bool isServerOnly => isServer && !isClient;

        public bool isClientOnly => isClient && !isServer;

        public bool hasAuthority => myView && myView.hasAuthority;

        public NetworkInstanceId netId => myView ? myView.netId : NetworkInstanceId.Zero;

        public NetworkConnection connectionToServer => myView ? myView.connectionToServer : null;

        public NetworkConnection connectionToClient => myView ? myView.connectionToClient : null;

        public short playerControllerId => myView ? myView.playerControllerId : (short)-1;

        protected uint syncVarDirtyBits => m_SyncVarDirtyBits;

        internal uint dirtyBits => m_SyncVarDirtyBits;

        protected bool syncVarHookGuard { get; set; }

        public void SetDirtyBit(uint dirtyBit) => m_SyncVarDirtyBits |= dirtyBit;

        public void ClearAllDirtyBits()
        {
            lastSendTime = Time.time;
            m_SyncVarDirtyBits = 0;
        }

        protected void SetSyncVar<T>(T value, ref T fieldValue, uint dirtyBit)
        {
            if (!EqualityComparer<T>.Default.Equals(value, fieldValue)) SetDirtyBit(dirtyBit);
            fieldValue = value;
        }

        protected void SetSyncVarGameObject(GameObject newGameObject, ref GameObject gameObjectField, uint dirtyBit, ref NetworkInstanceId netIdField)
        {
            if (syncVarHookGuard) return;
            var newId = NetworkInstanceId.Zero;
            if (newGameObject)
            {
                var id = newGameObject.GetComponent<NetworkIdentity>();
                if (id) newId = id.netId;
            }
            if (newId != netIdField)
            {
                netIdField = newId;
                SetDirtyBit(dirtyBit);
            }
            gameObjectField = newGameObject;
        }

        protected static void RegisterCommandDelegate(Type invokeClass, int cmdHash, CmdDelegate func) => s_CmdHandlers[cmdHash] = func;

        protected static void RegisterRpcDelegate(Type invokeClass, int cmdHash, CmdDelegate func) => s_CmdHandlers[cmdHash] = func;

        protected static void RegisterSyncListDelegate(Type invokeClass, int cmdHash, CmdDelegate func) => s_CmdHandlers[cmdHash] = func;

        public virtual bool InvokeCommand(int cmdHash, NetworkReader reader)
        {
            if (!s_CmdHandlers.TryGetValue(cmdHash, out var d)) return false;
            d(this, reader);
            return true;
        }

        public virtual bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            if (!initialState) writer.WritePackedUInt32(0);
            return false;
        }

        public virtual void OnDeserialize(NetworkReader reader, bool initialState)
        {
            if (!initialState) reader.ReadPackedUInt32();
        }

        public virtual void PreStartClient()
        {
        }

        public virtual void OnNetworkDestroy()
        {
        }

        public virtual void OnStartServer()
        {
        }

        public virtual void OnStartClient()
        {
        }

        public virtual void OnStartLocalPlayer()
        {
        }

        public virtual void OnStartAuthority()
        {
        }

        public virtual void OnStopAuthority()
        {
        }

        public virtual bool OnRebuildObservers(HashSet<NetworkConnection> observers, bool initialize) => false;

        public virtual void OnSetLocalVisibility(bool vis)
        {
        }

        public virtual bool OnCheckObserver(NetworkConnection conn) => true;

        public virtual int GetNetworkChannel() => Channels.DefaultReliable;

        public virtual float GetNetworkSendInterval() => 0.1f;
    }
}
