namespace App.Commands
{
    /// <summary>
    /// One entry of <see cref="CommandList"/>: its kind, its message and an optional detail (the check that wrote it, or a link).
    /// </summary>
    public sealed class Command2
    {
        /// <summary>
        /// Info defaults to an empty string when no detail is given.
        /// </summary>
        public Command2(Mode level, string message, string info = "")
        {
            Level = level;
            Message = message;
            Info = info;
        }

        public Mode Level { get; }

        public string Message { get; }

        public string Info { get; }
    }
}
