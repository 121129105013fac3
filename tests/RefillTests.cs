// A refill holds the station's owner for RefillOwnershipProtectionSeconds.
using TooManyLagsDedicatedAddon;
using Xunit;

namespace Tests
{
    public class RefillTests
    {
        [Fact]
        public void RefilledTurretStaysWithTheServerForASecondThenMovesOnNewActivity()
        {
            using Host host = new Host();
            long server = host.Server.Server;
            host.Run("join 1 0 0", "join 2 6 0", "wait 1", "spawn turret piece_turret 1 1 server", "wait 1");
            host.Run("rpc 1 server turret RPC_AddAmmo Wood", "leave 2", "wait 0.5", "move 1 -2 -2", "wait 0.2");
            Assert.Equal(server, host.Owner("turret"));
            host.Run("wait 1");
            Assert.Equal(server, host.Owner("turret"));
            host.Run("move 1 -2 2", "wait 0.2");
            Assert.Equal(1L, host.Owner("turret"));
        }

        /// <summary>A held station keeps the native (server) proposal; a free one goes to its grid owner, player 1.</summary>
        static long Destination(Host host) => Plugin.Current.NativeDestination(host.Server.Object("turret"), host.Server.Server);

        [Fact]
        public void RefillStateHoldsOnlyOnARiseAndNotAtZeroSeconds()
        {
            string[] start = { "join 1 0 0", "wait 1", "spawn turret piece_turret 1 1 1", "wait 0.5", "set turret ammo int 5" };
            using (Host host = new Host().Run(start))
            {
                Assert.Equal(host.Server.Server, Destination(host));
                host.Run("wait 1.5", "set turret ammo int 3");
                Assert.Equal(1L, Destination(host));
            }
            using (Host host = new Host("[03 - Handoff Protection]\nRefillOwnershipProtectionSeconds = 0\n").Run(start))
                Assert.Equal(1L, Destination(host));
        }
    }
}
