using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GrymCore;
using GrymHost;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

// The tests share the registry key and the map image, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace pipeline.Tests {
    /// <summary>The plug-in loaded in the stand-in host, with its KML file and port in the
    /// registry, as the host's start does.</summary>
    public sealed class HostedPlugin : IDisposable {
        public const string Key = @"Software\belvilor\Pipeline";
        public readonly BaseView View = new BaseView("Data_City.dat");
        public readonly Plugin Plugin;
        public readonly int Port = FreePort();

        /// <summary>The registry is written before the plug-in opens its key: under Mono an open
        /// key does not see what another key object writes.</summary>
        public HostedPlugin(string kmlPath)
        {
            SetRegistry(kmlPath, Port);
            Plugin = new Plugin();
            Program.Load(Plugin, View);
            if (kmlPath != null)
                Assert.True(SpinWait.SpinUntil(() => View.Map.LayerList.Length > 0, 10000), "the layer was not added");
        }

        public void Dispose()
        {
            FinalizerPasses.During(Plugin.Terminate);
        }

        public static void SetRegistry(string kmlPath, int port)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Key)) {
                if (kmlPath == null)
                    key.DeleteValue("kmlpath", false);
                else
                    key.SetValue("kmlpath", kmlPath);
                key.SetValue("port", port);
            }
        }

        public static object GetRegistry(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Key))
                return key.GetValue(name);
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Writes a KML document with the given Style and Placemark elements to a new
        /// temporary folder.</summary>
        public static string WriteKml(string content)
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "test.kml");
            File.WriteAllText(path, Kml(content));
            return path;
        }

        public static string Kml(string content)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><kml xmlns=\"http://www.opengis.net/kml/2.2\"><Document>"
                + content + "</Document></kml>";
        }

        /// <summary>The local (map) point of a geographic one, as the host converts it.</summary>
        public static IMapPoint Local(double latitude, double longitude)
        {
            return new Mercator().GeoToLocal(new MapPoint { X = latitude, Y = longitude });
        }
    }

    /// <summary>A TCP connection to the plug-in's JSON-RPC service: one request line, one
    /// response line.</summary>
    public sealed class RpcClient : IDisposable {
        private readonly TcpClient _client;
        private readonly StreamReader _reader;
        private readonly StreamWriter _writer;
        private int _id;

        public RpcClient(int port)
        {
            _client = new TcpClient("127.0.0.1", port);
            _reader = new StreamReader(_client.GetStream(), Encoding.UTF8);
            _writer = new StreamWriter(_client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
        }

        /// <summary>Sends the lines in one write, then reads a response for each.</summary>
        public JObject[] Send(params string[] lines)
        {
            _writer.Write(string.Join("\n", lines) + "\n");
            return lines.Select(line => JObject.Parse(_reader.ReadLine())).ToArray();
        }

        public JObject Request(string method, params object[] args)
        {
            var request = new JObject { { "jsonrpc", "2.0" }, { "method", method }, { "params", new JArray(args) }, { "id", ++_id } };
            return Send(request.ToString(Newtonsoft.Json.Formatting.None))[0];
        }

        /// <summary>The result of a call that must succeed.</summary>
        public JToken Call(string method, params object[] args)
        {
            JObject response = Request(method, args);
            Assert.Null(response["error"]);
            return response["result"];
        }

        public void Dispose()
        {
            _client.Close();
        }
    }
}
