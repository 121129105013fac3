// Job: idle carts follow the grid; a hitch request keeps the cart with its owner until refused.
using Xunit;

namespace Tests
{
    public class CartTests
    {
        const long Server = 1000;

        [Fact]
        public void IdleCartGoesToALonePlayerAndAHitchRequestHoldsItUntilRefused()
        {
            using Host host = new Host();
            host.Run("spawn cart Cart 4 0 server", "join 1 0 0 0 60", "wait 1");
            Assert.Equal(1L, host.Owner("cart"));

            host.Run("join 2 8 0 180 60", "rpc 2 1 cart RPC_RequestOwn", "wait 3");
            Assert.Equal(1L, host.Owner("cart"));
            Assert.Equal(0, host.Count("client 1 <- RPC_RequestOpen"));

            host.Run("rpc 1 2 cart RPC_RequestDenied", "wait 1");
            Assert.Equal(1, host.Count("client 1 <- RPC_RequestOpen from 1000 for cart"));
            Assert.Equal(Server, host.Owner("cart"));
        }
    }
}
