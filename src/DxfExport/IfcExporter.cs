/*
 * Converts a model snapshot into a Project holding plain sample data for terrain, walls, stairs,
 * paths and ramps, along with cut and fill volumes. GetExportFlags turns the export settings into
 * the snapshot flags, and ExportModel reads back the parts those flags requested. Each section
 * runs only when its setting is on and its data exists. Each reports progress first, which also
 * checks for cancellation, and each loop checks cancellation again per item. Meshes are flattened
 * by ToSampleData into coordinate triples and triangle indices, with quads split in two, while
 * coordinates stay in document units.
 */
using GeometryGym.Ifc;
using Rhino.Geometry;
using System.Threading;
using App.Contours;
using App.Resources;
using Rhino;
using System;
using System.Collections.Generic;
using LandArchGrade.Settings;
using LandArchGrade.Terrain;

namespace DxfExport;

/// <summary>Builds the IFC export data from the document's terrain, walls, stairs, paths and ramps.</summary>
public static class IfcExporter {
    /// <summary>
    /// Georeference is always set, and any overlay kind adds Sections. Footprints and Boundary are
    /// only requested alongside the terrain mesh. For example, walls plus a terrain split by
    /// material gives Georeference, Sections, Walls, TerrainMesh, ExistingMesh and Boundary.
    /// </summary>
    public static DisplayFlags GetExportFlags(PluginSettings.IfcExportSettings settings) {
        DisplayFlags flags = DisplayFlags.Georeference;
        if (settings.IncludeWalls) {
            flags |= DisplayFlags.Sections | DisplayFlags.Walls;
        }
        if (settings.IncludeStairs) {
            flags |= DisplayFlags.Sections | DisplayFlags.Stairs;
        }
        if (settings.IncludePaths) {
            flags |= DisplayFlags.Sections | DisplayFlags.Paths;
        }
        if (settings.IncludeRamps) {
            flags |= DisplayFlags.Sections | DisplayFlags.Ramps;
        }
        if (settings.IncludeTerrainMesh) {
            flags |= DisplayFlags.TerrainMesh | DisplayFlags.ExistingMesh;
            if (settings.ExcludeUnderObjects) {
                flags |= DisplayFlags.Footprints;
            }
            if (settings.SplitTerrainByMaterial) {
                flags |= DisplayFlags.Boundary;
            }
        }
        return flags;
    }

    /// <summary>
    /// Builds the snapshot with the same flags the settings imply and runs the export without
    /// cancellation or progress reporting.
    /// </summary>
    public static Project ExportDocument(RhinoDoc doc, PluginSettings.IfcExportSettings settings) {
        return ExportModel(ModelSnapshotFactory.BuildSnapshot(doc, GetExportFlags(settings)), settings, CancellationToken.None, null);
    }

    public static Project ExportModel(ModelSnapshot model, PluginSettings.IfcExportSettings settings, CancellationToken cancellationToken, IProgress<ProgressUpdate> progress) {
        Project project = new Project();
        project.Title = string.IsNullOrEmpty(model.ModelName) ? StringTable.CachedString704() : model.ModelName;
        project.Description = string.IsNullOrEmpty(model.ModelName) ? StringTable.CachedString681() : model.ModelName;
        project.Scale = model.DocToMetersScale;
        project.UseIfc4x3 = settings.UseIfc4x3;
        project.TerrainColor = settings.ColorTerrain;
        project.WallColor = settings.ColorWall;
        project.StairColor = settings.ColorStair;
        project.PathColor = settings.ColorPath;
        project.RampColor = settings.ColorRamp;
        // Without georeferencing, the project's EPSG code, origin and rotation keep their
        // defaults.
        if (model.Georeferencing != null) {
            project.EpsgCode = model.Georeferencing.EpsgCode;
            project.OriginEasting = model.Georeferencing.OriginEasting;
            project.OriginNorthing = model.Georeferencing.OriginNorthing;
            project.RotationDegrees = model.Georeferencing.RotationDegrees;
        }
        Mesh terrain = null;
        if (settings.IncludeTerrainMesh) {
            ReportProgress(0d, StringTable.CachedString606(), ref cancellationToken, progress);
            terrain = model.TerrainMesh;
            // The footprint cut replaces the terrain used for every later step, including the cut
            // and fill comparison below.
            if (terrain != null && settings.ExcludeUnderObjects) {
                terrain = FootprintMeshCutter.CutMeshByFootprints(terrain, model.RegionPolygons);
            }
            if (settings.SplitTerrainByMaterial && terrain != null && model.Boundary != null) {
                ReportProgress(0.1, StringTable.CachedString532(), ref cancellationToken, progress);
                DocumentBoundaryHelper.BoundaryData2 boundary = model.Boundary;
                DocumentBoundaryHelper.EnsureBoundary(boundary, terrain, null);
                // Boundary regions are clipped against the boundary points, and any area left
                // untagged is assigned the untagged material id, so each piece of the terrain can
                // map to a material entry.
                RegionClipper.ClipResult regions = RegionClipper.ComputeRegionsReversed(boundary.Regions, boundary.BoundaryPoints, MaterialTable.UntaggedId);
                foreach (KeyValuePair<Guid, Mesh> entry in RegionMeshClipper.ClipMeshToRegions(terrain, regions, model.ModelTolerance).MeshesByMaterial) {
                    cancellationToken.ThrowIfCancellationRequested();
                    MaterialTable.MaterialEntry material = boundary.MaterialTable.GetOrUntagged(entry.Key);
                    Mesh regionMesh = entry.Value;
                    // Materials whose clipped mesh is null or has no faces produce no track.
                    // SplitByMaterial is still set afterwards even when no track was added.
                    if (regionMesh != null && regionMesh.Faces.Count != 0) {
                        SampleData samples = ToSampleData(regionMesh, out double area);
                        Track track = new Track();
                        track.Identifier = entry.Key;
                        track.MaterialName = material.Name;
                        track.DisplayColor = material.DisplayColor;
                        track.Thickness = material.Thickness;
                        track.Description = material.Description;
                        track.Category = material.Category;
                        track.Manufacturer = material.Manufacturer;
                        // An empty IFC material name falls back to the display name here, before
                        // the element factory applies its own fallback.
                        track.IfcMaterialName = string.IsNullOrEmpty(material.IfcMaterialName) ? material.Name : material.IfcMaterialName;
                        track.ClassificationSystem = material.IfcClassificationSystem;
                        track.ClassificationCode = material.IfcClassificationCode;
                        track.Samples = samples;
                        // The area is summed in document units from the region's triangles. The
                        // element writer squares the scale to convert it.
                        track.Area = area;
                        project.Tracks.Add(track);
                    }
                }
                project.SplitByMaterial = true;
            } else if (terrain != null) {
                project.TerrainSamples = ToSampleData(terrain);
            }
        }
        // This runs only when a terrain was produced, which requires IncludeTerrainMesh, and when
        // an existing surface is available to compare against.
        if (terrain != null && model.ExistingMesh != null) {
            ReportProgress(0.5, StringTable.CachedString715(), ref cancellationToken, progress);
            // This is half a metre in document units. For a model in millimetres it comes to 500.
            double maxDeviation = 0.5 * model.MetersToDocScale;
            CutFillResult cutFill = DeviationMapper.CompareMeshes(model.ExistingMesh, terrain, maxDeviation);
            // Volumes scale with the cube of the linear factor. With DocToMetersScale 0.001, a
            // fill of 1,000,000,000 cubic millimetres becomes 1 cubic metre.
            project.CutVolume = cutFill.CutVolume * Math.Pow(model.DocToMetersScale, 3);
            project.FillVolume = cutFill.FillVolume * Math.Pow(model.DocToMetersScale, 3);
        }
        if (settings.IncludeWalls && model.FillSections != null) {
            ReportProgress(0.7, StringTable.CachedString522(), ref cancellationToken, progress);
            foreach (OverlayGeometry section in model.FillSections) {
                cancellationToken.ThrowIfCancellationRequested();
                if (section.SurfaceMesh != null) {
                    if (section.UserData is WallData wall) {
                        Channel channel = new Channel();
                        channel.Name = wall.MaterialName;
                        channel.Label = wall.TextureName;
                        channel.WallThickness = wall.WallThickness;
                        channel.WallHeight = wall.WallHeight;
                        channel.Offset = wall.Offset;
                        // A section without an outline gets length 0 rather than failing.
                        channel.Length = section.Outline?.GetLength() ?? 0.0;
                        channel.Samples = ToSampleData(section.SurfaceMesh);
                        project.Channels.Add(channel);
                    }
                }
            }
        }
        if (settings.IncludeStairs && model.DrainSections != null) {
            ReportProgress(0.8, StringTable.CachedString523(), ref cancellationToken, progress);
            foreach (OverlayGeometry section in model.DrainSections) {
                cancellationToken.ThrowIfCancellationRequested();
                if (section.FilledMesh != null) {
                    if (section.UserData is StairData stair) {
                        Lane lane = new Lane();
                        lane.Name = stair.Name;
                        lane.Label = stair.Material;
                        lane.RiserHeight = stair.RiserHeight;
                        lane.Width = stair.Width;
                        lane.Landing = stair.Landing;
                        lane.TreadDepth = stair.TreadDepth;
                        lane.Samples = ToSampleData(section.FilledMesh);
                        project.Lanes.Add(lane);
                    }
                }
            }
        }
        if (settings.IncludePaths && model.PavementSections != null) {
            ReportProgress(0.85, StringTable.CachedString524(), ref cancellationToken, progress);
            foreach (OverlayGeometry section in model.PavementSections) {
                cancellationToken.ThrowIfCancellationRequested();
                // Paths use whichever mesh the section reports as active, and are the only
                // overlays besides terrain regions that also carry an area.
                Mesh activeMesh = section.GetActiveMesh();
                if (activeMesh != null) {
                    if (section.UserData is PathData path) {
                        Region region = new Region();
                        region.Title = path.Label;
                        region.Subtitle = path.Tag;
                        region.Width = path.Width;
                        region.Steps = path.Steps;
                        region.Offset = path.Offset;
                        region.Height = path.Height;
                        region.Samples = ToSampleData(activeMesh, out double area);
                        region.Area = area;
                        project.Regions.Add(region);
                    }
                }
            }
        }
        if (settings.IncludeRamps && model.KerbSections != null) {
            ReportProgress(0.9, StringTable.CachedString528(), ref cancellationToken, progress);
            foreach (OverlayGeometry section in model.KerbSections) {
                cancellationToken.ThrowIfCancellationRequested();
                if (section.WireMesh != null) {
                    // A ramp is kept when it has a wire mesh, even if the combined samples come
                    // back null.
                    if (section.UserData is RampData ramp) {
                        Marker marker = new Marker();
                        marker.Text = ramp.ProfileName;
                        marker.Note = ramp.Notes;
                        marker.Width = ramp.Width;
                        marker.MaxGrade = ramp.MaxGrade;
                        marker.LandingLength = ramp.LandingLength;
                        marker.Tolerance = ramp.Tolerance;
                        marker.SlopeFactor = ramp.SlopeFactor;
                        marker.Offset = ramp.Offset;
                        marker.Samples = BuildRampSamples(section);
                        project.Markers.Add(marker);
                    }
                }
            }
        }
        return project;
    }

    /// <summary>
    /// Merges the wire mesh with the optional second and proxy meshes into one mesh. Returns null
    /// when the result has no faces, so a ramp can end up with null samples.
    /// </summary>
    private static SampleData BuildRampSamples(OverlayGeometry section) {
        Mesh combined = new Mesh();
        combined.Append(section.WireMesh);
        if (section.MeshB != null) {
            combined.Append(section.MeshB);
        }
        if (section.ProxyMesh != null) {
            combined.Append(section.ProxyMesh);
        }
        if (combined.Faces.Count == 0) {
            return null;
        }
        return ToSampleData(combined);
    }

    private static SampleData ToSampleData(Mesh mesh) {
        return ToSampleData(mesh, out double area);
    }

    /// <summary>
    /// Values holds x, y, z per vertex, so vertex i starts at index 3i. Indices hold three vertex
    /// numbers per triangle, zero-based, matching the vertex order. Each quad A,B,C,D becomes
    /// triangles A,B,C and A,C,D. A unit square quad therefore adds six indices, and the area is
    /// the sum of the two triangle areas ComputeTriangleArea returns.
    /// </summary>
    private static SampleData ToSampleData(Mesh mesh, out double area) {
        area = 0d;
        double[] values = new double[mesh.Vertices.Count * 3];
        for (int i = 0; i < mesh.Vertices.Count; i++) {
            Point3f vertex = mesh.Vertices[i];
            values[i * 3] = vertex.X;
            values[i * 3 + 1] = vertex.Y;
            values[i * 3 + 2] = vertex.Z;
        }
        List<int> indices = new List<int>(mesh.Faces.Count * 3);
        for (int i = 0; i < mesh.Faces.Count; i++) {
            MeshFace face = mesh.Faces[i];
            Point3f a = mesh.Vertices[face.A];
            Point3f b = mesh.Vertices[face.B];
            Point3f c = mesh.Vertices[face.C];
            indices.Add(face.A);
            indices.Add(face.B);
            indices.Add(face.C);
            area += ElementWriter.ComputeTriangleArea(a.X, a.Y, a.Z, b.X, b.Y, b.Z, c.X, c.Y, c.Z);
            if (face.IsQuad) {
                Point3f d = mesh.Vertices[face.D];
                indices.Add(face.A);
                indices.Add(face.C);
                indices.Add(face.D);
                area += ElementWriter.ComputeTriangleArea(a.X, a.Y, a.Z, c.X, c.Y, c.Z, d.X, d.Y, d.Z);
            }
        }
        SampleData samples = new SampleData();
        samples.Values = values;
        samples.Indices = indices.ToArray();
        return samples;
    }

    /// <summary>
    /// Cancellation is checked before reporting, so every progress step is also a point where the
    /// export can stop. A null progress sink is ignored.
    /// </summary>
    private static void ReportProgress(double fraction, string message, ref CancellationToken cancellationToken, IProgress<ProgressUpdate> progress) {
        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(new ProgressUpdate(fraction, message));
    }
}
