// Stand-in for RhinoCommon (Rhino's API): Rhino.RhinoApp, the application object, and the command line
// that the host program and the input getters share (answers are read from standard input).
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Rhino.Commands;

namespace Rhino
{
    public static class RhinoApp
    {
        public static event EventHandler Idle;
        public static event EventHandler EscapeKeyPressed;

        public static bool InvokeRequired => false;

        /// <summary>Runs the method now (the host has one thread); its exception is rethrown as is.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            try
            {
                method.DynamicInvoke(args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }

        /// <summary>Runs the commands of a script: each word that names a registered command runs it, the
        /// words after it answer its prompts (`_Enter` is an empty answer).</summary>
        public static bool RunScript(string script, bool echo)
        {
            if (echo) WriteLine(script);
            CommandLine.Push(script.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            bool ok = true;
            while (CommandLine.TryTakeQueued(out var word))
            {
                if (Command.RunByName(word, RhinoDoc.ActiveDoc) != null) continue;
                WriteLine("Unknown command: " + word);
                ok = false;
            }
            return ok;
        }

        /// <summary>As Rhino's message pump: the rhino:// lines already waiting on the input reach the panel now.</summary>
        public static void Wait() => CommandLine.Pump();

        public static void WriteLine(string message) => Console.WriteLine(message);
        public static void WriteLine(string format, object arg0) => Console.WriteLine(format, arg0);
        public static void WriteLine(string format, object arg0, object arg1) => Console.WriteLine(format, arg0, arg1);

        /// <summary>Raises Idle; as in Rhino, a handler's exception is reported and the others still run, and
        /// Idle comes again while handlers added meanwhile wait (Rhino keeps raising it while it waits).</summary>
        internal static void RaiseIdle()
        {
            for (int round = 0; round < 20; round++)
            {
                var handlers = Idle?.GetInvocationList() ?? Array.Empty<Delegate>();
                foreach (EventHandler handler in handlers)
                {
                    try
                    {
                        handler(null, EventArgs.Empty);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("Idle: " + ex);
                    }
                }
                if ((Idle?.GetInvocationList() ?? Array.Empty<Delegate>()).All(handlers.Contains))
                    break;
            }
        }

        internal static void RaiseEscape() => EscapeKeyPressed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>The host's command line: queued script words first, then lines of standard input.</summary>
    internal static class CommandLine
    {
        static readonly Queue<string> s_queued = new();
        static string s_lookahead;
        internal static TextReader In = Console.In;

        /// <summary>Set by the host: hands a URI line to the open panel's web view.</summary>
        internal static Action<Uri> Navigate;

        internal static void Push(IEnumerable<string> words) { foreach (var w in words) s_queued.Enqueue(w); }

        internal static bool TryTakeQueued(out string word) => s_queued.TryDequeue(out word);

        /// <summary>Prints the prompt and returns the answer (trimmed); null at the end of input.
        /// Idle is raised while the host waits.</summary>
        internal static string ReadLine(string prompt)
        {
            if (s_queued.TryDequeue(out var word))
            {
                Console.WriteLine(prompt + ": " + word);
                return word.TrimStart('_').Equals("Enter", StringComparison.OrdinalIgnoreCase) ? "" : word;
            }
            RhinoApp.RaiseIdle();
            Console.Write(prompt + ": ");
            var line = s_lookahead ?? In.ReadLine()?.Trim();
            s_lookahead = null;
            if (Console.IsInputRedirected) Console.WriteLine(line ?? "");
            if (line != null && line.Equals("Cancel", StringComparison.OrdinalIgnoreCase)) RhinoApp.RaiseEscape();
            return line;
        }

        /// <summary>Hands the rhino:// lines already waiting on the input to the panel, in order; the first other
        /// line stops it and is kept for ReadLine. Nothing waits for input that has not arrived.</summary>
        internal static void Pump()
        {
            while (s_lookahead == null && s_queued.Count == 0 && Navigate != null &&
                   (Console.IsInputRedirected || In is StringReader ? In.Peek() >= 0 : Console.KeyAvailable))
            {
                var line = In.ReadLine()?.Trim();
                if (line == null || !Uri.TryCreate(line, UriKind.Absolute, out var uri) || uri.Scheme != "rhino")
                {
                    s_lookahead = line;
                    return;
                }
                Console.WriteLine("Command: " + line);
                Navigate(uri);
            }
        }

        /// <summary>Parses `x,y,z` or `x,y` (z = 0).</summary>
        internal static bool TryParsePoint(string text, out Geometry.Point3d point)
        {
            point = Geometry.Point3d.Unset;
            var parts = text.Split(',');
            if (parts.Length < 2 || parts.Length > 3) return false;
            var v = new double[3];
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
            point = new Geometry.Point3d(v[0], v[1], v[2]);
            return true;
        }

        internal static bool TryParseNumber(string text, out double number) =>
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
    }
}
