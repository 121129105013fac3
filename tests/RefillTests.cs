// A refill holds the station's owner for RefillOwnershipProtectionSeconds.
using TooManyLagsDedicatedAddon;
using Xunit;

namespace Tests
{
    public class RefillTests
    {
        /// <summary>Smelters and cooking stations are refill stations too, once FireControl leaves them to the grid.</summary>
        [Fact]
        public void RefilledTurretStaysWithTheServerForASecondThenMovesOnNewActivity()
        {
            using Host host = new Host("[04 - Backend Compatibility]\nRespectBackendFireOwnership = false\n");
            long server = host.Server.Server;
            // The config line leaves the smelter and cooking station to the grid rather than to
            // the fork's fire takeover.
            host.Run("join 1 0 0", "join 2 6 0", "wait 1", "spawn turret piece_turret 1 1 server", "spawn smelter smelter 1 -1 server", "spawn cook piece_cookingstation 2 1 server", "wait 1");
            // Player 1 refills all three as the server owns them; player 2 leaves and player 1
            // moves, so the grid has new owners to offer while the hold runs.
            host.Run("rpc 1 server turret RPC_AddAmmo Wood", "rpc 1 server smelter RPC_AddOre CopperOre", "rpc 1 server cook RPC_AddItem RawMeat", "leave 2", "wait 0.5", "move 1 -2 -2", "wait 0.2");
            // 0.7 s after the refills all three are still held by the server.
            Assert.Equal(new[] { server, server, server }, Owners(host));
            // A further second passes without new activity, and the test expects no move.
            host.Run("wait 1");
            Assert.Equal(new[] { server, server, server }, Owners(host));
            // Moving player 1 back beside the stations is the new activity; 0.2 s later all three
            // go to player 1.
            host.Run("move 1 -2 2", "wait 0.2");
            Assert.Equal(new[] { 1L, 1L, 1L }, Owners(host));
        }

        /// <summary>
        /// Order is turret, smelter, cook, matching the expected arrays.
        /// </summary>
        static long[] Owners(Host host) => new[] { host.Owner("turret"), host.Owner("smelter"), host.Owner("cook") };

        /// <summary>A held station keeps the native (server) proposal; a free one goes to its grid owner, player 1.</summary>
        static long Destination(Host host) => Plugin.Current.NativeDestination(host.Server.Object("turret"), host.Server.Server);

        [Fact]
        public void RefillStateHoldsOnlyOnARiseAndNotAtZeroSeconds()
        {
            string[] start = { "join 1 0 0", "wait 1", "spawn turret piece_turret 1 1 1", "wait 0.5", "set turret ammo int 5" };
            // A fresh host for each case, so the config differs and no state carries over.
            using (Host host = new Host().Run(start))
            {
                Assert.Equal(host.Server.Server, Destination(host));
                // Ammo falling from 5 to 3 after 1.5 s sets no new hold, so player 1, the grid
                // owner, is proposed.
                host.Run("wait 1.5", "set turret ammo int 3");
                Assert.Equal(1L, Destination(host));
            }
            // With the protection time at zero, the same rise sets no hold and player 1 is
            // proposed at once.
            using (Host host = new Host("[03 - Handoff Protection]\nRefillOwnershipProtectionSeconds = 0\n").Run(start))
                Assert.Equal(1L, Destination(host));
        }
    }
}
