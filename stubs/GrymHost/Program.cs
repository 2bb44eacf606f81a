// Stand-in for the Grym map host's start: loads the plug-in as the host does and takes typed
// commands: options, hide, show, quit.
using System;
using System.Threading;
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
                        case "options": Console.WriteLine(FinalizerPasses.During(plugin.OptionDialog)); break;
                        case "hide": baseView.Map.Show(false); break;
                        case "show": baseView.Map.Show(true); break;
                        default: Console.WriteLine("commands: options, hide, show, quit"); break;
                    }
                } catch (Exception e) {
                    Console.WriteLine(e.Message);
                }
            }
            FinalizerPasses.During(plugin.Terminate);
        }
    }

    /// <summary>Stopping the plug-in's service makes two threads wait for pending finalizers at once
    /// (the caller and the service's own); Mono wakes one waiter per finalizer pass, so passes are
    /// requested until the call returns.</summary>
    public static class FinalizerPasses {
        public static T During<T>(Func<T> call)
        {
            var done = new ManualResetEvent(false);
            ThreadPool.QueueUserWorkItem(state => {
                while (!done.WaitOne(100)) {
                    new Finalizable();
                    GC.Collect();
                }
            });
            try {
                return call();
            } finally {
                done.Set();
            }
        }

        public static void During(Action call)
        {
            During(() => { call(); return 0; });
        }

        private sealed class Finalizable {
            ~Finalizable() { }
        }
    }
}
