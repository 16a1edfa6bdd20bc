/*
 * Declares six enums for App.Commands, each numbered from zero in steps of one; Phase and Tier are
 * internal to the assembly and the others are public.
 */
namespace App.Commands
{
    /// <summary>
    /// Values rise in declaration order, so priorities can be compared numerically.
    /// </summary>
    public enum Priority
    {
        Low = 0,
        Normal = 1,
        High = 2,
        Urgent = 3,
        Critical = 4,
        Undead = 5,
    }

    public enum Direction
    {
        Up = 0,
        Down = 1,
        Level = 2,
    }

    public enum Alignment
    {
        Left = 0,
        Center = 1,
        Right = 2,
        Justify = 3,
    }

    internal enum Phase
    {
        Initial = 0,
        Running = 1,
        Paused = 2,
        Finished = 3,
    }

    internal enum Tier
    {
        Basic = 0,
        Standard = 1,
        Premium = 2,
    }

    public enum Mode
    {
        Text = 0,
        Pair = 1,
        Link = 2,
    }
}
