// A player-to-server hand-off waits a grace that the player's own data cancels (issue 8).
using Xunit;

namespace Tests
{
    public class GraceTests
    {
        [Fact]
        public void HandOffWaitsTwiceThePingAndTheOwnersWriteCancelsIt()
        {
            using Host host = new Host();
            // Both doors are still player 1's 0.36s after player 2 overlaps the field.
            host.Run("spawn door wood_door 2 2", "spawn gate wood_door 2 -2", "join 1 0 0 0 200", "wait 1", "join 2 4 0", "wait 0.36");
            Assert.Equal(1, host.Owner("door"));
            Assert.Equal(1, host.Owner("gate"));
            // The door goes to the server within another 0.24s, but player 1's write to the gate's
            // state keeps the gate with player 1.
            host.Run("set gate state int 1", "wait 0.24");
            Assert.Equal(host.Server.Server, host.Owner("door"));
            host.Run("wait 2");
            Assert.Equal(1, host.Owner("gate"));
        }
    }
}
