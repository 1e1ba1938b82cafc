// Stand-in for UNet's transport side on one host that is server and client at once: NetworkConnection, NetworkServer, NetworkClient, ClientScene.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace UnityEngine.Networking
{
    public class NetworkConnection : IDisposable
    {
        public int hostId = -1;
        public int connectionId = -1;
        public bool isReady;
        public string address = "localhost";
        public float lastMessageTime;
        public bool logNetworkMessages;
        internal Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        internal NetworkConnection peer;
        internal bool connected;
        readonly HashSet<NetworkInstanceId> m_ClientOwnedObjects = new HashSet<NetworkInstanceId>();
        readonly NetworkWriter writer = new NetworkWriter();

        public HashSet<NetworkInstanceId> clientOwnedObjects => m_ClientOwnedObjects;

        public bool isConnected => connected && peer != null;

        /// <summary>
        /// Disposing does nothing here, whereas UNet's NetworkConnection releases its channel
        /// buffers and clears the owner of each object it owns.
        /// </summary>
        public void Dispose()
        {
        }

        internal void SetHandlers(Dictionary<short, NetworkMessageDelegate> dict) => handlers = dict;

        /// <summary>
        /// A handler that throws is logged and still counted as handled in this stub, whereas
        /// UNet's InvokeHandler lets the exception reach the caller.
        /// </summary>
        public bool InvokeHandler(NetworkMessage netMsg)
        {
            if (!handlers.TryGetValue(netMsg.msgType, out var handler) || handler == null) return false;
            try
            {
                handler(netMsg);
            }
            catch (Exception e)
            {
                EngineLoop.LogException(e);
            }
            return true;
        }

        public virtual bool Send(short msgType, MessageBase msg) => SendByChannel(msgType, msg, Channels.DefaultReliable);

        public virtual bool SendByChannel(short msgType, MessageBase msg, int channelId)
        {
            writer.StartMessage(msgType);
            msg.Serialize(writer);
            writer.FinishMessage();
            return SendWriter(writer, channelId);
        }

        public virtual bool SendBytes(byte[] bytes, int numBytes, int channelId)
        {
            if (!isConnected)
            {
                Debug.LogError("NetworkConnection SendBytes: not connected (connectionId " + connectionId + ")");
                return false;
            }
            var copy = new byte[numBytes];
            Array.Copy(bytes, copy, numBytes);
            // UNet queues bytes in a channel buffer and sends them through its transport, but here
            // they reach the joined peer's handlers within this call, whatever the channel, so
            // each message arrives, in order, before Send returns.
            peer.TransportReceive(copy, numBytes, channelId);
            return true;
        }

        public virtual bool SendWriter(NetworkWriter writer, int channelId) => SendBytes(writer.AsArray(), writer.Length, channelId);

        public virtual void TransportReceive(byte[] bytes, int numBytes, int channelId) => HandleBytes(bytes, numBytes, channelId);

        protected void HandleBytes(byte[] buffer, int receivedSize, int channelId)
        {
            var reader = new NetworkReader(buffer);
            while (reader.Position < receivedSize)
            {
                ushort size = reader.ReadUInt16();
                short msgType = reader.ReadInt16();
                byte[] payload = reader.ReadBytes(size);
                lastMessageTime = Time.time;
                var msg = new NetworkMessage { msgType = msgType, conn = this, reader = new NetworkReader(payload), channelId = channelId };
                if (!InvokeHandler(msg))
                {
                    Debug.LogError("Unknown message ID " + msgType + " connId:" + connectionId);
                }
            }
        }

        public override string ToString() => "hostId: " + hostId + " connectionId: " + connectionId + " isReady: " + isReady;
    }

    public static class NetworkServer
    {
        static bool s_Active;
        public static readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        static readonly List<NetworkConnection> s_Connections = new List<NetworkConnection>();
        static readonly List<NetworkConnection> s_LocalConnections = new List<NetworkConnection>();
        static readonly NetworkWriter s_Writer = new NetworkWriter();
        static uint s_NextNetId = 1;

        static NetworkServer()
        {
            EngineLoop.onLateUpdate += Update;
            EngineLoop.onReset += () => NetworkIdentity.spawned.Clear();
        }

        public static bool active
        {
            get => s_Active;
            // Setting the flag here also joins or parts the local host's connections, which UNet
            // does through Listen and ConnectLocalServer instead.
            set
            {
                s_Active = value;
                LocalHost.Refresh();
            }
        }

        public static bool localClientActive => s_Active && LocalHost.client != null && LocalHost.client.isConnected;

        public static int serverHostId { get; set; } = -1;

        public static float maxDelay { get; set; } = 0.1f;

        internal static void SetConnected(bool on)
        {
            var c = LocalHost.serverToClient;
            if (on)
            {
                if (!s_Connections.Contains(c)) s_Connections.Add(c);
                if (!s_LocalConnections.Contains(c)) s_LocalConnections.Add(c);
            }
            else
            {
                s_Connections.Remove(c);
                s_LocalConnections.Remove(c);
            }
        }

        public static void Reset()
        {
            active = false;
            handlers.Clear();
        }

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;

        public static bool SendToAll(short msgType, MessageBase msg)
        {
            bool ok = true;
            foreach (var c in s_Connections.ToArray()) ok &= c.Send(msgType, msg);
            return ok;
        }

        public static void Spawn(GameObject obj) => SpawnObject(obj, null);

        static bool SpawnObject(GameObject obj, NetworkConnection playerConn)
        {
            if (!s_Active)
            {
                Debug.LogError("SpawnObject for " + obj + ", NetworkServer is not active. Cannot spawn objects without an active server.");
                return false;
            }
            if (!obj)
            {
                Debug.LogError("SpawnObject for null object");
                return false;
            }
            var id = obj.GetComponent<NetworkIdentity>();
            if (!id)
            {
                Debug.LogError("SpawnObject " + obj + " has no NetworkIdentity. Please add a NetworkIdentity to " + obj);
                return false;
            }
            if (id.isLive) return true;
            // No spawn message is sent: the one identity is started as server and, when the local
            // client runs, as client too, within this call.
            var netId = new NetworkInstanceId(s_NextNetId++);
            id.StartServer(netId);
            id.StartClient(LocalHost.client != null && (NetworkClient.active || localClientActive));
            return true;
        }

        public static void Destroy(GameObject obj)
        {
            if (!obj) return;
            var id = obj.GetComponent<NetworkIdentity>();
            // Unlike UNet, no destroy message goes out: the identity is only unregistered before
            // the object is destroyed.
            if (id && id.isLive) id.Unregister();
            Object.Destroy(obj);
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId)
        {
            if (NetworkIdentity.spawned.TryGetValue(netId, out var id) && id) return id.gameObject;
            return null;
        }

        static void Update()
        {
            if (!s_Active) return;
            foreach (var id in NetworkIdentity.spawned.Values.ToArray())
            {
                if (id) id.UpdateDirty(s_Writer);
            }
        }
    }

    public class NetworkClient
    {
        static bool s_Active;
        static readonly List<NetworkClient> s_Clients = new List<NetworkClient>();
        public readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        NetworkConnection m_Connection;
        internal bool connectedFlag;

        /// <summary>
        /// UNet's constructor adds each new client to allClients, but here only the local host's
        /// client is listed.
        /// </summary>
        public NetworkClient()
        {
        }

        public NetworkClient(NetworkConnection conn)
        {
            m_Connection = conn;
            conn.SetHandlers(handlers);
        }

        public static bool active
        {
            get => s_Active;
            set
            {
                s_Active = value;
                LocalHost.Refresh();
            }
        }

        public static List<NetworkClient> allClients => s_Clients;

        internal static void AddClient(NetworkClient c)
        {
            if (!s_Clients.Contains(c)) s_Clients.Add(c);
        }

        internal static void RemoveClient(NetworkClient c) => s_Clients.Remove(c);

        internal void SetConnection(NetworkConnection c)
        {
            m_Connection = c;
            c.SetHandlers(handlers);
        }

        public bool isConnected => connectedFlag && m_Connection != null && m_Connection.isConnected;

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;

        public bool Send(short msgType, MessageBase msg) => SendByChannel(msgType, msg, Channels.DefaultReliable);

        public bool SendByChannel(short msgType, MessageBase msg, int channelId)
        {
            if (!isConnected)
            {
                Debug.LogError("NetworkClient SendByChannel when not connected to a server");
                return false;
            }
            return m_Connection.SendByChannel(msgType, msg, channelId);
        }
    }

    public static class ClientScene
    {
        public static readonly Dictionary<NetworkHash128, GameObject> prefabs = new Dictionary<NetworkHash128, GameObject>();

        public const int ReconnectIdInvalid = -1;

        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkServer.FindLocalObject(netId);

        public static void RegisterPrefab(GameObject prefab, NetworkHash128 newAssetId)
        {
            var id = prefab ? prefab.GetComponent<NetworkIdentity>() : null;
            if (id) id.SetDynamicAssetId(newAssetId);
            if (prefab) prefabs[newAssetId] = prefab;
        }
    }

    // The one host: a server-side connection to the local client and the client's connection to the server, joined to each other.
    internal static class LocalHost
    {
        internal static NetworkConnection serverToClient;
        internal static NetworkConnection clientToServer;
        internal static NetworkClient client;

        internal static void Refresh()
        {
            bool server = NetworkServer.active;
            bool any = server || NetworkClient.active;
            if (client == null)
            {
                serverToClient = new NetworkConnection { connectionId = 0, hostId = -1, isReady = true };
                serverToClient.SetHandlers(NetworkServer.handlers);
                clientToServer = new NetworkConnection { connectionId = 0, hostId = -1, isReady = true };
                serverToClient.peer = clientToServer;
                clientToServer.peer = serverToClient;
                client = new NetworkClient();
                client.SetConnection(clientToServer);
            }
            // There is no remote host: the local pair is connected only while the server is
            // active, so a client made active alone is listed but not connected.
            serverToClient.connected = server;
            clientToServer.connected = server;
            client.connectedFlag = server;
            NetworkServer.SetConnected(server);
            if (any) NetworkClient.AddClient(client);
            else NetworkClient.RemoveClient(client);
        }
    }
}
