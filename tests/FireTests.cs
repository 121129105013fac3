// Fire sources stay with the fork's fire control unless the setting lets the grid have them.
using Xunit;

namespace Tests
{
    public class FireTests
    {
        [Fact]
        public void FireSourcesStayWithTheForkOrFollowTheGridWhileRealFiresAreStillReclaimed()
        {
            // By default the fire pit stays with the server and the grid tracks nothing.
            using (Host host = new Host().Run("join 1 0 0", "spawn fire fire_pit 2 2", "wait 2", "tml_grid_status"))
            {
                Assert.Equal(host.Server.Server, host.Owner("fire"));
                Assert.Contains("tracked=0;", host.Output);
            }
            // With RespectBackendFireOwnership off, the pit follows player 1's field, while
            // fire_eternal, whose fuel is infinite, stays with the server.
            using (Host host = new Host("[04 - Backend Compatibility]\nRespectBackendFireOwnership = false\n")
                .Run("join 1 0 0", "spawn fire fire_pit 2 2", "spawn eternal fire_eternal -2 2", "wait 2"))
            {
                Assert.Equal(1L, host.Owner("fire"));
                Assert.Equal(host.Server.Server, host.Owner("eternal"));
            }
        }
    }
}
