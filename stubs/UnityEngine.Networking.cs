// Stand-in for Unity's networking (UnityEngine.Networking): whether this machine is the host.
namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        /// <summary>
        /// Set by the host: true on the machine that runs the server.
        /// </summary>
        public static bool active;
    }
}
