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
        [SerializeField] bool m_LocalPlayerAuthority;

        NetworkInstanceId m_NetId;
        bool m_IsServer;
        bool m_IsClient;
        bool m_HasAuthority;
        bool m_IsLocalPlayer;
        NetworkConnection m_ClientAuthorityOwner;
        NetworkConnection m_ConnectionToClient;
        bool m_IsLocalPlayerPending;

        // A copy made by Instantiate carries the fields of a spawned original: only the registered instance counts as spawned.
        internal bool isLive => !m_NetId.IsEmpty() && spawned.TryGetValue(m_NetId, out var x) && ReferenceEquals(x, this);

        public bool hasAuthority => isLive && m_HasAuthority;

        public NetworkInstanceId netId => isLive ? m_NetId : NetworkInstanceId.Zero;

        public NetworkConnection clientAuthorityOwner => isLive ? m_ClientAuthorityOwner : null;

        public NetworkHash128 assetId => m_AssetId;

        internal void SetDynamicAssetId(NetworkHash128 newAssetId)
        {
            if (!m_AssetId.IsValid() || m_AssetId.Equals(newAssetId)) m_AssetId = newAssetId;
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
            ForEachBehaviour(b => b.PreStartClient());
            ForEachBehaviour(b => b.OnStartClient());
            if (m_IsLocalPlayer) ForEachBehaviour(b => b.OnStartLocalPlayer());
            if (m_HasAuthority) ForEachBehaviour(b => b.OnStartAuthority());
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

        NetworkIdentity myView
        {
            get
            {
                if (!m_MyView || m_MyView.gameObject != gameObject) m_MyView = GetComponent<NetworkIdentity>();
                return m_MyView;
            }
        }

        public bool hasAuthority => myView && myView.hasAuthority;

        public NetworkInstanceId netId => myView ? myView.netId : NetworkInstanceId.Zero;

        internal uint dirtyBits => m_SyncVarDirtyBits;

        public void SetDirtyBit(uint dirtyBit) => m_SyncVarDirtyBits |= dirtyBit;

        public void ClearAllDirtyBits()
        {
            lastSendTime = Time.time;
            m_SyncVarDirtyBits = 0;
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

        public virtual float GetNetworkSendInterval() => 0.1f;
    }
}
