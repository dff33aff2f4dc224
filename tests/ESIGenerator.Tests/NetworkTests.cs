using Xunit;

namespace ESIGenerator.Tests
{
    public class NetworkTests
    {
        // Job 1: the interface list the program prints comes from SharpPcap's device list.
        [Fact]
        public void GetNetworkNamesListsLoopback()
        {
            Assert.Contains("lo", ESIMaker.GetNetworkNames());
        }
    }
}
