// Boats follow the player field at their helm (issue 10).
using Xunit;

namespace Tests
{
    public class BoatTests
    {
        [Fact]
        public void LonePlayerGetsTheBoatAndOverlapKeepsItWithTheServerWhileOneSteers()
        {
            using Host host = new Host();
            host.Run("spawn boat Karve 0 8", "join 1 0 0 0 60", "wait 2");
            Assert.Equal(1, host.Owner("boat"));
            host.Run("join 2 4 4 0 60", "wait 2");
            // The overlap makes the server send player 1 exactly one RPC_RequestOpen for the boat.
            Assert.Equal(1, host.Count("client 1 <- RPC_RequestOpen from 1000 for boat"));
            // Player 2 asks to steer; the server answers and keeps the boat, and still holds it 3s
            // later.
            host.Run("rpc 2 1 boat RequestControl");
            Assert.Equal(1, host.Count("client 2 <- RequestRespons from 1000 for boat"));
            Assert.Equal(1000, host.Owner("boat"));
            host.Run("wait 3");
            Assert.Equal(1000, host.Owner("boat"));
        }

        [Fact]
        public void BoatHeldByOpenCargoIsOfferedAgainOnTheShipTimerOnceClosed()
        {
            using Host host = new Host();
            // Setting inUse to 1 keeps the boat with player 1 through the overlap; once it is
            // cleared, the server takes the boat within 2s.
            host.Run("spawn boat Karve 0 8", "join 1 0 0 0 60", "wait 2", "set boat inUse int 1", "join 2 4 4 0 60", "wait 2.7");
            Assert.Equal(1, host.Owner("boat"));
            host.Run("set boat inUse int 0", "wait 2");
            Assert.Equal(1000, host.Owner("boat"));
        }
    }
}
