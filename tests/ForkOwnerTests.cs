// The fork's release proposes the server; the add-on sends an idle object to its field's player.
using HarmonyLib;
using Xunit;

namespace Tests
{
    public class ForkOwnerTests
    {
        static Host Released(string prefab)
        {
            Host host = new Host().Run("join 1 0 0", "wait 0.1", "spawn thing " + prefab + " 2 2");
            // Calls ZDOMan's non-public ReleaseNearbyZDOS through reflection with player 1's
            // reference position and uid.
            AccessTools.Method(typeof(ZDOMan), "ReleaseNearbyZDOS").Invoke(ZDOMan.instance, new object[] { ZNet.instance.GetPeer(1).GetRefPos(), 1L });
            return host;
        }

        [Fact]
        public void ForkGivesAnUnownedDoorInALonePlayersFieldToThatPlayerAtOnce()
        {
            using Host host = Released("wood_door");
            Assert.Equal(1L, host.Owner("thing"));
            // An owner revision of 1 shows that the door changed hands once, straight to player 1.
            Assert.Equal(1, host.Server.Object("thing").OwnerRevision);
        }

        [Fact]
        public void ForkKeepsAHostileMobInALonePlayersFieldForTheServer()
        {
            using Host host = Released("Greydwarf");
            // The hostile Greydwarf stays with the server instead.
            Assert.Equal(host.Server.Server, host.Owner("thing"));
        }
    }
}
