using App.Resources;

namespace LandArchGrade.Commands;

/// <summary>
/// Object kind keys (as <see cref="App.Contours.TerrainFeatureManager.ClassifyObject"/> returns them) that node insertion skips.
/// </summary>
internal static class LAG
{
    internal static class AG
    {
        public static string GRADE_WALL => StringTable.GetString278();
        public const string GRADE_WALL_SECTION = "GRADE_WALL_SECTION";
        public const string SECTION_BASE_LINE = "SECTION_BASE_LINE";
    }
}
