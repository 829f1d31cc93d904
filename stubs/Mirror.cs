// Stand-in for Mirror networking and the Epic Online Services SDK: only the members the plug-in
// uses, written from its calls.
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public class NetworkConnectionToClient
    {
        public NetworkConnectionToClient(int connectionId) => this.connectionId = connectionId;
        public int connectionId { get; }
    }

    public static class NetworkServer
    {
        public static bool active { get; set; }
        public static Dictionary<int, NetworkConnectionToClient> connections { get; } = new Dictionary<int, NetworkConnectionToClient>();
        public static int tickRate { get; set; } = 60;
        public static int actualTickRate { get; set; } = 60;
    }

    public static class NetworkClient
    {
        public static bool active { get; set; }
    }

    public static class NetworkTime
    {
        /// <summary>
        /// A plain settable value that stays 0 until set, whereas Mirror's rtt is read-only and
        /// measured from pings.
        /// </summary>
        public static double rtt { get; set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Settable here, whereas Mirror's isLocalPlayer is read-only and comes from the object's
        /// network identity.
        /// </summary>
        public bool isLocalPlayer { get; set; }
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton { get; set; }
        public int sendRate = 60;
        public int maxConnections = 100;
    }

    public abstract class Transport : MonoBehaviour
    {
        public static Transport active { get; set; }
    }
}

namespace Epic.OnlineServices
{
    public sealed class ProductUserId
    {
        public ProductUserId(string id) => Id = id;
        public string Id { get; }
        public override bool Equals(object obj) => obj is ProductUserId other && other.Id == Id;
        public override int GetHashCode() => Id.GetHashCode();
        public override string ToString() => Id;
    }
}

namespace Epic.OnlineServices.Lobby
{
    public enum LobbyAttributeVisibility { Public, Private }
}
