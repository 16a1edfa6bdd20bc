/*
 * Builds the plan footprints of terrain features and removes the ground-mesh faces that sit inside
 * them. CollectFootprints walks the feature manager's walls, stairs, paths and ramps in that order
 * and asks each feature's builder for an outline. CutMeshByFootprints then keeps only the faces
 * whose plan centre falls outside every footprint. CutMesh chains the two calls. Footprint bounds
 * are precomputed once per cut so most faces are rejected by a cheap box test before the polygon
 * test runs.
 */
using System;
using System.Collections.Generic;
using LandArchGrade.Terrain;
using Rhino.Geometry;

namespace App.Contours
{
    /// <summary>
    /// Cuts the plan footprints of enabled walls, stairs, paths and ramps
    /// out of a ground mesh.
    /// </summary>
    public static class FootprintMeshCutter
    {
        /// <summary>
        /// Collects the plan footprints of enabled walls, then stairs, then
        /// paths, then ramps.
        /// </summary>
        public static List<List<List<(double X, double Y)>>> CollectFootprints(TerrainFeatureManager features)
        {
            // Each entry is one footprint held as a list of point lists; entries keep the order
            // walls, stairs, paths, ramps, and a builder that returns null adds nothing.
            var result = new List<List<List<(double X, double Y)>>>();

            foreach (OverlayGeometry wall in features.Walls)
            {
                // Walls are selected by the IsInterior flag on their WallData, not by an enabled
                // flag, and need an outline.
                if (wall.UserData is WallData wd && wd.IsInterior && wall.Outline != null)
                {
                    var poly = WallBuilder.WallUvPaths(wall.Outline, wd);
                    if (poly != null) result.Add(poly);
                }
            }

            foreach (OverlayGeometry stair in features.Stairs)
            {
                if (stair.UserData is StairData sd && sd.IsEnabled && stair.Outline != null)
                {
                    var poly = StairBuilder.BuildOutlinePoints(stair.Outline, sd);
                    if (poly != null) result.Add(poly);
                }
            }

            foreach (OverlayGeometry path in features.Paths)
            {
                // Shaded paths never go through the outline builder: they contribute their stored
                // ParameterSamples only when they also have a mesh, and are skipped otherwise.
                if (path.IsShaded)
                {
                    if (path.HasMesh && path.ParameterSamples != null)
                        result.Add(path.ParameterSamples);
                    continue;
                }
                if (path.UserData is PathData pd && pd.Visible && path.Outline != null)
                {
                    var poly = GradingGeometry2.BuildOutline2D(path.Outline, pd, path.Mode);
                    if (poly != null) result.Add(poly);
                }
            }

            foreach (OverlayGeometry ramp in features.Ramps)
            {
                if (ramp.UserData is RampData rd && rd.Enabled && ramp.Outline != null)
                {
                    var poly = RampBuilder.BuildOffsetPolygon(ramp.Outline, rd);
                    if (poly != null) result.Add(poly);
                }
            }

            return result;
        }

        /// <summary>
        /// Removes every face whose plan centre lies inside one of the
        /// features' footprints.
        /// </summary>
        public static Mesh CutMesh(Mesh mesh, TerrainFeatureManager features)
            => CutMeshByFootprints(mesh, CollectFootprints(features));

        /// <summary>
        /// Same as the feature overload but takes prebuilt footprints; faces
        /// whose plan centre lies inside any footprint are dropped.
        /// </summary>
        public static Mesh CutMeshByFootprints(Mesh mesh, List<List<List<(double X, double Y)>>>? footprints)
        {
            // With no footprints the same mesh instance is returned, not a copy, so callers cannot
            // rely on receiving a new mesh.
            if (footprints == null || footprints.Count == 0)
                return mesh;

            // Bounds are indexed like footprints, so exts[fpi] is the box of footprints[fpi].
            var exts = TerrainMeshBuilder.BuildFootprintBounds(footprints);
            var cut = new Mesh();
            // All vertices are copied so the original face indices stay valid; normals and colours
            // are copied only when there is exactly one per vertex, otherwise they stay empty.
            cut.Vertices.AddVertices(mesh.Vertices);
            if (mesh.Normals.Count == mesh.Vertices.Count)
                for (int i = 0; i < mesh.Normals.Count; i++) cut.Normals.Add(mesh.Normals[i]);
            if (mesh.VertexColors.Count == mesh.Vertices.Count)
                for (int i = 0; i < mesh.VertexColors.Count; i++) cut.VertexColors.Add(mesh.VertexColors[i]);

            for (int fi = 0; fi < mesh.Faces.Count; fi++)
            {
                var face = mesh.Faces[fi];
                var v0 = mesh.Vertices[face.A];
                var v1 = mesh.Vertices[face.B];
                var v2 = mesh.Vertices[face.C];
                double cx, cy;
                // The centre is the vertex average; for example, a triangle at (0,0), (3,0), (0,3)
                // gives (1,1).
                if (face.IsTriangle)
                {
                    cx = (v0.X + v1.X + v2.X) / 3.0;
                    cy = (v0.Y + v1.Y + v2.Y) / 3.0;
                }
                else
                {
                    var vD = mesh.Vertices[face.D];
                    cx = (v0.X + v1.X + v2.X + vD.X) / 4.0;
                    cy = (v0.Y + v1.Y + v2.Y + vD.Y) / 4.0;
                }

                bool foundFp = false;
                for (int fpi = 0; fpi < footprints.Count; fpi++)
                {
                    var (minX, minY, maxX, maxY) = exts[fpi];
                    // Box rejection before the polygon test; a centre on the box edge still goes
                    // on to the full test.
                    if (cx < minX || cx > maxX || cy < minY || cy > maxY) continue;
                    if (TerrainMeshBuilder.IsPointInPolygon(cx, cy, footprints[fpi]))
                    {
                        foundFp = true;
                        break;
                    }
                }
                if (!foundFp)
                    cut.Faces.AddFace(face);
            }
            // Compact drops vertices that no kept face uses, so vertex indices of the result
            // differ from the input mesh.
            cut.Compact();
            return cut;
        }
    }
}
