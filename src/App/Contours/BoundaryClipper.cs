using App.Resources;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace App.Contours
{
    /// <summary>
    /// Clips a mesh to a closed boundary outline given in plan.
    /// </summary>

    public static class BoundaryClipper
    {
        /// <summary>
        /// The same id tags the boundary region and looks up the clipped mesh in the result, so
        /// both uses must share this one value.
        /// </summary>
        private static readonly Guid RegionId = new Guid(StringTable.CachedString471());

        /// <summary>
        /// Returns the part of <paramref name="mesh"/> that lies inside <paramref name="boundary"/>.
        /// The input mesh is returned unchanged when the boundary has fewer than three
        /// points or clipping yields nothing.
        /// </summary>
        public static Mesh ClipToBoundary(Mesh mesh, System.Collections.Generic.IList<(double, double, double)> boundary, double tolerance)
        {
            // Fewer than three points cannot enclose an area, so the input mesh is handed back as
            // is.
            if (mesh == null || boundary == null || boundary.Count < 3) return mesh;
            var flat = new System.Collections.Generic.List<(double, double)>(boundary.Count);
            // Z is dropped because the boundary is clipped in plan.
            foreach (var v in boundary) flat.Add((v.Item1, v.Item2));
            try {
                var regions = RegionClipper.ComputeRegions(null, flat, RegionId);
                if (regions != null && regions.Regions.Count > 0) {
                    var result = RegionMeshClipper.ClipMeshToRegions(mesh, regions, tolerance);
                    if (result != null && result.MeshesByMaterial.TryGetValue(RegionId, out var clipped) && clipped != null)
                        return clipped;
                }
            } catch (Exception x) when (x is not OutOfMemoryException and not StackOverflowException) { RhinoApp.WriteLine(StringTable.CachedString470() + x.Message); }
            // Reached when no region, no result or no mesh for RegionId comes back, or clipping
            // threw.
            return mesh;
        }
    }
}
