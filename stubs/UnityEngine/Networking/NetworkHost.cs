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
        readonly List<PlayerController> m_PlayerControllers = new List<PlayerController>();
        readonly HashSet<NetworkInstanceId> m_ClientOwnedObjects = new HashSet<NetworkInstanceId>();
        readonly HashSet<NetworkIdentity> m_VisList = new HashSet<NetworkIdentity>();
        readonly NetworkWriter writer = new NetworkWriter();

        public List<PlayerController> playerControllers => m_PlayerControllers;

        public HashSet<NetworkInstanceId> clientOwnedObjects => m_ClientOwnedObjects;

        public HashSet<NetworkIdentity> visList => m_VisList;

        public bool isConnected => connected && peer != null;

        public NetworkError lastError { get; internal set; }

        public virtual void Initialize(string networkAddress, int networkHostId, int networkConnectionId, HostTopology hostTopology)
        {
            address = networkAddress;
            hostId = networkHostId;
            connectionId = networkConnectionId;
        }

        public void Dispose()
        {
        }

        public void Disconnect()
        {
            connected = false;
        }

        public bool CheckHandler(short msgType) => handlers.ContainsKey(msgType);

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;

        public void UnregisterHandler(short msgType) => handlers.Remove(msgType);

        internal void SetHandlers(Dictionary<short, NetworkMessageDelegate> dict) => handlers = dict;

        public bool InvokeHandlerNoData(short msgType) => InvokeHandler(msgType, null, 0);

        public bool InvokeHandler(short msgType, NetworkReader reader, int channelId)
        {
            if (!handlers.TryGetValue(msgType, out var handler) || handler == null) return false;
            return InvokeHandler(new NetworkMessage { msgType = msgType, conn = this, reader = reader, channelId = channelId });
        }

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

        public bool GetPlayerController(short playerControllerId, out PlayerController playerController)
        {
            playerController = m_PlayerControllers.FirstOrDefault(p => p.IsValid && p.playerControllerId == playerControllerId);
            return playerController != null;
        }

        public void FlushChannels()
        {
        }

        public void SetMaxDelay(float seconds)
        {
        }

        public virtual bool Send(short msgType, MessageBase msg) => SendByChannel(msgType, msg, Channels.DefaultReliable);

        public virtual bool SendUnreliable(short msgType, MessageBase msg) => SendByChannel(msgType, msg, Channels.DefaultUnreliable);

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

        public virtual void GetStatsOut(out int numMsgs, out int numBufferedMsgs, out int numBytes, out int lastBufferedPerSecond)
        {
            numMsgs = numBufferedMsgs = numBytes = lastBufferedPerSecond = 0;
        }

        public virtual void GetStatsIn(out int numMsgs, out int numBytes)
        {
            numMsgs = numBytes = 0;
        }

        public class PacketStat
        {
            public short msgType;
            public int count;
            public int bytes;
        }

        public override string ToString() => "hostId: " + hostId + " connectionId: " + connectionId + " isReady: " + isReady;
    }

    public class HostTopology
    {
    }

    public class ConnectionConfig
    {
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
            set
            {
                s_Active = value;
                LocalHost.Refresh();
            }
        }

        public static bool localClientActive => s_Active && LocalHost.client != null && LocalHost.client.isConnected;

        public static bool dontListen { get; set; }

        public static bool useWebSockets { get; set; }

        public static int listenPort { get; set; } = 7777;

        public static int serverHostId { get; set; } = -1;

        public static int numChannels => 2;

        public static float maxDelay { get; set; } = 0.1f;

        public static Type networkConnectionClass => typeof(NetworkConnection);

        public static HostTopology hostTopology => new HostTopology();

        public static ReadOnlyCollection<NetworkConnection> connections => s_Connections.AsReadOnly();

        public static List<NetworkConnection> localConnections => s_LocalConnections;

        public static Dictionary<NetworkInstanceId, NetworkIdentity> objects => NetworkIdentity.spawned;

        public static NetworkConnection localConnection => LocalHost.serverToClient;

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

        public static bool Listen(int serverPort)
        {
            listenPort = serverPort;
            active = true;
            return true;
        }

        public static bool Listen(string ipAddress, int serverPort) => Listen(serverPort);

        public static void Shutdown()
        {
            active = false;
        }

        public static void Reset()
        {
            active = false;
            handlers.Clear();
        }

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;

        public static void UnregisterHandler(short msgType) => handlers.Remove(msgType);

        public static void ClearHandlers() => handlers.Clear();

        public static void ClearSpawners()
        {
        }

        public static bool SendToAll(short msgType, MessageBase msg)
        {
            bool ok = true;
            foreach (var c in s_Connections.ToArray()) ok &= c.Send(msgType, msg);
            return ok;
        }

        public static bool SendByChannelToAll(short msgType, MessageBase msg, int channelId)
        {
            bool ok = true;
            foreach (var c in s_Connections.ToArray()) ok &= c.SendByChannel(msgType, msg, channelId);
            return ok;
        }

        public static bool SendUnreliableToAll(short msgType, MessageBase msg) => SendByChannelToAll(msgType, msg, Channels.DefaultUnreliable);

        public static bool SendToReady(GameObject contextObj, short msgType, MessageBase msg)
        {
            bool ok = true;
            foreach (var c in s_Connections.ToArray())
            {
                if (c.isReady) ok &= c.Send(msgType, msg);
            }
            return ok;
        }

        public static bool SendByChannelToReady(GameObject contextObj, short msgType, MessageBase msg, int channelId)
        {
            bool ok = true;
            foreach (var c in s_Connections.ToArray())
            {
                if (c.isReady) ok &= c.SendByChannel(msgType, msg, channelId);
            }
            return ok;
        }

        public static bool SendUnreliableToReady(GameObject contextObj, short msgType, MessageBase msg) => SendByChannelToReady(contextObj, msgType, msg, Channels.DefaultUnreliable);

        public static void SendWriterToReady(GameObject contextObj, NetworkWriter writer, int channelId)
        {
            foreach (var c in s_Connections.ToArray())
            {
                if (c.isReady) c.SendWriter(writer, channelId);
            }
        }

        public static void SendBytesToReady(GameObject contextObj, byte[] buffer, int numBytes, int channelId)
        {
            foreach (var c in s_Connections.ToArray())
            {
                if (c.isReady) c.SendBytes(buffer, numBytes, channelId);
            }
        }

        public static void SendBytesToPlayer(GameObject player, byte[] buffer, int numBytes, int channelId)
        {
            var c = ConnectionOf(player);
            c?.SendBytes(buffer, numBytes, channelId);
        }

        public static void SendToClient(int connectionId, short msgType, MessageBase msg)
        {
            var c = s_Connections.FirstOrDefault(x => x.connectionId == connectionId);
            if (c != null) c.Send(msgType, msg);
            else Debug.LogError("Failed to send message to connection ID '" + connectionId + ", not found in connection list");
        }

        public static void SendToClientOfPlayer(GameObject player, short msgType, MessageBase msg)
        {
            var c = ConnectionOf(player);
            if (c != null) c.Send(msgType, msg);
            else Debug.LogError("Failed to send message to player object '" + (player ? player.name : "null") + ", not found in connection list");
        }

        static NetworkConnection ConnectionOf(GameObject player)
        {
            if (!player) return null;
            var id = player.GetComponent<NetworkIdentity>();
            return id ? id.connectionToClient : null;
        }

        public static bool AddPlayerForConnection(NetworkConnection conn, GameObject player, short playerControllerId)
        {
            var id = player ? player.GetComponent<NetworkIdentity>() : null;
            if (!id)
            {
                Debug.LogError("AddPlayer: playerGameObject has no NetworkIdentity. Please add a NetworkIdentity to " + player);
                return false;
            }
            conn.isReady = true;
            conn.playerControllers.RemoveAll(p => p.playerControllerId == playerControllerId);
            conn.playerControllers.Add(new PlayerController(player, playerControllerId));
            id.SetConnectionToClient(conn, playerControllerId);
            if (conn == LocalHost.serverToClient) id.SetLocalPlayer(playerControllerId);
            if (!id.netId.IsEmpty() && objects.ContainsKey(id.netId)) return true;
            SpawnObject(player, conn);
            return true;
        }

        public static bool AddPlayerForConnection(NetworkConnection conn, GameObject player, short playerControllerId, NetworkHash128 assetId)
        {
            var id = player ? player.GetComponent<NetworkIdentity>() : null;
            if (id) id.SetDynamicAssetId(assetId);
            return AddPlayerForConnection(conn, player, playerControllerId);
        }

        public static bool ReplacePlayerForConnection(NetworkConnection conn, GameObject player, short playerControllerId) => AddPlayerForConnection(conn, player, playerControllerId);

        public static bool ReplacePlayerForConnection(NetworkConnection conn, GameObject player, short playerControllerId, NetworkHash128 assetId) => AddPlayerForConnection(conn, player, playerControllerId, assetId);

        public static void SetClientReady(NetworkConnection conn) => conn.isReady = true;

        public static void SetAllClientsNotReady()
        {
            foreach (var c in s_Connections) c.isReady = false;
        }

        public static void SetClientNotReady(NetworkConnection conn) => conn.isReady = false;

        public static void DestroyPlayersForConnection(NetworkConnection conn)
        {
            foreach (var p in conn.playerControllers.ToArray())
            {
                if (p.gameObject) Destroy(p.gameObject);
            }
            conn.playerControllers.Clear();
        }

        public static bool SpawnObjects()
        {
            foreach (var id in Object.FindObjectsOfType<NetworkIdentity>(true))
            {
                if (!id.sceneId.IsEmpty() && id.netId.IsEmpty()) SpawnObject(id.gameObject, null);
            }
            return true;
        }

        public static void Spawn(GameObject obj) => SpawnObject(obj, null);

        public static void Spawn(GameObject obj, NetworkHash128 assetId)
        {
            var id = obj ? obj.GetComponent<NetworkIdentity>() : null;
            if (id) id.SetDynamicAssetId(assetId);
            SpawnObject(obj, null);
        }

        public static bool SpawnWithClientAuthority(GameObject obj, GameObject player)
        {
            var conn = ConnectionOf(player);
            if (conn == null)
            {
                Debug.LogError("SpawnWithClientAuthority player object has no NetworkIdentity or connection");
                return false;
            }
            return SpawnWithClientAuthority(obj, conn);
        }

        public static bool SpawnWithClientAuthority(GameObject obj, NetworkConnection conn)
        {
            if (!SpawnObject(obj, null)) return false;
            var id = obj.GetComponent<NetworkIdentity>();
            return id.AssignClientAuthority(conn);
        }

        public static bool SpawnWithClientAuthority(GameObject obj, NetworkHash128 assetId, NetworkConnection conn)
        {
            var id = obj ? obj.GetComponent<NetworkIdentity>() : null;
            if (id) id.SetDynamicAssetId(assetId);
            return SpawnWithClientAuthority(obj, conn);
        }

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
            var netId = new NetworkInstanceId(s_NextNetId++);
            id.StartServer(netId);
            id.StartClient(LocalHost.client != null && (NetworkClient.active || localClientActive));
            return true;
        }

        public static void Destroy(GameObject obj)
        {
            if (!obj) return;
            var id = obj.GetComponent<NetworkIdentity>();
            if (id && id.isLive) id.Unregister();
            Object.Destroy(obj);
        }

        public static void UnSpawn(GameObject obj)
        {
            if (!obj) return;
            var id = obj.GetComponent<NetworkIdentity>();
            if (id && id.isLive) id.Unregister();
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId)
        {
            if (NetworkIdentity.spawned.TryGetValue(netId, out var id) && id) return id.gameObject;
            return null;
        }

        public static Dictionary<short, NetworkConnection.PacketStat> GetConnectionStats() => new Dictionary<short, NetworkConnection.PacketStat>();

        public static void ResetConnectionStats()
        {
        }

        public static void DisconnectAll()
        {
            foreach (var c in s_Connections) c.Disconnect();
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

        public NetworkConnection connection => m_Connection;

        internal void SetConnection(NetworkConnection c)
        {
            m_Connection = c;
            c.SetHandlers(handlers);
        }

        public bool isConnected => connectedFlag && m_Connection != null && m_Connection.isConnected;

        public string serverIp { get; set; } = "localhost";

        public int serverPort { get; set; } = 7777;

        public int hostPort { get; set; }

        public bool isLocalClient => true;

        public Type networkConnectionClass => typeof(NetworkConnection);

        public int numChannels => 2;

        public HostTopology hostTopology => new HostTopology();

        public void Connect(string serverIp, int serverPort)
        {
            this.serverIp = serverIp;
            this.serverPort = serverPort;
        }

        public void Disconnect()
        {
            connectedFlag = false;
        }

        public void Shutdown()
        {
            connectedFlag = false;
            RemoveClient(this);
        }

        public static void ShutdownAll()
        {
            foreach (var c in s_Clients.ToArray()) c.Shutdown();
            s_Active = false;
            LocalHost.Refresh();
        }

        public bool Configure(ConnectionConfig config, int maxConnections) => true;

        public bool Configure(HostTopology topology) => true;

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;

        public void UnregisterHandler(short msgType) => handlers.Remove(msgType);

        public bool Send(short msgType, MessageBase msg) => SendByChannel(msgType, msg, Channels.DefaultReliable);

        public bool SendUnreliable(short msgType, MessageBase msg) => SendByChannel(msgType, msg, Channels.DefaultUnreliable);

        public bool SendByChannel(short msgType, MessageBase msg, int channelId)
        {
            if (!isConnected)
            {
                Debug.LogError("NetworkClient SendByChannel when not connected to a server");
                return false;
            }
            return m_Connection.SendByChannel(msgType, msg, channelId);
        }

        public bool SendWriter(NetworkWriter writer, int channelId)
        {
            if (!isConnected)
            {
                Debug.LogError("NetworkClient SendWriter when not connected to a server");
                return false;
            }
            return m_Connection.SendWriter(writer, channelId);
        }

        public bool SendBytes(byte[] data, int numBytes, int channelId)
        {
            if (!isConnected)
            {
                Debug.LogError("NetworkClient SendBytes when not connected to a server");
                return false;
            }
            return m_Connection.SendBytes(data, numBytes, channelId);
        }

        public float GetRTT() => 0f;

        public void SetMaxDelay(float seconds)
        {
        }
    }

    public static class ClientScene
    {
        static readonly List<PlayerController> s_LocalPlayers = new List<PlayerController>();
        public static readonly Dictionary<NetworkHash128, GameObject> prefabs = new Dictionary<NetworkHash128, GameObject>();
        static bool s_Ready;

        public delegate GameObject SpawnDelegate(Vector3 position, NetworkHash128 assetId);

        public delegate void UnSpawnDelegate(GameObject spawned);

        public const int ReconnectIdInvalid = -1;

        public static List<PlayerController> localPlayers => s_LocalPlayers;

        public static bool ready
        {
            get => s_Ready && LocalHost.client != null && LocalHost.client.isConnected;
            internal set => s_Ready = value;
        }

        public static NetworkConnection readyConnection => ready ? LocalHost.clientToServer : null;

        public static int reconnectId => -1;

        public static Dictionary<NetworkInstanceId, NetworkIdentity> objects => NetworkIdentity.spawned;

        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkServer.FindLocalObject(netId);

        public static bool Ready(NetworkConnection conn)
        {
            s_Ready = true;
            if (conn != null) conn.isReady = true;
            if (LocalHost.serverToClient != null) LocalHost.serverToClient.isReady = true;
            return true;
        }

        public static bool AddPlayer(short playerControllerId) => AddPlayer(null, playerControllerId, null);

        public static bool AddPlayer(NetworkConnection readyConn, short playerControllerId) => AddPlayer(readyConn, playerControllerId, null);

        public static bool AddPlayer(NetworkConnection readyConn, short playerControllerId, MessageBase extraMessage)
        {
            if (readyConn != null) Ready(readyConn);
            var manager = NetworkManager.singleton;
            if (manager && LocalHost.serverToClient != null)
            {
                try
                {
                    if (extraMessage != null)
                    {
                        var w = new NetworkWriter();
                        extraMessage.Serialize(w);
                        manager.OnServerAddPlayer(LocalHost.serverToClient, playerControllerId, new NetworkReader(w));
                    }
                    else
                    {
                        manager.OnServerAddPlayer(LocalHost.serverToClient, playerControllerId);
                    }
                }
                catch (Exception e)
                {
                    EngineLoop.LogException(e);
                }
            }
            return true;
        }

        public static bool RemovePlayer(short playerControllerId)
        {
            s_LocalPlayers.RemoveAll(p => p.playerControllerId == playerControllerId);
            return true;
        }

        internal static void SetLocalPlayer(PlayerController pc)
        {
            s_LocalPlayers.RemoveAll(p => p.playerControllerId == pc.playerControllerId);
            s_LocalPlayers.Add(pc);
        }

        public static NetworkClient ConnectLocalServer()
        {
            NetworkClient.active = true;
            return LocalHost.client;
        }

        public static void RegisterPrefab(GameObject prefab)
        {
            var id = prefab ? prefab.GetComponent<NetworkIdentity>() : null;
            if (id) prefabs[id.assetId] = prefab;
        }

        public static void RegisterPrefab(GameObject prefab, NetworkHash128 newAssetId)
        {
            var id = prefab ? prefab.GetComponent<NetworkIdentity>() : null;
            if (id) id.SetDynamicAssetId(newAssetId);
            if (prefab) prefabs[newAssetId] = prefab;
        }

        public static void RegisterPrefab(GameObject prefab, SpawnDelegate spawnHandler, UnSpawnDelegate unspawnHandler) => RegisterPrefab(prefab);

        public static void UnregisterPrefab(GameObject prefab)
        {
            var id = prefab ? prefab.GetComponent<NetworkIdentity>() : null;
            if (id) prefabs.Remove(id.assetId);
        }

        public static void RegisterSpawnHandler(NetworkHash128 assetId, SpawnDelegate spawnHandler, UnSpawnDelegate unspawnHandler)
        {
        }

        public static void UnregisterSpawnHandler(NetworkHash128 assetId)
        {
        }

        public static void ClearSpawners() => prefabs.Clear();

        public static void DestroyAllClientObjects()
        {
            foreach (var id in NetworkIdentity.spawned.Values.ToArray())
            {
                if (id) Object.Destroy(id.gameObject);
            }
            NetworkIdentity.spawned.Clear();
        }

        public static void SetLocalObject(NetworkInstanceId netId, GameObject obj)
        {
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
            serverToClient.connected = server;
            clientToServer.connected = server;
            client.connectedFlag = server;
            NetworkServer.SetConnected(server);
            if (any) NetworkClient.AddClient(client);
            else NetworkClient.RemoveClient(client);
        }
    }
}
