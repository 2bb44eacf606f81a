/*
 * Checks start and stop through HostedPlugin. With a KML file there is one layer and a service on
 * the stored port; after Dispose both are gone and connecting throws. With no path, nothing
 * starts.
 */
using System.Net.Sockets;
using Xunit;

namespace pipeline.Tests {
    public class StartTests {
        [Fact]
        public void InitializeStartsTheLayerAndServiceAndTerminateStopsThem()
        {
            var host = new HostedPlugin(HostedPlugin.WriteKml("<Placemark id=\"p1\"><Point><coordinates>37.6,55.75</coordinates></Point></Placemark>"));
            Assert.Single(host.View.Map.LayerList);
            using (var client = new RpcClient(host.Port))
                Assert.Equal("p1", (string)client.Call("GetElements")[0]);

            // Disposed by hand rather than with using, so the stopped state can be checked
            // afterwards.
            host.Dispose();
            Assert.Empty(host.View.Map.LayerList);
            Assert.Throws<SocketException>(() => new RpcClient(host.Port));
        }

        [Fact]
        public void WithoutAKmlFileInitializeStartsNothing()
        {
            using (var host = new HostedPlugin(null)) {
                // There is nothing to wait for here, so a pause gives any unwanted start time to
                // show.
                System.Threading.Thread.Sleep(500);
                Assert.Empty(host.View.Map.LayerList);
                Assert.Throws<SocketException>(() => new RpcClient(host.Port));
            }
        }
    }
}
