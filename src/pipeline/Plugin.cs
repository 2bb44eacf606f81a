/*
 * COM-visible plugin entry point that the host creates, initializes with its map view and later
 * terminates. Initialize wraps the view in a PluginEngine and starts the JSON service using the
 * port and KML path stored under a current-user registry key. OptionDialog edits those two
 * settings and restarts the service when either changes. Terminate stops the service and releases
 * the COM objects the host passed in. The engine, registry key and service object are shared
 * across these paths.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Linq;
using GrymCore;
using Microsoft.Win32;

namespace pipeline
{
    [Guid("6071a7e0-bba5-4d40-bc9e-a2831f6d43bd")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public sealed class Plugin : IGrymPlugin, IGrymPluginInfo, IGrymPluginOptions
    {
        public static Version Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        /// <summary>
        /// On any failure, the partial setup is torn down before the exception reaches the host.
        /// </summary>
        public void Initialize(Grym grym, IBaseViewThread baseViewThread)
        {
            try
            {
                _grym = grym;
                _engine = new PluginEngine(baseViewThread);

                _Run();
            }
            catch (Exception e)
            {
                Terminate();
                throw e;
            }
        }

        /// <summary>
        /// The service is stopped first because it was started with the engine; the engine and its
        /// view are released next, then the host object. The forced collection and finalizer wait
        /// run pending cleanup before control returns to the host.
        /// </summary>
        public void Terminate()
        {
            if (_api != null)
                _api.Stop();

            if (_engine != null)
                _engine.Dispose();

            _regKey.Close();

            if (_grym != null)
                Marshal.FinalReleaseComObject(_grym);
            _grym = null;

            _engine = null;
            GC.SuppressFinalize(this);
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        public string XMLInfo
        {
            get { return string.Format(_XML_INFO, Version); }
        }

        public bool OptionDialog()
        {
            var frm = new OptionEditor();

            // The port is saved as an int registry value, so it unboxes to int; 5501 is used when
            // none is saved.
            int currPort = (int)_regKey.GetValue("port", _DEFAULT_PORT);
            frm.Port = currPort;

            // Reloads the stored path into the engine so the comparison below uses the saved
            // value.
            _engine.KmlPath = _regKey.GetValue("kmlpath", string.Empty) as string;
            frm.KmlPath = _engine.KmlPath;

            if (frm.ShowDialog() != DialogResult.OK)
                return false;

            bool result = false;
            // Only a changed path is validated; picking the same path again skips loading.
            if (frm.KmlPath != _engine.KmlPath)
            {
                // A path that does not load as XML keeps the stored path and returns before the
                // port is compared, so nothing from this dialog is saved.
                try
                {
                    var xdoc = XDocument.Load(frm.KmlPath);
                    if (xdoc.Root == null)
                        throw new Exception("Invalid KML file");
                }
                catch (Exception)
                {
                    _engine.KmlPath = _regKey.GetValue("kmlpath", string.Empty) as string;
                    return false;
                }
                _engine.KmlPath = frm.KmlPath;
                _regKey.SetValue("kmlpath", _engine.KmlPath);
                result = true;
            }

            // By this point result is already true if a new path was saved, so a new path with the
            // same port still restarts the service.
            if (frm.Port != currPort)
            {
                _regKey.SetValue("port", frm.Port);
                result = true;
            }

            if (result)
            {
                if (_api != null)
                    _api.Stop();
                // A new service, since the stopped one's thread still calls its Stop on the way out.
                _api = new JsonApi();
                // _Run reads both settings back from the registry, which now holds the values just
                // saved.
                _Run();
            }

            return result;
        }

        /// <summary>
        /// Starts the service only when a KML path is saved and a service object exists; with an
        /// empty path, Initialize succeeds but nothing listens until the dialog saves a path.
        /// </summary>
        private void _Run()
        {
            _engine.KmlPath = _regKey.GetValue("kmlpath", string.Empty) as string;
            if (_engine.KmlPath.Length == 0)
                return;

            if (_api == null)
                return;

            // The port is read from the registry rather than from the dialog, so the stored value
            // is the one used.
            int port = (int)_regKey.GetValue("port", _DEFAULT_PORT);
            _api.StartAsync(_engine, port);
        }

        private static readonly int _DEFAULT_PORT = 5501;
        private static readonly string _REG_KEY = @"Software\belvilor\Pipeline";
        private static readonly string _XML_INFO =
            "\r\n                                                    <grym_plugin_info>\r\n                                                        <name>Pipeline v{0}</name>\r\n                                                        <supported_languages>\r\n                                                            <language>ru</language>\r\n                                                        </supported_languages>\r\n                                                        <requirements>\r\n                                                            <requirement_api>API-1.4</requirement_api>\r\n                                                        </requirements>\r\n                                                    </grym_plugin_info>";


        private IGrym _grym;
        private PluginEngine _engine;
        /// <summary>
        /// Opened or created once per plugin instance and kept open until Terminate.
        /// </summary>
        private RegistryKey _regKey = Registry.CurrentUser.CreateSubKey(_REG_KEY);
        /// <summary>
        /// Created up front so the first _Run can start it, and replaced by a fresh instance on
        /// each settings change.
        /// </summary>
        private JsonApi _api = new JsonApi();
    }
}
