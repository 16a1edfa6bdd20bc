// Stand-in for Rhino (the application): creates the document, loads LandArchGrade.dll as Rhino loads a
// plug-in (its PlugIn subclass, then each Command subclass registered by EnglishName), then reads
// standard input a line at a time: a command name with the answers to its prompts on the following
// lines, or a URI, which goes to the open panel's web view as a navigation.
using System.Reflection;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;

namespace RhinoHost
{
    static class Program
    {
        internal static bool Exiting;

        static int Main(string[] args)
        {
            var doc = RhinoDoc.Create(null);
            foreach (var builtIn in new Command[] { new PointCommand(), new PolylineCommand(), new ImportCommand(), new ExitCommand() })
                Command.Register(builtIn);
            var plugIn = Load(Path.Combine(AppContext.BaseDirectory, "LandArchGrade.dll"));
            CommandLine.Navigate = Navigate;
            while (!Exiting)
            {
                var line = CommandLine.ReadLine("Command");
                if (line == null) break;
                try
                {
                    if (line.Contains(':') && Uri.TryCreate(line, UriKind.Absolute, out var uri)) Navigate(uri);
                    else if (line.Length > 0) RhinoApp.RunScript(line, false);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Error: " + ex);
                }
            }
            doc.Close();
            plugIn?.Shutdown();
            return 0;
        }

        /// <summary>Creates the plug-in object and each command, registers the commands, then calls OnLoad.</summary>
        static PlugIn Load(string path)
        {
            Type[] types;
            try
            {
                types = Assembly.LoadFrom(path).GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }
            var concrete = types.Where(t => t.IsClass && !t.IsAbstract).ToList();
            var plugInType = concrete.FirstOrDefault(t => t.IsSubclassOf(typeof(PlugIn)));
            var plugIn = plugInType == null ? null : (PlugIn)Activator.CreateInstance(plugInType, nonPublic: true);
            var names = new List<string>();
            foreach (var type in concrete.Where(t => t.IsSubclassOf(typeof(Command)) && t.GetConstructor(Type.EmptyTypes) != null))
            {
                try
                {
                    var command = (Command)Activator.CreateInstance(type);
                    if (Command.Register(command)) names.Add(command.EnglishName);
                    else Console.Error.WriteLine("Command name already in use: " + type.FullName);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Command " + type.FullName + " not loaded: " + (ex.InnerException ?? ex).Message);
                }
            }
            if (plugIn != null && plugIn.Load(out var error) != LoadReturnCode.Success)
                Console.Error.WriteLine("Plug-in " + plugIn.Name + " failed to load: " + error);
            Console.WriteLine($"Loaded {Path.GetFileName(path)} ({plugInType?.FullName ?? "no plug-in class"}), commands: {string.Join(" ", names)}");
            return plugIn;
        }

        /// <summary>Hands the URI to each open panel's web view, as a click in the page would.</summary>
        static void Navigate(Uri uri)
        {
            var views = Panels.OpenPanels.OfType<Eto.Forms.Panel>().Select(p => p.Content).OfType<Eto.Forms.WebView>().ToList();
            if (views.Count == 0) RhinoApp.WriteLine("No panel is open.");
            foreach (var view in views) view.Navigate(uri);
        }
    }
}
