namespace App.Contours
{
    /// <summary>
    /// Holds the flow-line sections last built by <see cref="MeshContourBuilder"/> for the current terrain.
    /// </summary>
    internal sealed class TerrainHost
    {
        /// <summary>
        /// Volatile so a reader on another thread sees the latest published set without taking a
        /// lock.
        /// </summary>
        private volatile SectionSet? sections;

        public static TerrainHost Current { get; } = new TerrainHost();

        public SectionSet? Sections => sections;

        public void SetSections(SectionSet? value) => sections = value;
    }
}
