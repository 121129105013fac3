// Players' requests reach the object's current owner (issue 7).
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Checks that an RPC which player 2 addresses to the server is forwarded to the object's
    /// owning player, preceded by an object snapshot. A pick request for a bush already picked is
    /// dropped, and a pickup request keeps an item with the requester.
    /// </summary>
    public class RoutingTests
    {
        /// <summary>
        /// Returns the trimmed, non-empty output lines written after the given character offset, so
        /// a check sees only what the last command produced.
        /// </summary>
        static string[] After(Host host, int start) =>
            host.Output.Substring(start).Split('\n', System.StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()).ToArray();

        [Fact]
        public void RequestForAPlayersDoorAddressedToTheServerGoesToThatPlayerAfterASnapshot()
        {
            using Host host = new Host();
            host.Run("spawn door wood_door 2 2", "join 1 0 0", "join 2 60 0", "wait 1");
            Assert.Equal(1, host.Owner("door"));
            // The output length before the RPC marks where the lines produced by that RPC begin.
            int start = host.Output.Length;
            host.Run("rpc 2 server door UseDoor false");
            // The ZDOData snapshot must reach player 1 before the forwarded UseDoor, so the owner
            // has the door's state before acting on the request.
            Assert.Equal(new[] { "client 1 <- ZDOData door owner=1 revision=1", "client 1 <- UseDoor from 2 for door" }, After(host, start));
        }

        [Fact]
        public void PickOfAPickedBushIsDroppedAndAPickupRequestPinsTheRequester()
        {
            using Host host = new Host();
            host.Run("spawn bush RaspberryBush 0 6", "spawn wood Wood 1 1", "join 1 0 0", "join 2 60 0", "wait 1", "set bush picked bool true", "wait 0.1");
            int start = host.Output.Length;
            host.Run("rpc 2 server bush RPC_Pick");
            // The bush's picked flag is already true, so nothing at all is sent.
            Assert.Empty(After(host, start));

            // Player 1 leaves the wood's cell to player 2 alone; the request keeps it with player 1.
            host.Run("move 2 4 0", "wait 2", "rpc 2 server wood RPC_RequestOwn", "move 1 28 0", "wait 4");
            Assert.Equal(1, host.Owner("wood"));
        }
    }
}
