// Rules every job rests on: the grid's cell ownership and the world's offers.
using System.Collections.Generic;
using TooManyLagsDedicatedAddon;
using Xunit;

namespace Tests
{
    public class AuthorityTests
    {
        /// <summary>
        /// Players use uids 1 and 2, and 1000 is the server uid given to every world, so an owner
        /// of 1000 means the server holds the cell.
        /// </summary>
        const long Server = 1000, One = 1, Two = 2;

        /// <summary>
        /// Records each uid the world offers and answers with Result; its CurrentOwner is always 0.
        /// </summary>
        sealed class Probe : AuthorityNode
        {
            public readonly List<long> Offers = new List<long>();
            public ApplyResult Result = ApplyResult.Done;
            internal override long CurrentOwner => 0;
            internal override ApplyResult Apply(long target) { Offers.Add(target); return Result; }
        }

        /// <summary>
        /// Only the keep flag changes between tests; every world uses the Rounded5x5 pattern.
        /// </summary>
        static AuthorityWorld World(bool keep = false) =>
            new AuthorityWorld(Server, 2f, GridCoveragePattern.Rounded5x5, keep, true, 0f, 3f, true, .2f, null, 30f, 0f, true, false);

        /// <summary>
        /// Builds the peer list for one tick, placing each uid on its cell with yaw 0.
        /// </summary>
        static List<GridPeer> Peers(params (long Uid, int X, int Z)[] peers)
        {
            var list = new List<GridPeer>();
            foreach (var peer in peers) list.Add(new GridPeer(peer.Uid, new Cell(peer.X, peer.Z), 0f));
            return list;
        }

        [Fact]
        public void WorldOffersOwnerChangesReceivedAndPendingNodesButNotDismissedOrRemovedOnes()
        {
            AuthorityWorld world = World();
            Probe node = new Probe { Cell = new Cell(0, 0) }, removed = new Probe { Cell = new Cell(0, 1) };
            world.Add(node, 0f, false);
            world.Add(removed, 0f, false);
            world.Remove(removed);
            // The removed node is never offered, even though it was added before the tick.
            world.Tick(Peers((One, 0, 0)), 0f);
            Assert.Equal(new long[] { One }, node.Offers);
            Assert.Empty(removed.Offers);

            // No second offer comes until Received reports the node's data at .1s.
            world.Tick(Peers((One, 0, 0)), .1f);
            Assert.Single(node.Offers);
            world.Received(node, .1f);
            world.Tick(Peers((One, 0, 0)), .2f);
            Assert.Equal(2, node.Offers.Count);

            world.Received(node, .2f);
            // A dismissed node is not offered on the next tick, even after Received.
            world.Dismiss(node);
            world.Tick(Peers((One, 0, 0)), .3f);
            Assert.Equal(2, node.Offers.Count);

            // With a Pending result the node is offered on both the .4s and .5s ticks, which takes
            // the count from 2 to 4.
            node.Result = ApplyResult.Pending;
            world.Received(node, .3f);
            world.Tick(Peers((One, 0, 0)), .4f);
            world.Tick(Peers((One, 0, 0)), .5f);
            Assert.Equal(4, node.Offers.Count);
            Assert.Equal(1, world.BucketCount);
        }

        [Fact]
        public void GridGivesALoneCellToItsPlayerAfterTheTierDelayAndASharedOneToTheServer()
        {
            AuthorityGrid grid = World().Grid;
            // Player 1's own cell is owned at once, but (0, 2) is still unowned at .1s and owned
            // by .25s, after the tier delay.
            grid.Update(Peers((One, 0, 0)), 0f);
            Assert.Equal(One, grid.Owner(new Cell(0, 0)));
            Assert.Equal(0L, grid.Owner(new Cell(0, 2)));
            grid.Update(Peers((One, 0, 0)), .1f);
            Assert.Equal(0L, grid.Owner(new Cell(0, 2)));
            grid.Update(Peers((One, 0, 0)), .25f);
            Assert.Equal(One, grid.Owner(new Cell(0, 2)));

            // Player 2 on the next cell shares (0, 0), which then goes to the server with two
            // participants.
            grid.Update(Peers((One, 0, 0), (Two, 1, 0)), .3f);
            Assert.Equal(Server, grid.Owner(new Cell(0, 0)));
            Assert.Equal(2, grid.Participants(new Cell(0, 0)));
        }

        [Fact]
        public void EmptiedCellRetiresAfterTheOuterDelayOrAtOnceWithKeep()
        {
            AuthorityGrid retiring = World().Grid, keeping = World(keep: true).Grid;
            foreach (AuthorityGrid grid in new[] { retiring, keeping })
            {
                grid.Update(Peers((One, 0, 0)), 0f);
                // Both grids see the player leave at 1s, and the keeping grid frees (0, 0) at
                // once.
                grid.Update(Peers(), 1f);
            }
            Assert.Equal(One, retiring.Owner(new Cell(0, 0)));
            Assert.Equal(0L, keeping.Owner(new Cell(0, 0)));
            // The retiring grid keeps player 1 at 3.9s and frees the cell by 4.1s, about three
            // seconds after the peer left.
            retiring.Update(Peers(), 3.9f);
            Assert.Equal(One, retiring.Owner(new Cell(0, 0)));
            retiring.Update(Peers(), 4.1f);
            Assert.Equal(0L, retiring.Owner(new Cell(0, 0)));
        }
    }
}
