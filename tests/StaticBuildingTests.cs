// Static buildings stay with the server unless shared by setting; purely local controls never enter the grid.
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs with static buildings in the grid both off and on. Only the wall follows the setting,
    /// while the chair, the workbench and the portal stay with the server. The owners are checked
    /// again after the player moves and turns.
    /// </summary>
    public class StaticBuildingTests
    {
        [Theory, InlineData(false), InlineData(true)]
        public void AWallFollowsTheGridOnlyBySettingAndChairsBenchesAndPortalsStayWithTheServer(bool shared)
        {
            using Host host = new Host("[00 - Simulation Settings]\nUseGridForStaticBuildings = " + shared + "\n");
            long server = host.Server.Server;
            string[] names = { "wall", "chair", "bench", "portal" };
            // Expected owners line up with the names: the wall goes to player 1 only when shared,
            // and the other three always go to the server.
            long[] expected = { shared ? 1L : server, server, server, server };
            host.Run("spawn wall woodwall 2 2", "join 1 0 0 0 60", "spawn chair piece_chair 6 0 1",
                "spawn bench piece_workbench 0 6 1", "spawn portal portal_wood 6 6 1", "wait 0.1");
            Assert.Equal(expected, System.Array.ConvertAll(names, host.Owner));
            // Moving and turning player 1 changes none of the owners.
            host.Run("move 1 1 1 90", "wait 1");
            Assert.Equal(expected, System.Array.ConvertAll(names, host.Owner));
        }
    }
}
