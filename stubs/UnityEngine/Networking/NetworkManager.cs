// Stand-in for UNet's NetworkManager: the singleton base of the one local host's manager (RoR2's NetworkManagerSystem).
namespace UnityEngine.Networking
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton;

        public NetworkManager()
        {
            if (!singleton) singleton = this;
        }
    }
}
