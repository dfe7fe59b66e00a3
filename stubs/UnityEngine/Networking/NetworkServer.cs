// Stand-in for UnityEngine.Networking's NetworkServer, NetworkIdentity and NetworkBehaviour (a single-player host).
namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        // This process is the host of a single-player game, so the server is running (settable for tests).
        public static bool active { get; set; } = true;
    }

    public class NetworkIdentity : MonoBehaviour
    {
        // Set by the game stand-in on the local user's player object.
        public bool isLocalPlayer { get; set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool isLocalPlayer { get { var id = GetComponent<NetworkIdentity>(); return id != null && id.isLocalPlayer; } }
    }
}
