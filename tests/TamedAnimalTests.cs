// Job: idle tamed animals follow the grid; riding, following and control requests keep their owner.
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tamed animals join the grid as the TamedAnimals group, and the owner is held while the
    /// follow value, the user value or an accepted control request points at a player. Once the
    /// value is cleared or the request is refused, the animal goes to the server. Untaming the boar
    /// moves it into the HostileMobs group.
    /// </summary>
    public class TamedAnimalTests
    {
        /// <summary>
        /// Owner id the host uses for the server in these tests.
        /// </summary>
        const long Server = 1000;

        [Fact]
        public void TamedBoarFollowsTheGridUnlessFollowingOrRiddenAndUntamedIsAHostileMob()
        {
            using Host host = new Host();
            host.Run("spawn boar Boar 4 0", "set boar tamed bool true", "join 1 0 0 0 60", "wait 1", "tml_grid_status");
            Assert.Equal(1L, host.Owner("boar"));
            Assert.Equal(1, host.Count("group=TamedAnimals; owner=1;"));

            // While the boar follows a player, the arrival of player 2 facing it does not move it
            // away from player 1.
            host.Run("set boar follow string Player", "join 2 8 0 180 60", "wait 2");
            Assert.Equal(1L, host.Owner("boar"));
            // Clearing the follow value releases the boar to the server.
            host.Run("set boar follow string", "wait 1");
            Assert.Equal(Server, host.Owner("boar"));

            // Player 2 leaves and returns so that its arrival happens while the user value names
            // player 1, which keeps player 1 as owner.
            host.Run("move 2 40 0", "wait 1", "set boar user long 1", "move 2 8 0 180", "wait 2");
            Assert.Equal(1L, host.Owner("boar"));
            host.Run("set boar user long 0", "wait 1");
            Assert.Equal(Server, host.Owner("boar"));

            // Once untamed, the boar is reported as a hostile mob owned by the server.
            host.Run("set boar tamed bool false", "wait 1", "tml_grid_status");
            Assert.Equal(1, host.Count("group=HostileMobs; owner=1000;"));
        }

        [Fact]
        public void ControlRequestPinsTheLoxUntilRefusedOrTheRiderGetsOff()
        {
            using Host host = new Host();
            host.Run("spawn lox Lox 4 0", "set lox tamed bool true", "join 1 0 0 0 60", "wait 1");
            // Player 2's control request, sent to player 1, holds the lox with player 1.
            host.Run("join 2 8 0 180 60", "rpc 2 1 lox RequestControl", "wait 2");
            Assert.Equal(1L, host.Owner("lox"));
            // A refused response releases the lox to the server.
            host.Run("rpc 1 2 lox RequestRespons false", "wait 1");
            Assert.Equal(Server, host.Owner("lox"));

            host.Run("move 2 40 0", "wait 1", "move 2 8 0 180", "rpc 2 1 lox RequestControl", "rpc 1 2 lox RequestRespons true", "wait 2");
            Assert.Equal(1L, host.Owner("lox"));
            // After an accepted request, setting a user and then clearing it, as when the rider
            // gets off, returns the lox to the server.
            host.Run("set lox user long 2", "wait 1", "set lox user long 0", "wait 1");
            Assert.Equal(Server, host.Owner("lox"));
        }
    }
}
