/*
 * Keeps a Rhino layer tree under one root layer, and builds an IFC model of a graded site from a
 * project's mesh data. Each layer helper first ensures the root layer, then a role layer (Inputs
 * or Site) under it, then the leaf layer, which it finds by full path or creates. On every call
 * the leaf layer's color is synced from settings. On the IFC side, BuildDatabase sets up the
 * spatial structure, optional georeferencing and shared element types, then hands each terrain,
 * wall, stair, paving and ramp item to a factory or to ElementWriter. ElementWriter turns flat
 * vertex and index arrays into scaled, colored triangulated face sets.
 */
namespace DxfExport;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using App.Resources;
using LandArchGrade.Settings;
using Rhino;
using Rhino.DocObjects;

/// <summary>
/// Static constants and helpers for the plugin's Rhino layer structure.
/// All site objects export to a single L-SITE layer family.
/// </summary>
public static class LayerBuilder2
{
    // Root layer
    public const string LagPrefix = "LAG";

    // Geometry layers
    public const string InputsLayerName = "Inputs";
    /// <summary>
    /// Role layer names sit directly under the root. Per-type layers hang under one of them, so the
    /// same leaf name can exist twice with different full paths.
    /// </summary>
    public const string SiteLayerName = "Site";

    // Per-type layers
    public static class LayerNames
    {
        /// <summary>
        /// These leaf names are used under Inputs by CreateLayerColorMap and under Site by
        /// EnsureTerrainLayer. The two full paths differ, so they are separate layers with
        /// separately synced colors.
        /// </summary>
        public const string TerrainMeshLayer = "L-SITE-MESH";
        public const string MajorContourLayer = "L-SITE-CNTR-MAJR";
        public const string MinorContourLayer = "L-SITE-CNTR-MINR";
        public const string ContourTextLayer = "L-SITE-CNTR-TEXT";
        public const string SpotTextLayer = "L-SITE-SPOT-TEXT";
        public const string WallLayer = "L-SITE-WALL";
        public const string WallMeshLayer = "L-SITE-WALL-MESH";
        public const string StairLayer = "L-SITE-STRS";
        public const string StairMeshLayer = "L-SITE-STRS-MESH";
        public const string WalkLayer = "L-SITE-WALK";
        public const string WalkMeshLayer = "L-SITE-WALK-MESH";
        public const string PadLayer = "L-SITE-PAD";
        public const string BreaklineLayer = "L-SITE-BRKL";
        public const string HoleLayer = "L-SITE-HOLE";
        public const string RampLayer = "L-SITE-RAMP";
        public const string RampMeshLayer = "L-SITE-RAMP-MESH";
        public const string GradingLayer = "L-SITE-GRAD";
    }

    /// <summary>
    /// Create layer structure and return layer indices.
    /// Layer colors are synced to current settings on every call.
    /// </summary>
    public static Dictionary<string, int> CreateLayerColorMap(RhinoDoc doc, PluginSettings.RhinoExportSettings settings)
    {
        // Root and role layers come first because every leaf lookup uses a full path that includes
        // them, and a new leaf needs the role layer's id as its parent.
        Guid rootId = EnsureRootLayer(doc);
        Guid inputLayerId = EnsureRoleLayer(doc, rootId, InputsLayerName);

        // Each entry is created or found, and recolored, as the dictionary is built. The map is
        // keyed by leaf name and gives the Rhino layer index. The wall, stair, walk and ramp mesh
        // layers reuse the color of their matching line layer.
        return new Dictionary<string, int>
        {
            [LayerNames.TerrainMeshLayer] = EnsureLayer(doc, inputLayerId, LayerNames.TerrainMeshLayer, settings.ColorTerrainMesh),
            [LayerNames.MajorContourLayer] = EnsureLayer(doc, inputLayerId, LayerNames.MajorContourLayer, settings.ColorMajorContour),
            [LayerNames.MinorContourLayer] = EnsureLayer(doc, inputLayerId, LayerNames.MinorContourLayer, settings.ColorMinorContour),
            [LayerNames.ContourTextLayer] = EnsureLayer(doc, inputLayerId, LayerNames.ContourTextLayer, settings.ColorContourText),
            [LayerNames.SpotTextLayer] = EnsureLayer(doc, inputLayerId, LayerNames.SpotTextLayer, settings.ColorSpotHeight),
            [LayerNames.WallLayer] = EnsureLayer(doc, inputLayerId, LayerNames.WallLayer, settings.ColorWall),
            [LayerNames.WallMeshLayer] = EnsureLayer(doc, inputLayerId, LayerNames.WallMeshLayer, settings.ColorWall),
            [LayerNames.StairLayer] = EnsureLayer(doc, inputLayerId, LayerNames.StairLayer, settings.ColorStair),
            [LayerNames.StairMeshLayer] = EnsureLayer(doc, inputLayerId, LayerNames.StairMeshLayer, settings.ColorStair),
            [LayerNames.WalkLayer] = EnsureLayer(doc, inputLayerId, LayerNames.WalkLayer, settings.ColorPath),
            [LayerNames.WalkMeshLayer] = EnsureLayer(doc, inputLayerId, LayerNames.WalkMeshLayer, settings.ColorPath),
            [LayerNames.PadLayer] = EnsureLayer(doc, inputLayerId, LayerNames.PadLayer, settings.ColorPad),
            [LayerNames.BreaklineLayer] = EnsureLayer(doc, inputLayerId, LayerNames.BreaklineLayer, settings.ColorBreakline),
            [LayerNames.HoleLayer] = EnsureLayer(doc, inputLayerId, LayerNames.HoleLayer, settings.ColorHole),
            [LayerNames.RampLayer] = EnsureLayer(doc, inputLayerId, LayerNames.RampLayer, settings.ColorRamp),
            [LayerNames.RampMeshLayer] = EnsureLayer(doc, inputLayerId, LayerNames.RampMeshLayer, settings.ColorRamp),
            [LayerNames.GradingLayer] = EnsureLayer(doc, inputLayerId, LayerNames.GradingLayer, settings.ColorGrading)
        };
    }

    /// <summary>
    /// Create or get the layer for a site surface kind.
    /// </summary>
    public static int EnsureTerrainLayer(RhinoDoc doc, Layer2 kind)
    {
        // Colors come from the global settings instance here, not from export settings. Each kind
        // maps to a leaf name and a color string. Terrain and Boundary share the mesh layer name,
        // so the second one called sets that layer's color.
        var settings = PluginSettings.Instance;
        var (name, color) = kind switch
        {
            Layer2.Terrain => (LayerNames.TerrainMeshLayer, settings.SpotHeight.Color),
            Layer2.BreakLine => (LayerNames.BreaklineLayer, settings.BreakLine.Color),
            Layer2.Boundary => (LayerNames.TerrainMeshLayer, settings.Boundary.Color),
            Layer2.Hole => (LayerNames.HoleLayer, settings.Hole.Color),
            Layer2.Wall => (LayerNames.WallMeshLayer, settings.Wall.Color),
            Layer2.Stair => (LayerNames.StairMeshLayer, settings.Stair.Color),
            Layer2.Path => (LayerNames.WalkMeshLayer, settings.Path.Color),
            Layer2.Ramp => (LayerNames.RampMeshLayer, settings.Ramp.Color),
            Layer2.Pad => (LayerNames.PadLayer, settings.Pad.Color),
            Layer2.MaterialRegion => (LayerNames.GradingLayer, settings.MaterialRegion.Color),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
        };

        // These layers go under Site, not Inputs, so the full path is built here instead of
        // through the Inputs-based overload.
        Guid rootLayerId = EnsureRootLayer(doc);
        Guid surfaceLayerId = EnsureRoleLayer(doc, rootLayerId, SiteLayerName);
        return EnsureLayer(doc, $"{LagPrefix}::{SiteLayerName}::{name}", name, surfaceLayerId, color);
    }

    /// <summary>
    /// Create or get a Rhino LAG role layer by Layer Name, preserving the plugin folder nesting.
    /// </summary>
    public static int EnsureLayerByPath(RhinoDoc doc, string roleKey, string colorHex, string? displayName = null)
    {
        // A missing document or empty role key gives -1 instead of an index, so callers must check
        // for a negative result before using it.
        if (doc == null || string.IsNullOrEmpty(roleKey))
        {
            return -1;
        }

        var rootLayerId = EnsureRootLayer(doc);
        var inputLayerId = EnsureRoleLayer(doc, rootLayerId, InputsLayerName);
        // A non-blank display name takes precedence over the role key. Both are passed through
        // helpers before forming the leaf name, so the stored name may differ from the text passed
        // in.
        var layerName = !string.IsNullOrWhiteSpace(displayName) ? FileNameHelper.SanitizeName(displayName) : FileNameHelper.ToConstantName(roleKey);
        return EnsureLayer(doc, $"{LagPrefix}::{InputsLayerName}::{layerName}", layerName, inputLayerId, colorHex);
    }

    private static Guid EnsureRootLayer(RhinoDoc doc)
    {
        // The second argument is the value returned when nothing matches, which gives the -1
        // tested below.
        int index = doc.Layers.FindByFullPath(LagPrefix, -1);
        if (index >= 0)
        {
            return doc.Layers[index].Id;
        }

        // The root layer gets a fixed color and is never recolored. Only leaf layers take colors
        // from settings.
        var layer = new Layer { Name = LagPrefix, Color = Color.FromArgb(134, 142, 150) };
        index = doc.Layers.Add(layer);
        return doc.Layers[index].Id;
    }

    private static Guid EnsureRoleLayer(RhinoDoc doc, Guid rootLayerId, string displayName)
    {
        // The lookup path must match the name and parent used on creation; otherwise each call
        // would miss the existing layer and add a duplicate.
        var fullPath = LagPrefix + "::" + displayName;
        int index = doc.Layers.FindByFullPath(fullPath, -1);
        if (index >= 0)
        {
            return doc.Layers[index].Id;
        }

        var layer = new Layer
        {
            Name = displayName,
            ParentLayerId = rootLayerId,
            Color = Color.FromArgb(134, 142, 150)
        };
        index = doc.Layers.Add(layer);
        return doc.Layers[index].Id;
    }

    private static int EnsureLayer(RhinoDoc doc, Guid parentLayerId, string name, string colorHex)
    {
        // The path is hardcoded to the Inputs role layer, so parentLayerId must be the Inputs
        // layer id for the lookup to find layers this overload created.
        return EnsureLayer(doc, $"{LagPrefix}::{InputsLayerName}::{name}", name, parentLayerId, colorHex);
    }

    private static int EnsureLayer(RhinoDoc doc, string fullPath, string name, Guid parentLayerId, string colorHex)
    {
        // The color is parsed before the lookup, so the comparison and the creation both use the
        // same fallback when the string is invalid.
        var color = ParseColor(colorHex);
        int index = doc.Layers.FindByFullPath(fullPath, -1);
        if (index >= 0)
        {
            Layer existing = doc.Layers[index];
            // Modify is called only when the color actually changed, which avoids a document edit
            // on every sync when settings are unchanged.
            if (existing.Color != color)
            {
                existing.Color = color;
                doc.Layers.Modify(existing, index, quiet: false);
            }
            return index;
        }

        var layer = new Layer
        {
            Name = name,
            ParentLayerId = parentLayerId,
            Color = color
        };
        // Add returns the new layer's index, so the created and found cases both return an index
        // into doc.Layers.
        return doc.Layers.Add(layer);
    }

    private static Color ParseColor(string? hex)
    {
        try
        {
            // HTML-style strings such as "#3A7F2B" or named colors are accepted.
            return ColorTranslator.FromHtml(hex);
        }
        catch
        {
            // Any parse exception falls back to gray instead of stopping layer creation.
            return Color.Gray;
        }
    }
}

/// <summary>
/// Static class for exporting Rhino terrain to IFC format.
/// </summary>
public static class IfcModelBuilder
{
    public static void ExportToFile(string path, Project project)
    {
        // With no cancellation token and no progress sink, the build always runs to the end and
        // the file is written only after the whole database is built.
        BuildDatabase(project, CancellationToken.None, null).WriteFile(path);
    }

    public static GeometryGym.Ifc.DatabaseIfc BuildDatabase(
        Project project,
        System.Threading.CancellationToken cancellationToken,
        System.IProgress<ProgressUpdate>? progress)
    {
        // Cancellation is checked before each progress report, so a cancel request stops the build
        // at the next phase boundary with OperationCanceledException.
        void Report(double ratio, string phase)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new ProgressUpdate(ratio, phase));
        }

        // Progress is reported once per phase, not per item; cancellation is still checked before
        // each item is emitted.
        void ReportValues<T>(double ratio, string phase, IReadOnlyList<T> values, Action<T> emit)
        {
            Report(ratio, phase);
            foreach (var value in values)
            {
                cancellationToken.ThrowIfCancellationRequested();
                emit(value);
            }
        }

        // Phase ratios rise through 0, 0.1, 0.5, 0.65, 0.8 and 0.9 in the order the element groups
        // are written below.
        Report(0, StringTable.CachedString696());

        // UseIfc4x3 picks the schema here and also decides further down whether paving is written
        // as pavements or as paving slabs, so both choices must stay in step.
        var database = new GeometryGym.Ifc.DatabaseIfc(project.UseIfc4x3 ? GeometryGym.Ifc.ModelView.Ifc4X3NotAssigned : GeometryGym.Ifc.ModelView.Ifc4Reference);
        database.Factory.ApplicationDeveloper = IfcExportNames.ApplicationDeveloper;
        database.Factory.ApplicationFullName = IfcExportNames.ApplicationFullName;
        // Owner history entities are turned off, so created objects carry no ownership records.
        database.Factory.Options.GenerateOwnerHistory = false;

        // The site is created first and then wrapped by a project that sets metre length units. A
        // building and a single storey at elevation 0 follow, and every exported element is
        // attached to that storey.
        var site = new GeometryGym.Ifc.IfcSite(database, project.Description);
        new GeometryGym.Ifc.IfcProject(site, project.Title, GeometryGym.Ifc.IfcUnitAssignment.Length.Metre);
        var building = new GeometryGym.Ifc.IfcBuilding(site, IfcExportNames.SiteSurface);
        var storey = new GeometryGym.Ifc.IfcBuildingStorey(building, "Site Surface", 0);

        // Georeferencing is added only for a positive EPSG code; zero or negative leaves the model
        // in local coordinates with no map conversion.
        if (project.EpsgCode > 0)
        {
            var crs = new GeometryGym.Ifc.IfcProjectedCRS(database, $"{IfcExportNames.ProjectedCrsPrefix}{project.EpsgCode}");
            var map = new GeometryGym.Ifc.IfcMapConversion(
                database.Factory.GeometricRepresentationContext(GeometryGym.Ifc.IfcGeometricRepresentationContext.GeometricContextIdentifier.Model),
                crs,
                project.OriginEasting,
                project.OriginNorthing,
                project.OrthogonalHeight)
            {
                Scale = 1,
            };
            // The rotation is stored as the unit direction of the local x-axis in map coordinates.
            // For example, 30 degrees gives abscissa cos 30° ≈ 0.866 and ordinate sin 30° = 0.5,
            // and 90 degrees gives about (0, 1).
            double angle = project.RotationDegrees * Math.PI / 180.0;
            map.XAxisAbscissa = Math.Cos(angle);
            map.XAxisOrdinate = Math.Sin(angle);
        }

        // One type object per category is created up front and shared by every element of that
        // category through IfcRelDefinesByType.
        var geographicType = new GeometryGym.Ifc.IfcGeographicElementType(database, IfcExportNames.SiteSurface, GeometryGym.Ifc.IfcGeographicElementTypeEnum.TERRAIN);
        var wallType = new GeometryGym.Ifc.IfcWallType(database, IfcExportNames.WallType, GeometryGym.Ifc.IfcWallTypeEnum.USERDEFINED);
        var stairType = new GeometryGym.Ifc.IfcStairType(database, IfcExportNames.StairType, GeometryGym.Ifc.IfcStairTypeEnum.STRAIGHT_RUN_STAIR);
        var rampType = new GeometryGym.Ifc.IfcRampType(database, IfcExportNames.RampType, GeometryGym.Ifc.IfcRampTypeEnum.STRAIGHT_RUN_RAMP);

        // Every coordinate is multiplied by this factor to reach metres. A model in millimetres
        // would use 0.001, so a vertex at x = 2500 is written as 2.5.
        double metersPerUnit = project.Scale;
        // Per-material regions replace the single terrain mesh when requested and available.
        // Otherwise the terrain mesh is used when present, and with neither no terrain element is
        // written.
        if (project.SplitByMaterial && project.Tracks.Count > 0)
        {
            // These dictionaries are shared across all track calls, so entries added while writing
            // one track are visible when writing later ones.
            var materialsById = new Dictionary<Guid, GeometryGym.Ifc.IfcMaterial>();
            var classificationRefsByName = new Dictionary<string, GeometryGym.Ifc.IfcClassificationReference>();
            var classificationsByName = new Dictionary<string, GeometryGym.Ifc.IfcClassification>();

            ReportValues(0.1, "Exporting grading regions", project.Tracks, track =>
                GeographicElementFactory.CreateGeographicElement(
                    database,
                    storey,
                    track,
                    metersPerUnit,
                    geographicType,
                    materialsById,
                    classificationRefsByName,
                    classificationsByName));
        }
        else if (project.TerrainSamples != null)
        {
            // A single terrain element carries the whole mesh along with the project's terrain
            // color and its cut and fill volumes.
            Report(0.1, "Exporting terrain mesh");
            GeographicElementFactory2.CreateGeographicElement(database, storey, project.TerrainSamples, metersPerUnit, geographicType, project.TerrainColor, project.CutVolume, project.FillVolume);
        }

        // Walls use the Channels list and stairs the Lanes list; each item is written
        // independently and may be skipped inside ElementWriter when it has no samples.
        ReportValues(0.5, "Exporting wall faces", project.Channels, wall => ElementWriter.AddWallElement(database, storey, wall, metersPerUnit, wallType, project.WallColor));
        ReportValues(0.65, "Exporting stair flights", project.Lanes, stair => ElementWriter.AddStairElement(database, storey, stair, metersPerUnit, stairType, project.StairColor));

        // The pavement entity belongs to the IFC 4.3 schema. Under the older view, paving is
        // written as slabs with the PAVING predefined type instead, using the same name and color.
        if (project.UseIfc4x3)
        {
            var pavementType = new GeometryGym.Ifc.IfcPavementType(database, IfcExportNames.PavementType, GeometryGym.Ifc.IfcPavementTypeEnum.NOTDEFINED);
            ReportValues(0.80, "Exporting paved areas", project.Regions, pad => ElementWriter.AddPavementElement(database, storey, pad, metersPerUnit, pavementType, project.PathColor));
        }
        else
        {
            var slabType = new GeometryGym.Ifc.IfcSlabType(database, IfcExportNames.PavementType, GeometryGym.Ifc.IfcSlabTypeEnum.PAVING);
            ReportValues(0.80, "Exporting paved areas", project.Regions, pad => ElementWriter.AddSlabElement(database, storey, pad, metersPerUnit, slabType, project.PathColor));
        }

        // Ramps come from the Markers list and use the project's ramp color.
        ReportValues(0.90, "Exporting ramp flights", project.Markers, ramp => ElementWriter.AddRampElement(database, storey, ramp, metersPerUnit, rampType, project.RampColor));
        return database;
    }

}

/// <summary>
/// Writes walls, stairs, paving and ramps to an IFC database.
/// </summary>
public static class ElementWriter
{
    public static void AddWallElement(
        GeometryGym.Ifc.DatabaseIfc database,
        GeometryGym.Ifc.IfcBuildingStorey storey,
        Channel wall,
        double metersPerUnit,
        GeometryGym.Ifc.IfcWallType wallType,
        string materialName)
    {
        // Items with no sample data produce no IFC entity at all.
        if (wall.Samples == null)
        {
            return;
        }

        // Geometry is built before the wall. Unlike the other writers, the wall goes on to be
        // created even when AddModel returns null for empty arrays.
        var (_, productDefinition) = AddModel(database, wall.Samples, metersPerUnit, materialName);

        var placement = CreateRootPlacement(database);
        var product = new GeometryGym.Ifc.IfcWall(storey, placement, productDefinition)
        {
            PredefinedType = GeometryGym.Ifc.IfcWallTypeEnum.USERDEFINED,
            Name = string.IsNullOrEmpty(wall.Name) ? IfcExportNames.WallType : wall.Name,
        };

        // The relation links this wall to the shared wall type created once in BuildDatabase.
        new GeometryGym.Ifc.IfcRelDefinesByType(product, wallType);
        IfcPropertyWriter.AddWallPropertySet(database, product, wall, 1.0);
        IfcPropertyWriter.AddWallQuantities(database, product, wall.Length, wall.WallHeight, metersPerUnit);
    }

    public static void AddStairElement(
        GeometryGym.Ifc.DatabaseIfc database,
        GeometryGym.Ifc.IfcBuildingStorey storey,
        Lane stair,
        double metersPerUnit,
        GeometryGym.Ifc.IfcStairType stairType,
        string materialName)
    {
        if (stair.Samples == null)
        {
            return;
        }

        // The stair is an aggregate created without geometry. Its shape goes on a child flight
        // below, so a stair with empty geometry stays in the model with no flight.
        var placement = CreateRootPlacement(database);
        var product = new GeometryGym.Ifc.IfcStair(storey, placement, null)
        {
            PredefinedType = GeometryGym.Ifc.IfcStairTypeEnum.STRAIGHT_RUN_STAIR,
            Name = string.IsNullOrEmpty(stair.Name) ? IfcExportNames.StairType : stair.Name,
        };

        new GeometryGym.Ifc.IfcRelDefinesByType(product, stairType);

        // The geometry is built after the stair exists, so the early return below leaves the stair
        // and its type relation in place.
        var (_, productDefinition) = AddModel(database, stair.Samples, metersPerUnit, materialName);
        if (productDefinition == null)
        {
            return;
        }

        // The flight placement is relative to the stair placement at the same origin, so flight
        // coordinates stay equal to the scaled model coordinates.
        var flightPlacement = new GeometryGym.Ifc.IfcLocalPlacement(placement, new GeometryGym.Ifc.IfcAxis2Placement3D(new GeometryGym.Ifc.IfcCartesianPoint(database, 0, 0, 0)));
        var flight = new GeometryGym.Ifc.IfcStairFlight(product, flightPlacement, productDefinition)
        {
            Name = product.Name + StringTable.CachedString703(),
        };

        IfcPropertyWriter.AddStairFlightPropertySet(database, flight, stair, 1.0);
        IfcPropertyWriter.AddStairFlightQuantity(database, flight, stair.RiserHeight, 1.0);
    }

    public static void AddSlabElement(
        GeometryGym.Ifc.DatabaseIfc database,
        GeometryGym.Ifc.IfcBuildingStorey storey,
        Region pad,
        double metersPerUnit,
        GeometryGym.Ifc.IfcSlabType slabType,
        string materialName)
    {
        if (pad.Samples == null)
        {
            return;
        }

        // Unlike stairs and ramps, an empty mesh returns before the slab is created, so no empty
        // slab is written.
        var (_, productDefinition) = AddModel(database, pad.Samples, metersPerUnit, materialName);
        if (productDefinition == null)
        {
            return;
        }

        var placement = CreateRootPlacement(database);
        var product = new GeometryGym.Ifc.IfcSlab(storey, placement, productDefinition)
        {
            PredefinedType = GeometryGym.Ifc.IfcSlabTypeEnum.PAVING,
            Name = string.IsNullOrEmpty(pad.Title) ? IfcExportNames.PavementType : pad.Title,
        };

        new GeometryGym.Ifc.IfcRelDefinesByType(product, slabType);
        IfcPropertyWriter.AddObjectPropertySet(database, product, pad, 1.0);
        IfcPropertyWriter.AddObjectQuantities(database, product, pad.Area, pad.Width, metersPerUnit);
    }

    public static void AddPavementElement(
        GeometryGym.Ifc.DatabaseIfc database,
        GeometryGym.Ifc.IfcBuildingStorey storey,
        Region pad,
        double metersPerUnit,
        GeometryGym.Ifc.IfcPavementType pavementType,
        string materialName)
    {
        if (pad.Samples == null)
        {
            return;
        }

        var (_, productDefinition) = AddModel(database, pad.Samples, metersPerUnit, materialName);
        if (productDefinition == null)
        {
            return;
        }

        var placement = CreateRootPlacement(database);
        // The pavement sets no predefined type; its classification comes only from the shared
        // pavement type.
        var product = new GeometryGym.Ifc.IfcPavement(storey, placement, productDefinition)
        {
            Name = string.IsNullOrEmpty(pad.Title) ? IfcExportNames.PavementType : pad.Title,
        };

        new GeometryGym.Ifc.IfcRelDefinesByType(product, pavementType);
        IfcPropertyWriter.AddObjectPropertySet(database, product, pad, 1.0);
        IfcPropertyWriter.AddObjectQuantities(database, product, pad.Area, pad.Width, metersPerUnit);
    }

    public static void AddRampElement(
        GeometryGym.Ifc.DatabaseIfc database,
        GeometryGym.Ifc.IfcBuildingStorey storey,
        Marker ramp,
        double metersPerUnit,
        GeometryGym.Ifc.IfcRampType rampType,
        string materialName)
    {
        if (ramp.Samples == null)
        {
            return;
        }

        var placement = CreateRootPlacement(database);
        // Ramps follow the stair pattern: an aggregate without geometry, then a single flight that
        // carries the mesh.
        var product = new GeometryGym.Ifc.IfcRamp(storey, placement, null)
        {
            PredefinedType = GeometryGym.Ifc.IfcRampTypeEnum.STRAIGHT_RUN_RAMP,
            Name = string.IsNullOrEmpty(ramp.Text) ? IfcExportNames.RampType : ramp.Text,
        };

        new GeometryGym.Ifc.IfcRelDefinesByType(product, rampType);

        var (_, productDefinition) = AddModel(database, ramp.Samples, metersPerUnit, materialName);
        if (productDefinition == null)
        {
            return;
        }

        var flightPlacement = new GeometryGym.Ifc.IfcLocalPlacement(placement, new GeometryGym.Ifc.IfcAxis2Placement3D(new GeometryGym.Ifc.IfcCartesianPoint(database, 0, 0, 0)));
        var flight = new GeometryGym.Ifc.IfcRampFlight(product, flightPlacement, productDefinition)
        {
            Name = product.Name + StringTable.CachedString703(),
        };

        IfcPropertyWriter.AddRampFlightPropertySet(database, flight, ramp, 1.0);
        IfcPropertyWriter.AddRampFlightQuantity(database, flight, ramp.Width, 1.0);
    }

    private static GeometryGym.Ifc.IfcLocalPlacement CreateRootPlacement(GeometryGym.Ifc.DatabaseIfc database)
    {
        // Every element gets its own placement at the world origin with default axes, because the
        // mesh points are already in absolute scaled coordinates.
        return new GeometryGym.Ifc.IfcLocalPlacement(new GeometryGym.Ifc.IfcAxis2Placement3D(new GeometryGym.Ifc.IfcCartesianPoint(database, 0, 0, 0)));
    }

    private static (GeometryGym.Ifc.IfcShapeRepresentation Representation, GeometryGym.Ifc.IfcProductDefinitionShape Definition)
        AddModel(GeometryGym.Ifc.DatabaseIfc database, SampleData model, double metersPerUnit, string materialName)
    {
        // Either array being empty returns two nulls. Callers test only the definition, and
        // AddWallElement does not test it.
        if (model.Values.Length == 0 || model.Indices.Length == 0)
        {
            return (null!, null!);
        }

        // Values is a flat x, y, z array, so its length is expected to be a multiple of three. For
        // example, six values give two points.
        var pointsList = new List<Tuple<double, double, double>>(model.Values.Length / 3);
        for (int i = 0; i < model.Values.Length; i += 3)
        {
            pointsList.Add(Tuple.Create(
                model.Values[i] * metersPerUnit,
                model.Values[i + 1] * metersPerUnit,
                model.Values[i + 2] * metersPerUnit));
        }

        var points = new GeometryGym.Ifc.IfcCartesianPointList3D(database, pointsList);

        // Indices holds zero-based vertex triples, one per triangle. IFC triangulated face sets
        // index points from 1, so each index is shifted: {0, 1, 2} becomes (1, 2, 3).
        var indexList = new List<Tuple<int, int, int>>(model.Indices.Length / 3);
        for (int i = 0; i < model.Indices.Length; i += 3)
        {
            indexList.Add(Tuple.Create(
                model.Indices[i] + 1,
                model.Indices[i + 1] + 1,
                model.Indices[i + 2] + 1));
        }

        // The color style is attached to the face set itself, not to the product, so each
        // element's geometry carries its own style.
        var triangulatedFaceSet = new GeometryGym.Ifc.IfcTriangulatedFaceSet(points, indexList);
        ApplyColorStyle(database, triangulatedFaceSet, materialName);

        var representation = new GeometryGym.Ifc.IfcShapeRepresentation(triangulatedFaceSet, GeometryGym.Ifc.ShapeRepresentationType.Tessellation);
        var definition = new GeometryGym.Ifc.IfcProductDefinitionShape(representation);
        return (representation, definition);
    }

    internal static void ApplyColorStyle(GeometryGym.Ifc.DatabaseIfc database, GeometryGym.Ifc.IfcRepresentationItem item, string materialName)
    {
        // The parameter is read as a color string, not looked up as a material; a new shading and
        // style are created on every call.
        var (red, green, blue) = ParseRgb(materialName);
        var shading = new GeometryGym.Ifc.IfcSurfaceStyleShading(new GeometryGym.Ifc.IfcColourRgb(database, red, green, blue));
        var style = new GeometryGym.Ifc.IfcSurfaceStyle(shading);
        new GeometryGym.Ifc.IfcStyledItem(item, style);
    }

    internal static (double Red, double Green, double Blue) ParseRgb(string materialNameOrColor)
    {
        try
        {
            // Null or empty input is replaced with a default string from the resource table before
            // parsing.
            var color = ColorTranslator.FromHtml(
                string.IsNullOrEmpty(materialNameOrColor) ? StringTable.CachedString444() : materialNameOrColor);
            // Channels are scaled from 0–255 to 0–1 as IfcColourRgb expects. For example, #FF8000
            // gives (1.0, 0.502, 0.0).
            return (color.R / 255.0, color.G / 255.0, color.B / 255.0);
        }
        catch
        {
            // Any parse failure gives mid gray instead of an exception, so a bad color string
            // never stops the export.
            return (0.5, 0.5, 0.5);
        }
    }

    internal static double ComputeTriangleArea(
        double x1, double y1, double z1,
        double x2, double y2, double z2,
        double x3, double y3, double z3)
    {
        double ax = x2 - x1, ay = y2 - y1, az = z2 - z1;
        double bx = x3 - x1, by = y3 - y1, bz = z3 - z1;

        // Cross product of the two edge vectors from the first vertex; its length equals the area
        // of the parallelogram the edges span.
        double cx = ay * bz - az * by;
        double cy = az * bx - ax * bz;
        double cz = ax * by - ay * bx;

        // Half that length is the triangle area. For (0,0,0), (2,0,0), (0,3,0) the cross product
        // is (0,0,6), so the area is 3. Collinear points give 0.
        return 0.5 * Math.Sqrt(cx * cx + cy * cy + cz * cz);
    }
}
