// Stand-in for RhinoCommon (Rhino's API): Rhino.Commands.Command and its registry; the host registers each
// command by EnglishName and runs it by name (a leading '_', '-' or '!' is ignored).
namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3 }

    public enum RunMode { Interactive = 0, Scripted = 1 }

    public abstract class Command
    {
        static readonly Dictionary<string, Command> s_commands = new(StringComparer.OrdinalIgnoreCase);

        protected Command() { }

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal static bool Register(Command command) => s_commands.TryAdd(command.EnglishName, command);

        /// <summary>Runs the named command; null when no command has that name.</summary>
        internal static Result? RunByName(string name, RhinoDoc doc)
        {
            string bare = name.TrimStart('_', '!');
            if (!s_commands.TryGetValue(bare.TrimStart('-', '_'), out var command)) return null;
            return command.RunCommand(doc, bare.StartsWith('-') ? RunMode.Scripted : RunMode.Interactive);
        }
    }
}
