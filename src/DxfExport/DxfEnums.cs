/*
 * Declares the DXF export's enums: Unit with four states, Layer2 naming layer kinds numbered 0 to
 * 9, and DisplayFlags, a bit set whose twelve base members each take one bit.
 */
using System;

namespace DxfExport
{
    public enum Unit
    {
        NotActivated = 0,
        Activated = 1,
        InGracePeriod = 2,
        Invalid = 3,
    }

    public enum Layer2
    {
        Terrain = 0,
        BreakLine = 1,
        Boundary = 2,
        Hole = 3,
        Wall = 4,
        Stair = 5,
        Path = 6,
        Ramp = 7,
        Pad = 8,
        MaterialRegion = 9,
    }

    /// <summary>
    /// The aliases add no bits. Materials is 256, the same as Boundary, so HasFlag treats the two
    /// names alike, and ToString on a shared value may show either name.
    /// </summary>
    [Flags]
    public enum DisplayFlags
    {
        None = 0,
        Sections = 1 << 0,
        WallMeshes = 1 << 1,
        StairMeshes = 1 << 2,
        PathMeshes = 1 << 3,
        RampMeshes = 1 << 4,
        ContourCurves = 1 << 5,
        BreakCurves = 1 << 6,
        TerrainMesh = 1 << 7,
        Boundary = 1 << 8,
        ExistingMesh = 1 << 9,
        RegionPolygons = 1 << 10,
        Georeferencing = 1 << 11,
        // The IFC export's names for the same parts (IfcExporter.GetExportFlags).
        Walls = WallMeshes,
        Stairs = StairMeshes,
        Paths = PathMeshes,
        Ramps = RampMeshes,
        Footprints = RegionPolygons,
        // The DXF export's names for the parts of the snapshot it needs (DxfExporter.BuildExportFlags).
        Features = Sections,
        MinorContours = ContourCurves,
        MajorContours = BreakCurves,
        Terrain = TerrainMesh,
        Materials = Boundary,
        CutFill = ExistingMesh,
        Georeference = Georeferencing,
    }
}
