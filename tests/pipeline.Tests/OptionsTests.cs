/*
 * Drives the plug-in's options dialog the way the host would. A worker STA thread opens the
 * dialog, and a Windows Forms timer on that same thread watches for the OptionEditor, fills in a
 * path and port, and closes it with OK. The tests then read the registry and connect to the RPC
 * service to check which file and port were kept.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GrymHost;
using Xunit;

namespace pipeline.Tests {
    public class OptionsTests {
        /// <summary>Opens the options dialog on an STA thread, as the host's is, fills it in once it
        /// shows and closes it with OK.</summary>
        private static bool ShowOptions(HostedPlugin host, string kmlPath, int port)
        {
            bool result = false;
            // The lambda writes the captured result, and the Join below makes sure it is read only
            // after the thread ends.
            var thread = new Thread(() => result = ShowOptionsHere(host, kmlPath, port));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return result;
        }

        private static bool ShowOptionsHere(HostedPlugin host, string kmlPath, int port)
        {
            // The timer ticks only while this thread pumps messages, which happens inside the
            // modal dialog's loop. It checks every 100 ms.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) => {
                OptionEditor editor = Application.OpenForms.OfType<OptionEditor>().FirstOrDefault();
                // Until the dialog is shown there is no editor, so the tick returns and the timer
                // keeps running.
                if (editor == null)
                    return;
                // Stopped first so a later tick does not fill in and close the dialog a second
                // time.
                timer.Stop();
                editor.KmlPath = kmlPath;
                editor.Port = port;
                // Setting DialogResult on a modal form closes it, which returns control to
                // OptionDialog.
                editor.DialogResult = DialogResult.OK;
            };
            timer.Start();
            try {
                return FinalizerPasses.During(host.Plugin.OptionDialog);
            } finally {
                // Disposed in finally, so the timer stops even if the dialog throws.
                timer.Dispose();
            }
        }

        [Fact]
        public void OkWithANewFileAndPortSavesThemAndRestartsTheServiceThere()
        {
            using (var host = new HostedPlugin(HostedPlugin.WriteKml("<Placemark id=\"old\"/>"))) {
                string kmlPath = HostedPlugin.WriteKml("<Placemark id=\"new\"/>");
                int port = HostedPlugin.FreePort();

                Assert.True(ShowOptions(host, kmlPath, port));
                Assert.Equal(kmlPath, HostedPlugin.GetRegistry("kmlpath"));
                Assert.Equal(port, HostedPlugin.GetRegistry("port"));
                // The service restarts in the background, so wait up to 10 seconds for the new
                // layer.
                Assert.True(SpinWait.SpinUntil(() => host.View.Map.LayerList.Length > 0, 10000));
                using (var client = new RpcClient(port))
                    Assert.Equal(new[] { "new" }, client.Call("GetElements").ToObject<string[]>());
            }
        }

        [Fact]
        public void APathThatIsNotXmlIsNotTaken()
        {
            string kmlPath = HostedPlugin.WriteKml("<Placemark id=\"old\"/>");
            using (var host = new HostedPlugin(kmlPath)) {
                string notXml = Path.Combine(Path.GetDirectoryName(kmlPath), "not.kml");
                File.WriteAllText(notXml, "not xml");

                // False is the dialog's result when it rejects the file.
                Assert.False(ShowOptions(host, notXml, HostedPlugin.FreePort()));
                Assert.Equal(kmlPath, HostedPlugin.GetRegistry("kmlpath"));
                Assert.Equal(host.Port, HostedPlugin.GetRegistry("port"));
                // The running service still saves to the stored file.
                using (var client = new RpcClient(host.Port))
                    client.Call("SaveData");
            }
        }
    }
}
