// Stand-in for Steamworks.NET's game-server networking: connections are entries in a table that
// keeps each one's measured ping, which the real service would measure on the wire.
using System.Collections.Generic;

namespace Steamworks
{
    public enum EResult { k_EResultOK = 1, k_EResultFail = 2, k_EResultNoConnection = 3 }

    public struct HSteamNetConnection
    {
        public uint m_HSteamNetConnection;
        public HSteamNetConnection(uint value) { m_HSteamNetConnection = value; }
        public static readonly HSteamNetConnection Invalid = new HSteamNetConnection(0);
        public static bool operator ==(HSteamNetConnection a, HSteamNetConnection b) => a.m_HSteamNetConnection == b.m_HSteamNetConnection;
        public static bool operator !=(HSteamNetConnection a, HSteamNetConnection b) => !(a == b);
        public override bool Equals(object other) => other is HSteamNetConnection value && value == this;
        public override int GetHashCode() => (int)m_HSteamNetConnection;
    }

    public struct SteamNetConnectionRealTimeStatus_t { public int m_nPing; }
    public struct SteamNetConnectionRealTimeLaneStatus_t { }

    public static class SteamGameServerNetworkingSockets
    {
        static readonly Dictionary<uint, int> pings = new Dictionary<uint, int>();
        static uint next;

        /// <summary>Stand-in only: an accepted connection whose round trip takes pingMs.</summary>
        public static HSteamNetConnection Accept(int pingMs)
        {
            HSteamNetConnection connection = new HSteamNetConnection(++next);
            pings[connection.m_HSteamNetConnection] = pingMs;
            return connection;
        }

        public static void CloseConnection(HSteamNetConnection connection) => pings.Remove(connection.m_HSteamNetConnection);

        /// <summary>
        /// Only m_nPing is filled and the lane arguments are ignored; Steamworks.NET's call also
        /// fills the other status fields.
        /// </summary>
        public static EResult GetConnectionRealTimeStatus(HSteamNetConnection hConn, ref SteamNetConnectionRealTimeStatus_t pStatus,
            int nLanes, ref SteamNetConnectionRealTimeLaneStatus_t pLanes)
        {
            if (!pings.TryGetValue(hConn.m_HSteamNetConnection, out int ping)) return EResult.k_EResultNoConnection;
            pStatus.m_nPing = ping;
            return EResult.k_EResultOK;
        }
    }
}
