// Stand-in for UNet's NetworkManager: the singleton that starts and stops the one local host and calls its virtual callbacks.
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton;
        public static string networkSceneName = "";

        public string networkAddress = "localhost";
        public int networkPort = 7777;
        public int maxConnections = 4;
        public bool dontDestroyOnLoad = true;
        public bool runInBackground = true;
        public bool scriptCRCCheck = true;
        public bool autoCreatePlayer = true;
        public bool useWebSockets;
        public bool serverBindToIP;
        public string serverBindAddress = "";
        public float maxDelay = 0.01f;
        public string offlineScene = "";
        public string onlineScene = "";
        public GameObject playerPrefab;
        public List<GameObject> spawnPrefabs = new List<GameObject>();
        public List<QosType> channels = new List<QosType>();
        public PlayerSpawnMethod playerSpawnMethod;
        public bool isNetworkActive;
        public NetworkClient client;

        public NetworkManager()
        {
            if (!singleton) singleton = this;
        }

        public int numPlayers
        {
            get
            {
                int n = 0;
                foreach (var c in NetworkServer.connections)
                {
                    foreach (var p in c.playerControllers)
                    {
                        if (p.IsValid) n++;
                    }
                }
                return n;
            }
        }

        public bool IsClientConnected() => client != null && client.isConnected;

        public virtual NetworkClient StartHost()
        {
            OnStartHost();
            if (!StartServer()) return null;
            client = ConnectLocalClient();
            OnStartClient(client);
            OnClientConnect(client.connection);
            return client;
        }

        public virtual NetworkClient StartHost(ConnectionConfig config, int maxConnections) => StartHost();

        public bool StartServer()
        {
            NetworkServer.active = true;
            isNetworkActive = true;
            OnStartServer();
            OnServerConnect(NetworkServer.localConnection);
            return true;
        }

        public bool StartServer(ConnectionConfig config, int maxConnections) => StartServer();

        public NetworkClient StartClient()
        {
            client = ConnectLocalClient();
            isNetworkActive = true;
            OnStartClient(client);
            return client;
        }

        public NetworkClient StartClient(MatchInfo info) => StartClient();

        NetworkClient ConnectLocalClient()
        {
            NetworkClient.active = true;
            return LocalHost.client;
        }

        public void StopHost()
        {
            OnStopHost();
            StopServer();
            StopClient();
        }

        public void StopServer()
        {
            if (!NetworkServer.active) return;
            OnStopServer();
            NetworkServer.active = false;
            isNetworkActive = NetworkClient.active;
        }

        public void StopClient()
        {
            OnStopClient();
            NetworkClient.active = false;
            isNetworkActive = NetworkServer.active;
        }

        public virtual void ServerChangeScene(string newSceneName)
        {
            networkSceneName = newSceneName;
            OnServerSceneChanged(newSceneName);
        }

        public static void Shutdown()
        {
            NetworkServer.active = false;
            NetworkClient.active = false;
        }

        public static void RegisterStartPosition(Transform start)
        {
        }

        public static void UnRegisterStartPosition(Transform start)
        {
        }

        public Transform GetStartPosition() => null;

        public virtual void OnServerConnect(NetworkConnection conn)
        {
        }

        public virtual void OnServerDisconnect(NetworkConnection conn) => NetworkServer.DestroyPlayersForConnection(conn);

        public virtual void OnServerReady(NetworkConnection conn) => NetworkServer.SetClientReady(conn);

        public virtual void OnServerAddPlayer(NetworkConnection conn, short playerControllerId, NetworkReader extraMessageReader) => OnServerAddPlayer(conn, playerControllerId);

        public virtual void OnServerAddPlayer(NetworkConnection conn, short playerControllerId)
        {
            if (!playerPrefab) return;
            var player = Instantiate(playerPrefab, Vector3.zero, Quaternion.identity);
            NetworkServer.AddPlayerForConnection(conn, player, playerControllerId);
        }

        public virtual void OnServerRemovePlayer(NetworkConnection conn, PlayerController player)
        {
            if (player.gameObject) NetworkServer.Destroy(player.gameObject);
        }

        public virtual void OnServerError(NetworkConnection conn, int errorCode)
        {
        }

        public virtual void OnServerSceneChanged(string sceneName)
        {
        }

        public virtual void OnClientConnect(NetworkConnection conn)
        {
            ClientScene.Ready(conn);
            if (autoCreatePlayer) ClientScene.AddPlayer(0);
        }

        public virtual void OnClientDisconnect(NetworkConnection conn)
        {
        }

        public virtual void OnClientError(NetworkConnection conn, int errorCode)
        {
        }

        public virtual void OnClientNotReady(NetworkConnection conn)
        {
        }

        public virtual void OnClientSceneChanged(NetworkConnection conn)
        {
        }

        public virtual void OnStartHost()
        {
        }

        public virtual void OnStartServer()
        {
        }

        public virtual void OnStartClient(NetworkClient client)
        {
        }

        public virtual void OnStopServer()
        {
        }

        public virtual void OnStopClient()
        {
        }

        public virtual void OnStopHost()
        {
        }
    }

    public class MatchInfo
    {
    }
}
