// Stand-in for RhinoCommon (Rhino's API): Rhino.Input.Custom getters. Each prints its prompt (with its
// options) and reads the answer from the host's command line: an option's name (or name=value for a
// toggle), a number, an empty line for Enter (Nothing), `Cancel` or the end of input to cancel; the
// getter itself reads the rest (a point, objects).
using Rhino.Commands;
using Rhino.Display;

namespace Rhino.Input.Custom
{
    public class GetBaseClass
    {
        string m_prompt = "";
        bool m_acceptNothing, m_acceptNumber, m_acceptZero = true;
        readonly List<(string Name, OptionToggle Toggle)> m_options = new();
        private protected double m_number = double.NaN;
        private protected Result m_result = Result.Cancel;

        public void SetCommandPrompt(string prompt) => m_prompt = prompt ?? "";
        public void AcceptNothing(bool enable) => m_acceptNothing = enable;

        public void AcceptNumber(bool enable, bool acceptZero)
        {
            m_acceptNumber = enable;
            m_acceptZero = acceptZero;
        }

        /// <summary>Adds a toggle option; returns its index (from 1).</summary>
        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue)
        {
            m_options.Add((englishName, toggleValue));
            return m_options.Count;
        }

        public void ClearCommandOptions() => m_options.Clear();
        public Result CommandResult() => m_result;
        public double Number() => m_number;
        public RhinoView View() => RhinoDoc.ActiveDoc?.Views.ActiveView;

        /// <summary>Reads answers until one is accepted. parse handles what is not an option, number or
        /// Enter; it returns null to reject the answer (the prompt is then repeated).</summary>
        private protected GetResult Ask(string defaultText, Func<string, GetResult?> parse)
        {
            while (true)
            {
                string prompt = m_prompt;
                if (defaultText != null) prompt += " <" + defaultText + ">";
                if (m_options.Count > 0)
                    prompt += " ( " + string.Join(" ", m_options.Select(o => o.Name + "=" + o.Toggle.Text)) + " )";
                string line = CommandLine.ReadLine(prompt);
                var result = Interpret(line, parse);
                if (result == null)
                {
                    RhinoApp.WriteLine("Unknown command or invalid input: " + line);
                    continue;
                }
                m_result = result == GetResult.Cancel ? Result.Cancel : Result.Success;
                return result.Value;
            }
        }

        GetResult? Interpret(string line, Func<string, GetResult?> parse)
        {
            if (line == null || line.Equals("Cancel", StringComparison.OrdinalIgnoreCase)) return GetResult.Cancel;
            if (line.Length == 0) return m_acceptNothing ? GetResult.Nothing : parse(line);
            var parts = line.Split('=', 2);
            var option = m_options.Find(o => o.Name.Equals(parts[0].Trim(), StringComparison.OrdinalIgnoreCase));
            if (option.Toggle != null)
            {
                if (parts.Length == 1) option.Toggle.CurrentValue = !option.Toggle.CurrentValue;
                else if (!option.Toggle.TrySet(parts[1].Trim())) return null;
                return GetResult.Option;
            }
            if (m_acceptNumber && !line.Contains(',') && CommandLine.TryParseNumber(line, out var number))
            {
                if (number == 0 && !m_acceptZero) return null;
                m_number = number;
                return GetResult.Number;
            }
            return parse(line);
        }
    }

    public class OptionToggle
    {
        readonly string m_off, m_on;

        public OptionToggle(bool initialValue, string offValue, string onValue)
        {
            CurrentValue = initialValue;
            m_off = offValue;
            m_on = onValue;
        }

        public bool CurrentValue { get; set; }

        internal string Text => CurrentValue ? m_on : m_off;

        internal bool TrySet(string value)
        {
            if (value.Equals(m_on, StringComparison.OrdinalIgnoreCase) || value.Equals("true", StringComparison.OrdinalIgnoreCase)) CurrentValue = true;
            else if (value.Equals(m_off, StringComparison.OrdinalIgnoreCase) || value.Equals("false", StringComparison.OrdinalIgnoreCase)) CurrentValue = false;
            else return false;
            return true;
        }
    }
}
