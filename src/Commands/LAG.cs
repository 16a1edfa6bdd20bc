namespace LandArchGrade.Commands;

/// <summary>
/// Object kind keys that node insertion skips; <see cref="App.Contours.TerrainFeatureManager.ClassifyObject"/> returns none of them.
/// </summary>
internal static class LAG
{
    internal static class AG
    {
        public const string GRADE_WALL = "GRADE_WALL";
        public const string GRADE_WALL_SECTION = "GRADE_WALL_SECTION";
        public const string SECTION_BASE_LINE = "SECTION_BASE_LINE";
    }
}
