// The core job: players' fields own the interactable objects around them (sections 01 and 02 of the config).
using System.Collections.Generic;
using TooManyLagsDedicatedAddon;
using Xunit;

namespace Tests
{
    public class GridJobTests
    {
        const long Server = 1000, One = 1;

        [Theory, InlineData(false), InlineData(true)]
        public void FieldsTakeObjectsAfterTierDelaysShareThemWithTheServerAndLetThemGoOnExit(bool keep)
        {
            using Host host = new Host("[02 - Direction and Delays]\nOuterTransitionDelaySeconds = 1\n[01 - Grid]\nKeepOwnershipOnCellExit = " + keep + "\n");
            long server = host.Server.Server;
            // The door at (6, 2) is player 1's by 0.1s and the bush at (0, 10) only by 0.4s, while
            // the object at (0, 16) never is.
            host.Run("spawn door wood_door 6 2", "spawn bush RaspberryBush 0 10", "spawn far wood_door 0 16", "join 1 0 0 0 60", "wait 0.1");
            Assert.Equal(One, host.Owner("door"));
            Assert.NotEqual(One, host.Owner("bush"));
            host.Run("wait 0.3");
            Assert.Equal(One, host.Owner("bush"));
            Assert.NotEqual(One, host.Owner("far"));

            // Player 2 at x 10 shares the door's area, so the server takes the door.
            host.Run("join 2 10 0 0 60", "wait 0.3");
            Assert.Equal(server, host.Owner("door"));
            // With player 2 gone and player 1 turned to yaw 90, the door stays with the server;
            // after player 1 faces yaw 0 again, the door returns within 0.1s.
            host.Run("leave 2", "move 1 0 0 90", "wait 0.3");
            Assert.Equal(server, host.Owner("door"));
            host.Run("wait 1", "move 1 0 0 0", "wait 0.1");
            Assert.Equal(One, host.Owner("door"));

            // After moving to x 40, player 1 keeps the door through 0.8s; by 1.4s only the keep
            // setting holds it.
            host.Run("move 1 40 0 90", "wait 0.8");
            Assert.Equal(One, host.Owner("door"));
            host.Run("wait 0.6");
            Assert.Equal(keep ? One : server, host.Owner("door"));
        }

        /// <summary>
        /// Builds a Rounded7x7 grid for server 1000 with the directional and outer flags the test
        /// chooses.
        /// </summary>
        static AuthorityGrid Grid(bool directional = true, bool outer = false) =>
            new AuthorityGrid(Server, 2f, GridCoveragePattern.Rounded7x7, directional, 0f, 3f, false, true, .2f, null, 30f, 1f, true, outer);

        /// <summary>
        /// Places player 1 on cell (x, 0) with the given yaw and the fast or large flags.
        /// </summary>
        static List<GridPeer> At(int x, float yaw, bool fast = false, bool large = false) =>
            new List<GridPeer> { new GridPeer(One, new Cell(x, 0), yaw, -1, fast, large) };

        static long[] Owners(AuthorityGrid grid, params (int X, int Z)[] cells)
        {
            var owners = new List<long>();
            foreach (var cell in cells) owners.Add(grid.Owner(new Cell(cell.X, cell.Z)));
            return owners.ToArray();
        }

        [Fact]
        public void FootprintFollowsCellAndHeadingOuterCellsNeedTheSettingAndTheFullGridUsesOneDelay()
        {
            AuthorityGrid grid = Grid();
            // Facing yaw 0, the player gets (0, 2) by .25s but neither (2, 0) nor (0, 3); turning
            // to yaw 90 adds (2, 0), and at cell 5 facing 90, (6, 1) is owned on the first tick.
            grid.Update(At(0, 0f), 0f);
            grid.Update(At(0, 0f), .25f);
            Assert.Equal(new[] { One, 0L, 0L }, Owners(grid, (0, 2), (2, 0), (0, 3)));
            grid.Update(At(0, 90f), 1f);
            grid.Update(At(0, 90f), 1.25f);
            Assert.Equal(One, grid.Owner(new Cell(2, 0)));
            grid.Update(At(5, 90f), 2f);
            Assert.Equal(One, grid.Owner(new Cell(6, 1)));

            // The full grid owns nothing at 1.9s and all three cells at 2s; the outer grid owns
            // (0, 0) by 2.9s but its outer cells only at 3s.
            AuthorityGrid outer = Grid(outer: true), full = Grid(directional: false);
            foreach (AuthorityGrid each in new[] { outer, full }) each.Update(At(0, 0f), 0f);
            full.Update(At(0, 0f), 1.9f);
            outer.Update(At(0, 0f), 2.9f);
            Assert.Equal(new[] { 0L, 0L, 0L }, Owners(full, (0, 0), (0, 3), (0, -3)));
            Assert.Equal(new[] { One, 0L, 0L }, Owners(outer, (0, 0), (0, 3), (0, -3)));
            full.Update(At(0, 0f), 2f);
            outer.Update(At(0, 0f), 3f);
            Assert.Equal(new[] { One, One, One }, Owners(full, (0, 0), (0, 3), (0, -3)));
            Assert.Equal(new[] { One, One, One }, Owners(outer, (0, 0), (0, 3), (0, -3)));
        }

        [Fact]
        public void AFastPlayerGetsTheForwardRowAtOnceAndASlowLinkTheLargeFootprint()
        {
            AuthorityGrid fast = Grid(), large = Grid();
            // A fast player gets (0, 2) at once but not (2, 0); the large footprint adds (2, 0) at
            // once and (0, 3) by .2s, but still not (2, 2).
            fast.Update(At(0, 0f, fast: true), 0f);
            large.Update(At(0, 0f, large: true), 0f);
            Assert.Equal(new[] { One, 0L }, Owners(fast, (0, 2), (2, 0)));
            Assert.Equal(new[] { One, One, 0L, 0L }, Owners(large, (0, 2), (2, 0), (0, 3), (2, 2)));
            large.Update(At(0, 0f, large: true), .2f);
            Assert.Equal(new[] { One, 0L }, Owners(large, (0, 3), (2, 2)));
        }
    }
}
