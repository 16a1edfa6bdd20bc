/*
 * Keeps one process-wide, ordered list of Command2 entries, filled directly or through helpers
 * that pair a message with a Text, Pair or Link mode.
 */
using System.Collections.Generic;

namespace App.Commands
{
    public sealed class CommandList
    {
        static bool s_enabled;
        public static bool Enabled { get => s_enabled; set => s_enabled = value; }

        /// <summary>
        /// Created when the type initializes, and the private constructor blocks any other
        /// instance, so every caller shares this one list.
        /// </summary>
        private static readonly CommandList _inst = new CommandList();
        private readonly IList<Command2> _entries = new List<Command2>();

        private CommandList() { }

        public static CommandList Instance => _inst;

        /// <summary>
        /// Hands out the live list itself, so callers' edits change the shared entries.
        /// </summary>
        public IList<Command2> Items => _entries;

        public void Add2(Command2 entry)
        {
            Items.Add(entry);
        }

        public void Clear2()
        {
            Items.Clear();
        }

        public void AddText(string msg)
        {
            Items.Add(new Command2(Mode.Text, msg));
        }

        /// <summary>
        /// Entries keep insertion order and are never checked for duplicates.
        /// </summary>
        public void AddPair(string msg, string value)
        {
            Items.Add(new Command2(Mode.Pair, msg, value));
        }

        public void AddLink(string msg, string target)
        {
            Items.Add(new Command2(Mode.Link, msg, target));
        }
    }
}
