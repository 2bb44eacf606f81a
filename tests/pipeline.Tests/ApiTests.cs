using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using GrymCore;
using Newtonsoft.Json.Linq;
using Xunit;

namespace pipeline.Tests {
    /// <summary>The plug-in running in the stand-in host with a small KML file.</summary>
    public sealed class ApiFixture : IDisposable {
        /// <summary>
        /// Three placemarks carry ids: one has styleUrl "#red", one has none and one has a bare
        /// "red". The last placemark has no id, which is why GetElements expects only three.
        /// </summary>
        public readonly string KmlPath = HostedPlugin.WriteKml(
            "<Style id=\"red\"/>" +
            "<Placemark id=\"p1\"><styleUrl>#red</styleUrl><Point><coordinates>37.6,55.75</coordinates></Point></Placemark>" +
            "<Placemark id=\"p2\"><Point><coordinates>37.61,55.75</coordinates></Point></Placemark>" +
            "<Placemark id=\"p3\"><styleUrl>red</styleUrl><Point><coordinates>37.62,55.75</coordinates></Point></Placemark>" +
            "<Placemark><name>no id</name></Placemark>");
        public readonly HostedPlugin Host;

        public ApiFixture()
        {
            Host = new HostedPlugin(KmlPath);
        }

        public void Dispose()
        {
            Host.Dispose();
        }

        /// <summary>One call on a connection of its own: the service serves one client at a time.</summary>
        public JToken Call(string method, params object[] args)
        {
            // Disposing the client closes its connection before the result is returned, so the
            // next call, from this or another test, can be served.
            using (var client = new RpcClient(Host.Port))
                return client.Call(method, args);
        }
    }

    public class ApiTests : IClassFixture<ApiFixture> {
        private readonly ApiFixture _api;

        public ApiTests(ApiFixture api)
        {
            _api = api;
        }

        [Fact]
        public void GetVersionGivesTheAssemblyVersion()
        {
            // The service must report the version of the assembly that defines Plugin, compared as
            // a string.
            Assert.Equal(typeof(Plugin).Assembly.GetName().Version.ToString(), (string)_api.Call("GetVersion"));
        }

        [Fact]
        public void GetElementsListsThePlacemarksWithAnId()
        {
            // Order follows the document, and the placemark without an id is left out.
            Assert.Equal(new[] { "p1", "p2", "p3" }, _api.Call("GetElements").ToObject<string[]>());
        }

        [Fact]
        public void GetStyleGivesTheStyleIdWithoutItsHash()
        {
            // p1's styleUrl is "#red", and the leading hash must be dropped.
            Assert.Equal("red", (string)_api.Call("GetStyle", "p1"));
        }

        [Fact]
        public void SetStyleAddsAStyleUrlThatGetStyleGivesBack()
        {
            // p2 starts with no styleUrl, so SetStyle has to create the element rather than change
            // an existing one.
            _api.Call("SetStyle", "p2", "blue");
            Assert.Equal("blue", (string)_api.Call("GetStyle", "p2"));
        }

        [Fact]
        public void SaveDataWritesTheDocumentToTheFile()
        {
            // p3 is used so that this change leaves p1 and p2, which other tests read, alone.
            _api.Call("SetStyle", "p3", "saved");
            _api.Call("SaveData");
            // The saved file is read straight from disk, looking for elements in the KML 2.2
            // namespace; Single also fails if p3 appears twice.
            XNamespace kml = "http://www.opengis.net/kml/2.2";
            XElement p3 = XDocument.Load(_api.KmlPath).Descendants(kml + "Placemark").Single(p => (string)p.Attribute("id") == "p3");
            Assert.Equal("saved", (string)p3.Element(kml + "styleUrl"));
        }

        [Fact]
        public void LoadDataReplacesTheDocumentAndRedrawsAndAnEmptyStringReloadsTheFile()
        {
            // Map.Invalidate saves map.png on every redraw, so deleting the file first lets its
            // reappearance prove that LoadData redrew the map.
            File.Delete(GrymHost.Map.ImageFile);
            _api.Call("LoadData", HostedPlugin.Kml("<Placemark id=\"n1\"><Point><coordinates>37.6,55.75</coordinates></Point></Placemark>"));
            Assert.Equal(new[] { "n1" }, _api.Call("GetElements").ToObject<string[]>());
            Assert.True(File.Exists(GrymHost.Map.ImageFile));

            // An empty string reloads the KML file, which also puts the shared document back as
            // the other tests expect it.
            _api.Call("LoadData", "");
            Assert.Equal(new[] { "p1", "p2", "p3" }, _api.Call("GetElements").ToObject<string[]>());
        }

        [Fact]
        public void NavigateShowsThatPlaceAtThatScale()
        {
            // Arguments are latitude, longitude and scale.
            _api.Call("Navigate", 55.75, 37.62, 50000);
            IMapRect visible = _api.Host.View.Map.GetMapVisibleRect();
            IMapPoint expected = HostedPlugin.Local(55.75, 37.62);
            Assert.Equal(expected.X, (visible.MinX + visible.MaxX) / 2, 3);
            Assert.Equal(expected.Y, (visible.MinY + visible.MaxY) / 2, 3);
            // The centre must be the Mercator projection of the point. The width must be 800
            // pixels at 50000 × 0.0254 / 96 ≈ 13.229 metres per pixel, about 10583.3 metres, which
            // is the host's 96 dpi conversion.
            Assert.Equal(GrymHost.Map.Width * 50000 * 0.0254 / 96, visible.Width, 3);
        }

        [Fact]
        public void AFailedRequestIsAnErrorAndTheServiceGoesOn()
        {
            using (var client = new RpcClient(_api.Host.Port)) {
                // An unknown method gives -32601, and GetStyle with no params gives -32602 because
                // the parameter count doesn't match.
                Assert.Equal(-32601, (int)client.Request("NoSuchMethod")["error"]["code"]);
                Assert.Equal(-32602, (int)client.Request("GetStyle")["error"]["code"]);
                // Both requests go out before either answer is read; the malformed first one gives
                // a parse error while the second, with id 9, is still answered.
                JObject[] pipelined = client.Send("{not json", "{\"jsonrpc\":\"2.0\",\"method\":\"GetVersion\",\"id\":9}");
                Assert.Equal(-32700, (int)pipelined[0]["error"]["code"]);
                Assert.Null(pipelined[1]["error"]);
                // SetStyle on an id that isn't in the document must fail, though no particular
                // code is required, and the same connection still serves GetStyle afterwards.
                Assert.NotNull(client.Request("SetStyle", "missing", "red")["error"]);
                Assert.Equal("red", (string)client.Call("GetStyle", "p1"));
            }
            Assert.Equal(3, _api.Call("GetElements").Count());

            // A client that resets its connection mid-request leaves the service to the next one.
            using (var dropped = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {
                dropped.Connect("127.0.0.1", _api.Host.Port);
                dropped.Send(new byte[] { (byte)'{' });
                Thread.Sleep(200);
                dropped.LingerState = new LingerOption(true, 0);
            }
            // A fresh connection must still get an answer after the reset.
            Assert.Equal(3, _api.Call("GetElements").Count());
        }
    }
}
