using App.Contours;
using App.Resources;
using netDxf;
using netDxf.Entities;
using netDxf.Tables;
using LandArchGrade.Settings;

namespace DxfExport;

/// <summary>
/// Material-area export to DXF — closed polylines plus native DXF
/// <see cref="Hatch"/> entities per material region. Each material gets its
/// own layer, and every emitted entity carries an XData record with the
/// region's material id, name and classification.
/// </summary>
internal static class HatchExporter
{
    private const string LaGUID = "LAG";
    private const string IfcMaterialKeyChar = "MaterialId";
    private const string IfcMaterialName = "MaterialName";
    private const string IfcClassification = "IfcClassification";

    /// <summary>
    /// Emits a closed polyline for each outer material ring, plus (when the
    /// option is on) one hatch per material region whose boundary paths are
    /// all of the region's rings. Polylines and hatches go on the material's
    /// layer, created on demand.
    ///
    /// <para>
    /// Returns the number of entities added: outer-ring polylines plus
    /// hatches.
    /// </para>
    /// </summary>
    public static int AddMaterialEntities(
        DxfDocument doc,
        RegionClipper.ClipResult materials,
        MaterialTable materialTable,
        PluginSettings.ExportSettings settings,
        double documentLengthScale)
    {
        // Returning here adds nothing to the document, not even the application registry.
        if (doc == null || materials == null || materials.Regions.Count == 0) return 0;
        // A missing table is replaced by an empty one, so every region id still resolves through
        // GetOrUntagged.
        materialTable ??= new MaterialTable();

        // The registry is created once per call, before any region is checked, so the document
        // gets it even if every region is later skipped.
        var appRegistry = EnsureApplicationRegistry(doc);
        var exportHatches = settings.IncludeMaterialHatches;
        var addedPolylines = 0;

        foreach (var shape in materials.Regions)
        {
            var polylines = shape.Paths;
            if (polylines == null || polylines.Count == 0) continue;

            var descriptor = materialTable.GetOrUntagged(shape.RegionId);
            // Every material layer takes the pad lineweight. When two materials resolve to the
            // same layer name, the first one's color is kept.
            var layer = LayerBuilder.GetOrCreateLayer(doc, descriptor.Name, descriptor.DisplayColor, descriptor.LayerName, settings.LwPad);

            // Classification rides as a pre-formatted system/code token on the
            // entity XData. Empty when no classification code is tagged.
            var ifcClassificationTxt = string.IsNullOrEmpty(descriptor.IfcClassificationCode)
                ? string.Empty
                : descriptor.IfcClassificationSystem + StringTable.GetString24() + descriptor.IfcClassificationCode;

            // Hatch boundary paths accumulated only when the option is on.
            List<HatchBoundaryPath> hatchPaths = exportHatches ? new List<HatchBoundaryPath>(polylines.Count) : null;

            foreach (var ring in polylines)
            {
                // A ring with fewer than three points cannot enclose area, so it yields neither a
                // polyline nor a hatch edge.
                if (ring == null || ring.Count < 3) continue;

                // Only x and y are copied, so any elevation on the ring points is dropped.
                var verts = new List<Vector2>(ring.Count);
                for (var i = 0; i < ring.Count; i++)
                {
                    var pt = ring[i];
                    verts.Add(new Vector2(pt.x, pt.y));
                }

                // A non-negative signed area marks the ring as outer, so a zero-area ring is also
                // emitted as a standalone polyline.
                var isOuter = Clipper2Lib.Clipper.Area(ring) >= 0;
                Polyline2D polylineEntity = new(verts) { IsClosed = true };

                // Only outer rings become standalone polyline entities; inner
                // rings still ride as hatch boundary paths so holes render.
                if (isOuter)
                {
                    polylineEntity.Layer = layer;
                    AttachMaterialXData(polylineEntity, appRegistry, shape.RegionId, descriptor.Name, ifcClassificationTxt);
                    doc.Entities.Add(polylineEntity);
                    addedPolylines++;
                }
                // The same polyline object serves as the hatch edge. Inner-ring polylines are
                // never added to the document and exist only as hatch boundary edges.
                hatchPaths?.Add(new HatchBoundaryPath(new EntityObject[] { polylineEntity }));
            }

            // The null check on hatchPaths relies on exportHatches being tested first. With
            // material scale 2, multiplier 0.5 and length scale 1000, the pattern scale is 1000.
            if (exportHatches && hatchPaths.Count > 0)
            {
                // Hatch scale combines the material's scale, the export
                // multiplier and the document length scale.
                Hatch hatchEntity = new(new HatchPattern(ResolveHatchPatternName(descriptor.HatchPatternName))
                {
                    Scale = descriptor.HatchScale * settings.MaterialHatchScaleMultiplier * documentLengthScale
                }, hatchPaths, false) { Layer = layer };
                var hatch = hatchEntity;
                AttachMaterialXData(hatch, appRegistry, shape.RegionId, descriptor.Name, ifcClassificationTxt);
                doc.Entities.Add(hatch);

                // The shared counter also counts hatches, so one region with hatching on adds one
                // per outer ring plus one.
                addedPolylines++;
            }
        }

        return addedPolylines;
    }

    /// <summary>
    /// Returns the document's <see cref="ApplicationRegistry"/> used for the
    /// material XData, creating it on demand.
    /// </summary>
    private static ApplicationRegistry EnsureApplicationRegistry(DxfDocument doc)
    {
        // The same registry name is used for the lookup and the creation, so repeated calls reuse
        // one registry.
        if (doc.ApplicationRegistries.Contains(StringTable.CachedString551()))
            return doc.ApplicationRegistries[StringTable.CachedString551()];
        var registry = new ApplicationRegistry(StringTable.CachedString551());
        doc.ApplicationRegistries.Add(registry);
        return registry;
    }

    /// <summary>
    /// Attaches the material XData record to an entity: six string records,
    /// pairing a tag with the area GUID, the material name and the
    /// classification token (empty when none is tagged).
    /// </summary>
    private static void AttachMaterialXData(EntityObject entity, ApplicationRegistry registry, Guid areaGuid, string materialNameText, string ifcClassificationTxt)
    {
        // Records alternate tag and value, so their order fixes which value belongs to which tag.
        // A null name becomes an empty string so all six records are always written.
        var xdata = new XData(registry);
        xdata.XDataRecord.Add(new XDataRecord(XDataCode.String, StringTable.GetString333()));
        // The default Guid format is 36 characters: hex digits in five hyphen-separated groups.
        xdata.XDataRecord.Add(new XDataRecord(XDataCode.String, areaGuid.ToString()));
        xdata.XDataRecord.Add(new XDataRecord(XDataCode.String, StringTable.CachedString552()));
        xdata.XDataRecord.Add(new XDataRecord(XDataCode.String, materialNameText ?? string.Empty));
        xdata.XDataRecord.Add(new XDataRecord(XDataCode.String, StringTable.CachedString553()));
        xdata.XDataRecord.Add(new XDataRecord(XDataCode.String, ifcClassificationTxt ?? string.Empty));
        entity.XData.Add(xdata);
    }

    /// <summary>
    /// Maps the source hatch-pattern name to the netDxf pattern name.
    /// Unrecognised or empty names fall back to the default pattern.
    /// </summary>
    private static string ResolveHatchPatternName(string sourcePatternName)
    {
        if (string.IsNullOrEmpty(sourcePatternName)) return StringTable.CachedString554();
        // Matching uses the trimmed, upper-cased name, so surrounding whitespace and case in the
        // source name do not change the key. Several source names map to the same result.
        var key = sourcePatternName.Trim().ToUpperInvariant();
        if (key == StringTable.CachedString554()) return StringTable.CachedString554();
        if (key == StringTable.CachedString558()) return StringTable.CachedString561();
        if (key == StringTable.CachedString560()) return StringTable.CachedString561();
        if (key == StringTable.CachedString559()) return StringTable.CachedString562();
        if (key == StringTable.CachedString555()) return StringTable.CachedString555();
        if (key == StringTable.CachedString556()) return StringTable.CachedString556();
        if (key == StringTable.CachedString557()) return StringTable.CachedString563();
        if (key == StringTable.CachedString503()) return StringTable.CachedString564();
        // Any name not listed gets the same result as an empty name.
        return StringTable.CachedString554();
    }

    /// <summary>
    /// Convenience entry: extract material regions from a Rhino mesh and add
    /// them to a DXF document.
    /// </summary>
    public static int ExportMeshMaterials(
        DxfDocument doc,
        Rhino.RhinoDoc rhinoDoc,
        Rhino.Geometry.Mesh csgMesh,
        PluginSettings.ExportSettings settings,
        double documentLengthScale,
        Rhino.Geometry.Curve[] ringCurves = null)
    {
        if (doc == null || rhinoDoc == null || csgMesh == null) return 0;
        // When the document has no material regions, boundary extraction is skipped and nothing is
        // added.
        if (!DocumentBoundaryHelper.HasMaterialRegions(rhinoDoc)) return 0;

        var extracted = DocumentBoundaryHelper.CreateBoundaryData(rhinoDoc, csgMesh, ringCurves);
        var materials = RegionClipper.ComputeRegionsReversed(extracted.Regions, extracted.BoundaryPoints, MaterialTable.UntaggedId);
        // The table from the same extraction is passed on, so region ids resolve against the
        // materials they were extracted with.
        return AddMaterialEntities(doc, materials, extracted.MaterialTable, settings, documentLengthScale);
    }
}
