// Stand-in for the Grym map host's start: loads the plug-in as the host does and takes typed
// commands: options, hide, show, quit.
using System;
using GrymCore;

namespace GrymHost {
    public static class Program {
        /// <summary>Initializes the plug-in with the host's objects, handed as COM objects.</summary>
        public static void Load(pipeline.Plugin plugin, BaseView baseView)
        {
            plugin.Initialize(ComObject.Wrap<Grym>(new Root()), ComObject.Wrap<IBaseViewThread>(baseView));
        }

        [STAThread]
        public static void Main(string[] args)
        {
            var baseView = new BaseView(args.Length > 0 ? args[0] : "Data_City.dat");
            var plugin = new pipeline.Plugin();
            Console.WriteLine(plugin.XMLInfo);
            Load(plugin, baseView);

            string command;
            while ((command = Console.ReadLine()) != null && command.Trim() != "quit") {
                try {
                    switch (command.Trim()) {
                        case "options": Console.WriteLine(plugin.OptionDialog()); break;
                        case "hide": baseView.Map.Show(false); break;
                        case "show": baseView.Map.Show(true); break;
                        default: Console.WriteLine("commands: options, hide, show, quit"); break;
                    }
                } catch (Exception e) {
                    Console.WriteLine(e.Message);
                }
            }
            plugin.Terminate();
        }
    }
}
