/*
 * Process entry point. It uses MEF to find plugins in its own assembly and in a plugins folder
 * beside the executable, and lets each plugin initialize and add its components to the shared
 * LogicManager list. It then gives every ComponentBase a second initialization pass and starts the
 * TCP server, whose messages go to LogicManager.ClientRequest.
 */
using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using ILogicPlugin;

namespace Logic
{
    class Program
    {
        static void Main(string[] args)
        {
            string pluginDir = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "plugins");
            // Created if absent, so the DirectoryCatalog below has a folder to scan.
            Directory.CreateDirectory(pluginDir);

            //plugin interni (Logic.exe) e quelli della cartella plugins
            AggregateCatalog catalog = new AggregateCatalog(new AssemblyCatalog(typeof(Program).Assembly), new DirectoryCatalog(pluginDir));
            CompositionContainer container = new CompositionContainer(catalog);
            PluginRepository.PlugINs = container.GetExportedValues<ILogicPlugin.ILogicPlugin>().ToList();

            // Assigned before any plugin runs Init or Setup.
            PlugIn.globalComponentList = LogicManager.componentList;
            foreach (ILogicPlugin.ILogicPlugin plugin in PluginRepository.PlugINs)
            {
                plugin.Init();
                ComponentList comps;
                // For each plugin Init must come before Setup, and Setup hands back the components
                // it created.
                plugin.Setup(out comps);
                Console.WriteLine("Plugin loaded: " + ((PlugIn)plugin).name);
                foreach (Component c in comps.toList())
                    LogicManager.componentList.Add(c);
            }

            // Runs only after every plugin has contributed, so each component's second pass sees
            // the complete list.
            foreach (Component c in LogicManager.componentList.toList())
            {
                ComponentBase b = c as ComponentBase;
                if (b != null) b.initAfterConfgiLoad(PlugIn.globalComponentList);
            }

            TcpServer.MessageReceived += LogicManager.ClientRequest;
            new TcpServer().Start();
            Console.WriteLine("Logic server listening on port 10000");
            // The main thread blocks forever, which keeps the process alive while the server runs.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
