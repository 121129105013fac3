// Loose items and fish keep native pickup priority.
using Xunit;

namespace Tests
{
    /// <summary>
    /// Checks that a loose item keeps the player who already covers it when a second player
    /// arrives, and passes on only when that player leaves. Fish stay with that player too, while a
    /// hooked fish goes to the server.
    /// </summary>
    public class PickupTests
    {
        [Fact]
        public void ItemStaysWithItsCoveringOwnerAndFishStayPinned()
        {
            using Host host = new Host();
            // The fish is spawned with the server argument but is still expected to belong to
            // player 1.
            host.Run("join 1 0 0", "wait 1", "spawn wood Wood 1 1", "spawn fish Fish1 2 2 server", "wait 1");
            Assert.Equal(1L, host.Owner("wood"));
            Assert.Equal(1L, host.Owner("fish"));

            host.Run("join 2 6 0", "spawn hooked Fish1 1 2 server", "wait 2");
            Assert.Equal(1L, host.Owner("wood"));
            Assert.Equal(1L, host.Owner("fish"));

            // After OnHooked, the hooked fish goes to the server even though player 2 remains,
            // while the wood passes to player 2.
            host.Run("call hooked Fish.OnHooked", "leave 1", "wait 2");
            Assert.Equal(2L, host.Owner("wood"));
            Assert.Equal(host.Server.Server, host.Owner("hooked"));
        }
    }
}
