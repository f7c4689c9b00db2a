// Stand-in for the Revit host program, which can't be had here. It loads the add-in named in an
// .addin manifest, calls OnStartup, and then idles like Revit: after each typed command it raises
// Idling and runs the handlers of raised external events on its own thread.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Informaxyz.Common.IpcBrowser.Webview2.Controller;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace RevitHost
{
    public class Host
    {
        public RevitApplication Application { get; } = new RevitApplication("Revit stand-in 2024");
        public UIApplication UIApplication { get; }
        public UIControlledApplication ControlledApplication { get; } = new UIControlledApplication();
        private IExternalApplication addin;

        public Host()
        {
            UIApplication = new UIApplication(Application);
        }

        public void LoadAddin(string manifestPath)
        {
            // Only the first AddIn element whose Type is Application is loaded, and a manifest
            // without one throws; Revit loads each AddIn entry of a manifest, Command entries
            // included.
            XElement entry = XDocument.Load(manifestPath).Descendants("AddIn").First(e => (string)e.Attribute("Type") == "Application");
            string assemblyPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifestPath)), (string)entry.Element("Assembly"));
            Type type = Assembly.LoadFrom(assemblyPath).GetType((string)entry.Element("FullClassName"), true);
            addin = (IExternalApplication)Activator.CreateInstance(type);
            Console.WriteLine("OnStartup: " + addin.OnStartup(ControlledApplication));
            foreach (RibbonPanel panel in ControlledApplication.Panels)
            {
                foreach (PushButton button in panel.Items)
                {
                    Console.WriteLine($"panel \"{panel.Name}\": button \"{button.ItemText}\" runs {button.ClassName}; tip \"{button.ToolTip}\"; help {button.ContextualHelp?.HelpPath}; image {typeof(PushButton).GetProperty("LargeImage").GetValue(button)}");
                }
            }
        }

        /// <summary>What Revit does between commands: Idling, then the raised external events.</summary>
        public void Idle()
        {
            ControlledApplication.RaiseIdling(UIApplication);
            // Pauses 200 ms whenever at least one raised external event ran; Revit adds no such
            // pause between commands.
            if (ExternalEvent.RunRaised(UIApplication) > 0) Thread.Sleep(200);
        }

        public void Shutdown()
        {
            Console.WriteLine("OnShutdown: " + addin?.OnShutdown(ControlledApplication));
        }

        /// <summary>Runs one typed command; exceptions of the add-in pass to the caller.</summary>
        public void Command(string line)
        {
            string[] parts = line.Trim().Split(new[] { ' ' }, 2);
            string argument = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "":
                    return;
                case "open":
                    Application.ActiveDocument = Application.OpenDocumentFile(argument);
                    Console.WriteLine("opened " + Application.ActiveDocument.Title);
                    return;
                case "activate":
                    Application.ActiveDocument = FindDocument(argument);
                    return;
                case "close":
                    FindDocument(argument).Close(false);
                    return;
                case "click":
                    PushButton button = ControlledApplication.Panels.SelectMany(p => p.Items).First(b => b.ItemText == argument);
                    var command = (IExternalCommand)Assembly.LoadFrom(button.AssemblyName).CreateInstance(button.ClassName);
                    string message = "";
                    Console.WriteLine("Result: " + command.Execute(new ExternalCommandData(), ref message, new ElementSet()));
                    return;
                case "page":
                    RunningDialog().ReceiveMessage(argument);
                    return;
                case "resize":
                    int[] size = argument.Split(' ').Select(int.Parse).ToArray();
                    RunningDialog().Resize(size[0], size[1]);
                    return;
                case "materials":
                    foreach (Element material in new FilteredElementCollector(Application.ActiveDocument).OfClass(typeof(Material)))
                    {
                        Console.WriteLine($"{material.Name} {((Material)material).Color}");
                    }
                    return;
                default:
                    throw new ArgumentException("Unknown command: " + parts[0]);
            }
        }

        private Document FindDocument(string title) =>
            Application.Documents.Cast<Document>().First(d => d.Title == title);

        private static ExternalBrowserDialog RunningDialog()
        {
            lock (ExternalBrowserDialog.Created) return ExternalBrowserDialog.Created.Last(d => d.IsRunning);
        }

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: RevitHost.exe PATH/TO/ADDIN.addin");
                return 2;
            }
            var host = new Host();
            host.LoadAddin(args[0]);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    host.Command(line);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + (ex.InnerException ?? ex).Message);
                }
                host.Idle();
            }
            Thread.Sleep(500);
            host.Idle();
            host.Shutdown();
            return 0;
        }
    }
}
