/*
 * Copies the current terrain, contours and grading features into the Rhino document as meshes,
 * curves and text dots, each tagged with one shared user-string marker so the whole set can later
 * be counted or deleted. Export takes a single snapshot of the source geometry from the conduits,
 * sizes a progress tracker from that snapshot with CalculateTotalItems, and passes both to
 * ExportInternal, which works through the feature categories in a fixed order. Each add goes
 * through CreateTaggedAttributes, and the Add helpers return how many objects they added so the
 * results can be summed into the SelectionOptions counters. A single ExportProgress instance is
 * passed to every helper; its Step advances the count, reports at most every 100 ms, and throws on
 * cancellation, which Export catches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using App.Contours;
using App.Resources;
using LandArchGrade.Settings;
using LandArchGrade.Terrain;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Runtime;

namespace DxfExport;

public static class TerrainExporter
{
	/// <summary>
	/// Cap on how many messages LogAndCollect keeps in result.Names; the command line still gets
	/// every message and result.Columns still counts every one.
	/// </summary>
	private const int MaxLoggedMessages = 50;

	public const string BakedTag = "LAG:Baked";

	public const string TrueFlag = "1";

	/// <summary>
	/// Runs the whole export on the calling thread and returns the counters: Rows is the number of
	/// objects added, Columns the number of logged problems, Names up to the first 50 messages, and
	/// IsEnabled is set only when the run was cancelled. Exceptions other than
	/// OperationCanceledException propagate to the caller.
	/// </summary>
	public static SelectionOptions Export(RhinoDoc doc, PluginSettings.RhinoExportSettings settings, CancellationToken cancellationToken, IProgress<ProgressUpdate> progress)
	{
		SelectionOptions result = new SelectionOptions();
		TerrainFeatureManager features = TerrainFeatureManager.Instance;
		// Every layer lookup below indexes this map directly, so a key missing from the map throws
		// KeyNotFoundException and ends the export.
		Dictionary<string, int> layerMap = LayerBuilder2.CreateLayerColorMap(doc, settings);
		int spotHeightDecimals = PluginSettings.Instance.Export.SpotHeightDecimals;
		// Each geometry source is fetched only when a setting needs it and stays null otherwise;
		// the null values are what later steps test, both in CalculateTotalItems and in
		// ExportInternal.
		global::Rhino.Geometry.Mesh terrainMesh = (settings.IncludeTerrainMesh ? GradingConduit.Instance.CloneBaseMesh() : null);
		// Major curves are also fetched when only contour labels are requested, because labels are
		// placed along the major curves; ExportInternal still checks IncludeMajorContours before
		// adding the curves themselves.
		global::Rhino.Geometry.Curve[][] majorCurves = ((settings.IncludeMajorContours || settings.IncludeContourLabels) ? ContourConduit.Instance.GetMajorCurves() : null);
		global::Rhino.Geometry.Curve[][] minorCurves = (settings.IncludeMinorContours ? ContourConduit.Instance.GetMinorCurves() : null);
		GradingNode[] gradePoints = (settings.IncludeGradingLabels ? GradingConduit.Instance.GetGradePoints() : null);
		// The total is computed from the same snapshot that is exported, so the progress fraction
		// refers to exactly these arrays and collections.
		ExportProgress exportProgress = new ExportProgress(cancellationToken, progress, CalculateTotalItems(settings, features, terrainMesh, majorCurves, minorCurves, gradePoints));
		try
		{
			ExportInternal(doc, settings, features, layerMap, spotHeightDecimals, terrainMesh, majorCurves, minorCurves, gradePoints, exportProgress, result);
		}
		catch (OperationCanceledException)
		{
			// Objects added before cancellation stay in the document; IsEnabled marks the partial
			// run, and DeleteTaggedObjects can remove them because they carry the tag.
			result.IsEnabled = true;
		}
		return result;
	}

	/// <summary>
	/// Adds each enabled category in turn and accumulates the added-object count in result.Rows.
	/// Any Step call can throw OperationCanceledException, so the categories after the point of
	/// cancellation are simply not reached.
	/// </summary>
	private static void ExportInternal(RhinoDoc doc, PluginSettings.RhinoExportSettings settings, TerrainFeatureManager features, Dictionary<string, int> layerMap, int spotHeightDecimals, global::Rhino.Geometry.Mesh terrainMesh, global::Rhino.Geometry.Curve[][] majorCurves, global::Rhino.Geometry.Curve[][] minorCurves, GradingNode[] gradePoints, ExportProgress progress, SelectionOptions result)
	{
		if (settings.IncludeTerrainMesh && terrainMesh != null)
		{
			// With ExcludeUnderObjects the mesh is cut around the feature footprints; if the cut
			// yields null, no terrain mesh is added and nothing is logged.
			global::Rhino.Geometry.Mesh geometry = (settings.ExcludeUnderObjects ? FootprintMeshCutter.CutMesh(terrainMesh, features) : terrainMesh);
			if (geometry != null)
			{
				// When other features exist, the terrain is split into one mesh per material on
				// material layers; otherwise it is added as a single mesh on the terrain layer and
				// reported even when empty.
				if (features.OtherFeatures != null && features.OtherFeatures.Count > 0)
				{
					result.Rows += AddMaterialSplitMeshes(doc, geometry, progress);
				}
				else
				{
					ObjectAttributes terrainAttributes = CreateTaggedAttributes(layerMap[StringTable.CachedString603()]);
					terrainAttributes.SetUserString(StringTable.CachedString604(), StringTable.CachedString605());
					result.Rows += AddMeshSafe(doc, geometry, terrainAttributes, StringTable.CachedString606(), StringTable.CachedString607(), true, result, progress);
				}
			}
		}
		if (settings.IncludeMajorContours && majorCurves != null)
		{
			result.Rows += AddCurveCollection(doc, majorCurves, layerMap[StringTable.CachedString536()], StringTable.CachedString608(), progress);
		}
		// minorCurves is non-null only when IncludeMinorContours was set in Export, so this null
		// check stands in for the setting.
		if (minorCurves != null)
		{
			result.Rows += AddCurveCollection(doc, minorCurves, layerMap[StringTable.CachedString537()], StringTable.CachedString609(), progress);
		}
		if (settings.IncludeContourLabels && majorCurves != null)
		{
			// Label spacing comes from the contour settings and is scaled by MetersToDocScale so
			// the distances along the curves are in document units.
			double labelSpacing = (double)PluginSettings.Instance.Contour.LabelSpacing * PluginSettings.MetersToDocScale();
			result.Rows += AddContourLabels(doc, majorCurves, labelSpacing, layerMap[StringTable.CachedString538()], progress);
		}
		if (settings.IncludeSpotHeights)
		{
			foreach (OverlayGeometry spot in features.SpotHeights)
			{
				// Spot heights without an origin are skipped without a progress step or a log
				// entry.
				if (!spot.Origin.HasValue)
				{
					continue;
				}
				progress.Step();
				global::Rhino.Geometry.Point3d location = spot.Origin.Value;
				double z = location.Z;
				// The numeric format is the CachedString498 text with the decimal count appended,
				// so a SpotHeightDecimals setting of 2 appends "2" to that text.
				TextDot textDot = new global::Rhino.Geometry.TextDot(z.ToString(StringTable.CachedString498() + spotHeightDecimals), location);
				ObjectAttributes spotAttributes = CreateTaggedAttributes(layerMap[StringTable.CachedString518()]);
				spotAttributes.SetUserString(StringTable.CachedString604(), spot.Label ?? StringTable.GetString128());
				if (spot.UserData != null)
				{
					SetFeatureLineMetadata(spotAttributes, spot);
				}
				// The raw Z value is also stored under the CachedString610 key with the
				// CachedString437 format, separate from the rounded text shown on the dot.
				spotAttributes.SetUserString(StringTable.CachedString610(), location.Z.ToString(StringTable.CachedString437()));
				if (doc.Objects.AddTextDot(textDot, spotAttributes) != Guid.Empty)
				{
					result.Rows++;
				}
			}
		}
		if (settings.IncludeWalls)
		{
			int wallDotLayer = layerMap[StringTable.CachedString539()];
			int wallMeshLayer = layerMap[StringTable.CachedString611()];
			foreach (OverlayGeometry wall in features.Walls)
			{
				WallData wallData = wall.UserData as WallData;
				string name = GetLineworkTypeName(wall);
				// An empty or missing wall mesh is logged only for walls whose WallData is
				// interior; other walls with no mesh are skipped silently.
				bool reportEmptyWall = wallData != null && wallData.IsInterior;
				ObjectAttributes wallAttributes = CreateTaggedAttributes(wallMeshLayer);
				SetWallMetadata(wallAttributes, wall);
				wallAttributes.SetUserString(StringTable.CachedString612(), StringTable.CachedString613());
				result.Rows += AddMeshSafe(doc, wall.SurfaceMesh, wallAttributes, StringTable.CachedString614(), name, reportEmptyWall, result, progress);
				if (wall.Outline == null)
				{
					continue;
				}
				WallData wallSettings = wallData ?? new WallData();
				// Stored wall points are preferred; otherwise base points are derived from the
				// outline, using a default WallData when the wall has none.
				List<global::Rhino.Geometry.Point3d> basePoints = wall.Points ?? WallBuilder.WallBasePoints(wall.Outline, wallSettings);
				for (int i = 0; i < basePoints.Count; i++)
				{
					global::Rhino.Geometry.Point3d point = basePoints[i];
					result.Rows += AddTextDotSafe(doc, point, StringTable.CachedString454() + point.Z.ToString(StringTable.CachedString615()), wallDotLayer, progress);
					// Control points are paired with base points by index, so a base point with no
					// control point at the same index gets only its own dot.
					if (wall.ControlPoints != null && i < wall.ControlPoints.Count)
					{
						global::Rhino.Geometry.Point3d controlPoint = wall.ControlPoints[i];
						result.Rows += AddTextDotSafe(doc, controlPoint, StringTable.CachedString455() + controlPoint.Z.ToString(StringTable.CachedString615()), wallDotLayer, progress);
					}
				}
			}
		}
		if (settings.IncludeStairs)
		{
			int stairDotLayer = layerMap[StringTable.CachedString540()];
			int stairMeshLayer = layerMap[StringTable.CachedString616()];
			foreach (OverlayGeometry stair in features.Stairs)
			{
				// Only stairs whose StairData is enabled have a missing mesh logged; the endpoint
				// dots are added regardless of whether the mesh was added.
				bool reportEmptyStair = stair.UserData is StairData stairData && stairData.IsEnabled;
				ObjectAttributes stairAttributes = CreateTaggedAttributes(stairMeshLayer);
				SetStairMetadata(stairAttributes, stair);
				stairAttributes.SetUserString(StringTable.CachedString612(), StringTable.CachedString617());
				result.Rows += AddMeshSafe(doc, stair.FilledMesh, stairAttributes, StringTable.CachedString618(), GetLineworkTypeName(stair), reportEmptyStair, result, progress);
				AddEndpointElevationTextDots(doc, stair, stairDotLayer, StringTable.CachedString583(), StringTable.CachedString582(), ref result.Rows, progress);
			}
		}
		if (settings.IncludePaths)
		{
			int pathDotLayer = layerMap[StringTable.CachedString541()];
			int pathMeshLayer = layerMap[StringTable.CachedString619()];
			foreach (OverlayGeometry path in features.Paths)
			{
				global::Rhino.Geometry.Mesh activeMesh = path.GetActiveMesh();
				// Whether an empty mesh is reported depends on the shading mode: shaded paths
				// report when they have a mesh and samples, unshaded ones when their PathData is
				// visible.
				bool reportEmptyPath = ((!path.IsShaded) ? (path.UserData is PathData pathData && pathData.Visible) : (path.HasMesh && path.ParameterSamples != null));
				ObjectAttributes pathAttributes = CreateTaggedAttributes(pathMeshLayer);
				SetPathMetadata(pathAttributes, path);
				pathAttributes.SetUserString(StringTable.CachedString612(), StringTable.CachedString620());
				result.Rows += AddMeshSafe(doc, activeMesh, pathAttributes, StringTable.CachedString621(), GetLineworkTypeName(path), reportEmptyPath, result, progress);
				// Paths with fewer than two outline points get no elevation dots; otherwise only
				// the first and last points get one, unlike stairs and ramps, which label every
				// vertex.
				if (path.Outline == null || path.Outline.PointCount < 2)
				{
					continue;
				}
				int lastIndex = path.Outline.PointCount - 1;
				global::Rhino.Geometry.Point3d startPoint = path.Outline.Point(0);
				global::Rhino.Geometry.Point3d endPoint = path.Outline.Point(lastIndex);
				result.Rows += AddTextDotSafe(doc, startPoint, startPoint.Z.ToString(StringTable.CachedString615()), pathDotLayer, progress);
				result.Rows += AddTextDotSafe(doc, endPoint, endPoint.Z.ToString(StringTable.CachedString615()), pathDotLayer, progress);
			}
		}
		if (settings.IncludePads)
		{
			int padLayer = layerMap[StringTable.CachedString542()];
			foreach (OverlayGeometry pad in features.Pads)
			{
				AddPointElevationTextDots(doc, pad, padLayer, ref result.Rows, progress);
			}
		}
		if (settings.IncludeBreaklines)
		{
			int breakLineLayer = layerMap[StringTable.CachedString543()];
			foreach (OverlayGeometry breakLine in features.BreakLines)
			{
				AddPointElevationTextDots(doc, breakLine, breakLineLayer, ref result.Rows, progress);
			}
		}
		if (settings.IncludeHoles)
		{
			int holeLayer = layerMap[StringTable.CachedString544()];
			foreach (OverlayGeometry hole in features.Holes)
			{
				AddPointElevationTextDots(doc, hole, holeLayer, ref result.Rows, progress);
			}
		}
		// Each ramp adds up to three meshes (wire, secondary, proxy) and then a dot per outline
		// vertex. The secondary and proxy meshes share the Reversed flag for empty reporting and
		// take the ramp name plus a suffix.
		if (settings.IncludeRamps)
		{
			foreach (OverlayGeometry ramp in features.Ramps)
			{
				int rampDotLayer = layerMap[StringTable.CachedString546()];
				int rampMeshLayer = layerMap[StringTable.CachedString622()];
				RampData rampData = ramp.UserData as RampData;
				string rampName = GetLineworkTypeName(ramp);
				bool reportEmptyRamp = rampData != null && rampData.Enabled;
				ObjectAttributes rampAttributes = CreateTaggedAttributes(rampMeshLayer);
				SetRampMetadata(rampAttributes, ramp);
				rampAttributes.SetUserString(StringTable.CachedString612(), StringTable.CachedString623());
				result.Rows += AddMeshSafe(doc, ramp.WireMesh, rampAttributes, StringTable.CachedString624(), rampName, reportEmptyRamp, result, progress);
				bool reportEmptySides = rampData != null && rampData.Reversed;
				ObjectAttributes secondaryAttributes = CreateTaggedAttributes(rampMeshLayer);
				SetRampMetadata(secondaryAttributes, ramp);
				secondaryAttributes.SetUserString(StringTable.CachedString612(), StringTable.CachedString625());
				result.Rows += AddMeshSafe(doc, ramp.MeshB, secondaryAttributes, StringTable.CachedString626(), rampName + StringTable.CachedString627(), reportEmptySides, result, progress);
				ObjectAttributes proxyAttributes = CreateTaggedAttributes(rampMeshLayer);
				SetRampMetadata(proxyAttributes, ramp);
				proxyAttributes.SetUserString(StringTable.CachedString612(), StringTable.CachedString628());
				result.Rows += AddMeshSafe(doc, ramp.ProxyMesh, proxyAttributes, StringTable.CachedString626(), rampName + StringTable.CachedString629(), reportEmptySides, result, progress);
				AddEndpointElevationTextDots(doc, ramp, rampDotLayer, StringTable.CachedString572(), StringTable.CachedString573(), ref result.Rows, progress);
			}
		}
		// Grading labels are last, so returning here only skips them.
		if (!settings.IncludeGradingLabels || gradePoints == null)
		{
			return;
		}
		bool ratioGrading = PluginSettings.Instance.General.RatioGrading;
		for (int j = 0; j < gradePoints.Length; j++)
		{
			GradingNode node = gradePoints[j];
			progress.Step();
			// Slopes under 0.001 get the fixed CachedString441 label. Otherwise ratio mode shows
			// 100 divided by the slope after the GetString53 prefix (a slope of 4 gives 25), and
			// the default mode shows the slope itself followed by the GetString52 suffix.
			string labelText = ((!(node.Slope < 0.001)) ? ((!ratioGrading) ? (node.Slope.ToString(StringTable.GetString51()) + StringTable.GetString52()) : (StringTable.GetString53() + (100.0 / node.Slope).ToString(StringTable.GetString54()))) : StringTable.CachedString441());
			TextDot gradeDot = new global::Rhino.Geometry.TextDot(labelText, node.Location);
			ObjectAttributes gradeAttributes = CreateTaggedAttributes(layerMap[StringTable.CachedString630()]);
			gradeAttributes.SetUserString(StringTable.CachedString604(), StringTable.CachedString631());
			// The unformatted slope is kept as a user string so the value survives even though the
			// dot text is rounded or converted.
			gradeAttributes.SetUserString(StringTable.CachedString632(), node.Slope.ToString(StringTable.CachedString437()));
			if (doc.Objects.AddTextDot(gradeDot, gradeAttributes) != Guid.Empty)
			{
				result.Rows++;
			}
		}
	}

	/// <summary>
	/// Estimates how many Step calls the export will make, using the same settings and snapshot as
	/// ExportInternal. For example, with labels on, a major level of 3 curves counts 6; a wall with
	/// 4 stored points counts 1 + 2 × 4 = 9; each path counts 3 (mesh plus two endpoints); each
	/// ramp counts 3 meshes plus its outline points.
	/// </summary>
	private static int CalculateTotalItems(PluginSettings.RhinoExportSettings settings, TerrainFeatureManager features, global::Rhino.Geometry.Mesh terrainMesh, global::Rhino.Geometry.Curve[][] majorCurves, global::Rhino.Geometry.Curve[][] minorCurves, GradingNode[] gradePoints)
	{
		int total = 0;
		if (settings.IncludeTerrainMesh && terrainMesh != null)
		{
			// The terrain counts one item plus one per other feature, which is the count used for
			// the material-split branch.
			total += 1 + (features.OtherFeatures?.Count ?? 0);
		}
		if (majorCurves != null)
		{
			foreach (global::Rhino.Geometry.Curve[] level in majorCurves)
			{
				total += (level?.Length ?? 0) * (settings.IncludeContourLabels ? 2 : 1);
			}
		}
		if (minorCurves != null)
		{
			foreach (global::Rhino.Geometry.Curve[] level in minorCurves)
			{
				total += level?.Length ?? 0;
			}
		}
		if (settings.IncludeSpotHeights)
		{
			total += features.SpotHeights.Count;
		}
		if (settings.IncludeWalls)
		{
			foreach (OverlayGeometry wall in features.Walls)
			{
				// Stored wall points take precedence over the outline point count, matching the
				// choice made in ExportInternal; the factor 2 allows one base dot and one control
				// dot per point.
				total += 1 + 2 * (wall.Points?.Count ?? wall.Outline?.PointCount ?? 0);
			}
		}
		if (settings.IncludeStairs)
		{
			foreach (OverlayGeometry stair in features.Stairs)
			{
				total += 1 + (stair.Outline?.PointCount ?? 0);
			}
		}
		if (settings.IncludePaths)
		{
			total += features.Paths.Count * 3;
		}
		if (settings.IncludePads)
		{
			foreach (OverlayGeometry pad in features.Pads)
			{
				total += pad.Outline?.PointCount ?? 0;
			}
		}
		if (settings.IncludeBreaklines)
		{
			foreach (OverlayGeometry breakLine in features.BreakLines)
			{
				total += breakLine.Outline?.PointCount ?? 0;
			}
		}
		if (settings.IncludeHoles)
		{
			foreach (OverlayGeometry hole in features.Holes)
			{
				total += hole.Outline?.PointCount ?? 0;
			}
		}
		if (settings.IncludeRamps)
		{
			foreach (OverlayGeometry ramp in features.Ramps)
			{
				total += 3 + (ramp.Outline?.PointCount ?? 0);
			}
		}
		if (gradePoints != null)
		{
			total += gradePoints.Length;
		}
		return total;
	}

	/// <summary>
	/// Adds one mesh and returns 1 on success and 0 otherwise, so callers can add the result
	/// straight to Rows. The progress step happens first, so skipped and failed meshes still
	/// advance the bar.
	/// </summary>
	private static int AddMeshSafe(RhinoDoc doc, global::Rhino.Geometry.Mesh mesh, ObjectAttributes attributes, string kind, string name, bool reportEmpty, SelectionOptions result, ExportProgress progress)
	{
		progress.Step();
		// A null or face-less mesh is never added; it produces a message only when the caller asks
		// for empty meshes to be reported.
		if (mesh == null || mesh.Faces.Count == 0)
		{
			if (reportEmpty)
			{
				LogAndCollect(result, StringTable.CachedString633() + kind + StringTable.CachedString634() + name + StringTable.CachedString635());
			}
			return 0;
		}
		if (doc.Objects.AddMesh(mesh, attributes) != Guid.Empty)
		{
			return 1;
		}
		((CommonObject)mesh).IsValidWithLog(out var log);
		LogAndCollect(result, StringTable.CachedString636() + kind + StringTable.CachedString634() + name + StringTable.CachedString637() + log?.Trim());
		return 0;
	}

	/// <summary>
	/// Writes the message to the Rhino command line, keeps it in Names only while fewer than 50 are
	/// stored, and always increments Columns. After 60 failures, for example, Names holds 50
	/// messages and Columns is 60.
	/// </summary>
	private static void LogAndCollect(SelectionOptions result, string message)
	{
		Rhino.RhinoApp.WriteLine(message);
		if (result.Names.Count < MaxLoggedMessages)
		{
			result.Names.Add(message);
		}
		result.Columns++;
	}

	/// <summary>
	/// Picks one display field according to the UserData type: wall material name, stair name, path
	/// label or ramp profile name. Null geometry, other types, and null or empty fields all fall
	/// back to the CachedString638 text.
	/// </summary>
	private static string GetLineworkTypeName(OverlayGeometry geometry)
	{
		Rhino.DocObjects.Custom.UserData userData = geometry?.UserData;
		string typeName;
		if (!(userData is WallData wallData))
		{
			if (!(userData is StairData stairData))
			{
				if (!(userData is PathData pathData))
				{
					if (!(userData is RampData rampData))
					{
						typeName = null;
					}
					else
					{
						typeName = rampData.ProfileName;
					}
				}
				else
				{
					typeName = pathData.Label;
				}
			}
			else
			{
				typeName = stairData.Name;
			}
		}
		else
		{
			typeName = wallData.MaterialName;
		}
		string text = typeName;
		return !string.IsNullOrEmpty(text) ? text : StringTable.CachedString638();
	}

	/// <summary>
	/// Adds a single tagged elevation dot and returns 1 or 0, so callers can sum it into their
	/// counters; the raw Z is stored beside the formatted text given by the caller.
	/// </summary>
	private static int AddTextDotSafe(RhinoDoc doc, global::Rhino.Geometry.Point3d location, string text, int layerIndex, ExportProgress progress)
	{
		progress.Step();
		TextDot textDot = new global::Rhino.Geometry.TextDot(text, location);
		ObjectAttributes objectAttributes = CreateTaggedAttributes(layerIndex);
		objectAttributes.SetUserString(StringTable.CachedString604(), StringTable.CachedString639());
		objectAttributes.SetUserString(StringTable.CachedString610(), location.Z.ToString(StringTable.CachedString437()));
		if (doc.Objects.AddTextDot(textDot, objectAttributes) == Guid.Empty)
		{
			return 0;
		}
		return 1;
	}

	/// <summary>
	/// Adds one dot per outline vertex and adds the number of successful adds to count. Interior
	/// vertices show only their elevation after the GetString128 text; the two ends are prefixed
	/// with the high or low label depending on which end is higher.
	/// </summary>
	private static void AddEndpointElevationTextDots(RhinoDoc doc, OverlayGeometry geometry, int layerIndex, string highLabel, string lowLabel, ref int count, ExportProgress progress)
	{
		global::Rhino.Geometry.PolylineCurve polylineCurve = geometry.Outline;
		// Outlines with fewer than two points get no dots at all, since there would be no distinct
		// start and end.
		if (polylineCurve == null || polylineCurve.PointCount < 2)
		{
			return;
		}
		int lastIndex = polylineCurve.PointCount - 1;
		double startZ = polylineCurve.Point(0).Z;
		double endZ = polylineCurve.Point(lastIndex).Z;
		for (int i = 0; i < polylineCurve.PointCount; i++)
		{
			global::Rhino.Geometry.Point3d point = polylineCurve.Point(i);
			string text = StringTable.GetString128();
			if (i == 0 || i == lastIndex)
			{
				// A tie goes to the start: Z values of 5 and 5 mark the start high and the end
				// low, while 10 at the start and 12 at the end mark the start low and the end
				// high.
				bool isHigh = (i == 0 && startZ >= endZ) || (i == lastIndex && endZ > startZ);
				text = (isHigh ? (highLabel + StringTable.GetString112()) : (lowLabel + StringTable.GetString112()));
			}
			count += AddTextDotSafe(doc, point, text + point.Z.ToString(StringTable.CachedString615()), layerIndex, progress);
		}
	}

	/// <summary>
	/// Labels every outline vertex with its elevation and nothing else; a null outline adds nothing
	/// and does not advance progress.
	/// </summary>
	private static void AddPointElevationTextDots(RhinoDoc doc, OverlayGeometry geometry, int layerIndex, ref int count, ExportProgress progress)
	{
		global::Rhino.Geometry.PolylineCurve polylineCurve = geometry.Outline;
		if (polylineCurve != null)
		{
			for (int i = 0; i < polylineCurve.PointCount; i++)
			{
				global::Rhino.Geometry.Point3d point = polylineCurve.Point(i);
				count += AddTextDotSafe(doc, point, point.Z.ToString(StringTable.CachedString615()), layerIndex, progress);
			}
		}
	}

	/// <summary>
	/// Every object this exporter adds gets its attributes here, so the CachedString640 key paired
	/// with the GetString241 value is what CountTaggedObjects and DeleteTaggedObjects match on.
	/// Callers then add their own user strings on top.
	/// </summary>
	private static ObjectAttributes CreateTaggedAttributes(int layerIndex)
	{
		ObjectAttributes obj = new ObjectAttributes
		{
			LayerIndex = layerIndex
		};
		obj.SetUserString(StringTable.CachedString640(), StringTable.GetString241());
		return obj;
	}

	/// <summary>
	/// Counts document objects whose tag key holds exactly the value written by
	/// CreateTaggedAttributes; a null document counts as 0.
	/// </summary>
	public static int CountTaggedObjects(RhinoDoc doc)
	{
		if (doc == null)
		{
			return 0;
		}
		int count = 0;
		CommonComponentTable<RhinoObject> objects = doc.Objects;
		foreach (RhinoObject item in objects)
		{
			if (item != null && item.Attributes != null && item.Attributes.GetUserString(StringTable.CachedString640()) == StringTable.GetString241())
			{
				count++;
			}
		}
		return count;
	}

	/// <summary>
	/// Ids are collected in a first pass and deleted in a second, so the object table is not
	/// changed while it is being enumerated. The return value counts only the deletions that
	/// succeeded.
	/// </summary>
	public static int DeleteTaggedObjects(RhinoDoc doc)
	{
		if (doc == null)
		{
			return 0;
		}
		List<Guid> ids = new List<Guid>();
		CommonComponentTable<RhinoObject> objects = doc.Objects;
		foreach (RhinoObject item in objects)
		{
			if (item != null && item.Attributes != null && item.Attributes.GetUserString(StringTable.CachedString640()) == StringTable.GetString241())
			{
				ids.Add(((ModelComponent)item).Id);
			}
		}
		int deleted = 0;
		foreach (Guid id in ids)
		{
			if (doc.Objects.Delete(id, quiet: true))
			{
				deleted++;
			}
		}
		return deleted;
	}

	/// <summary>
	/// Splits the terrain into one mesh per material: boundary regions come from the document, are
	/// clipped with untagged areas mapped to MaterialTable.UntaggedId, and the terrain mesh is cut
	/// to those regions at the model tolerance. Each non-empty piece goes on a layer made or found
	/// for its material, and the count of meshes added is returned.
	/// </summary>
	private static int AddMaterialSplitMeshes(RhinoDoc doc, global::Rhino.Geometry.Mesh mesh, ExportProgress progress)
	{
		DocumentBoundaryHelper.BoundaryData2 boundaryData = DocumentBoundaryHelper.CreateBoundaryData(doc, mesh, (global::Rhino.Geometry.Curve[])null);
		MaterialTable materialTable = boundaryData.MaterialTable;
		RegionClipper.ClipResult regions = RegionClipper.ComputeRegionsReversed(boundaryData.Regions, boundaryData.BoundaryPoints, MaterialTable.UntaggedId);
		RegionMeshClipper.ClipResult clipResult = RegionMeshClipper.ClipMeshToRegions(mesh, regions, doc.ModelAbsoluteTolerance);
		int count = 0;
		foreach (KeyValuePair<Guid, global::Rhino.Geometry.Mesh> item in clipResult.MeshesByMaterial)
		{
			// The progress step comes before the empty check, so empty material meshes still
			// advance progress.
			progress.Step();
			Guid key = item.Key;
			global::Rhino.Geometry.Mesh value = item.Value;
			if (value == null || value.Faces.Count == 0)
			{
				continue;
			}
			// GetOrUntagged is used so a region id with no entry of its own still resolves to an
			// entry that has a name and a layer.
			MaterialTable.MaterialEntry entry = materialTable.GetOrUntagged(key);
			int layerIndex = LayerBuilder2.EnsureLayerByPath(doc, entry.Name, entry.DisplayColor, entry.LayerName);
			// A negative layer index means the layer could not be ensured; that material is
			// skipped with a command-line message and is not counted in result.Columns.
			if (layerIndex < 0)
			{
				RhinoApp.WriteLine(StringTable.CachedString641() + entry.Name + StringTable.CachedString642());
				continue;
			}
			ObjectAttributes objectAttributes = CreateTaggedAttributes(layerIndex);
			objectAttributes.Name = StringTable.CachedString643() + entry.Name;
			objectAttributes.SetUserString(StringTable.CachedString604(), StringTable.CachedString644());
			objectAttributes.SetUserString(StringTable.CachedString645(), key.ToString());
			objectAttributes.SetUserString(StringTable.CachedString646(), entry.Name);
			// The classification user string is written only when a code exists and joins the
			// system and code with the GetString24 text.
			if (!string.IsNullOrEmpty(entry.IfcClassificationCode))
			{
				objectAttributes.SetUserString(StringTable.CachedString647(), entry.IfcClassificationSystem + StringTable.GetString24() + entry.IfcClassificationCode);
			}
			if (doc.Objects.AddMesh(value, objectAttributes) != Guid.Empty)
			{
				count++;
				continue;
			}
			((CommonObject)value).IsValidWithLog(out var log);
			RhinoApp.WriteLine(StringTable.CachedString648() + entry.Name + StringTable.CachedString637() + log?.Trim());
		}
		return count;
	}

	/// <summary>
	/// Adds every curve of every level on one layer, tags each with the given kind, and records the
	/// Z of the curve's start point as its value. Returns the number of curves the document
	/// accepted.
	/// </summary>
	private static int AddCurveCollection(RhinoDoc doc, global::Rhino.Geometry.Curve[][] curves, int layerIndex, string kind, ExportProgress progress)
	{
		int count = 0;
		foreach (global::Rhino.Geometry.Curve[] level in curves)
		{
			foreach (global::Rhino.Geometry.Curve curve in level)
			{
				progress.Step();
				ObjectAttributes objectAttributes = CreateTaggedAttributes(layerIndex);
				objectAttributes.SetUserString(StringTable.CachedString604(), kind);
				objectAttributes.SetUserString(StringTable.CachedString610(), curve.PointAtStart.Z.ToString(StringTable.CachedString437()));
				if (doc.Objects.AddCurve(curve, objectAttributes) != Guid.Empty)
				{
					count++;
				}
			}
		}
		return count;
	}

	/// <summary>
	/// Places evenly spaced dots along each curve showing its start elevation. There are
	/// length/spacing labels, truncated and at least one, set half a spacing in and then a full
	/// spacing apart. For example, length 250 and spacing 100 give two labels at 50 and 150.
	/// </summary>
	private static int AddContourLabels(RhinoDoc doc, global::Rhino.Geometry.Curve[][] curves, double spacing, int layerIndex, ExportProgress progress)
	{
		int count = 0;
		foreach (global::Rhino.Geometry.Curve[] level in curves)
		{
			foreach (global::Rhino.Geometry.Curve curve in level)
			{
				double elevation = curve.PointAtStart.Z;
				string text = elevation.ToString(StringTable.CachedString440());
				double length = curve.GetLength();
				int labelCount = Math.Max(1, (int)(length / spacing));
				for (int j = 0; j < labelCount; j++)
				{
					progress.Step();
					double distance = spacing / 2.0 + (double)j * spacing;
					// The distance is clamped to 90% of the length so short curves still get a
					// label on the curve: length 30 and spacing 100 put the single label at 27
					// rather than 50.
					distance = Math.Min(distance, length * 0.9);
					// If no parameter is found at that length, the label is skipped, but its
					// progress step has already been taken.
					if (curve.LengthParameter(distance, out var t))
					{
						global::Rhino.Geometry.Point3d point = curve.PointAt(t);
						TextDot textDot = new global::Rhino.Geometry.TextDot(text, point);
						ObjectAttributes objectAttributes = CreateTaggedAttributes(layerIndex);
						objectAttributes.SetUserString(StringTable.CachedString604(), StringTable.CachedString649());
						objectAttributes.SetUserString(StringTable.CachedString610(), elevation.ToString(StringTable.CachedString437()));
						if (doc.Objects.AddTextDot(textDot, objectAttributes) != Guid.Empty)
						{
							count++;
						}
					}
				}
			}
		}
		return count;
	}

	/// <summary>
	/// Writes three common fields (a name, a grouping text and a boolean) chosen according to the
	/// UserData type. UserData of any other type returns before anything is written; null fields
	/// become the GetString128 text.
	/// </summary>
	private static void SetFeatureLineMetadata(ObjectAttributes attributes, OverlayGeometry geometry)
	{
		string name = null;
		string group = null;
		bool flag = false;
		if (geometry.UserData is SpotHeightData spotHeightData)
		{
			name = spotHeightData.Label;
			group = spotHeightData.Note;
			flag = spotHeightData.IsHidden;
		}
		else if (geometry.UserData is BreakLineData breakLineData)
		{
			name = breakLineData.Name;
			group = breakLineData.Group;
			flag = breakLineData.IsEnabled;
		}
		else if (geometry.UserData is WallData wallData)
		{
			name = wallData.MaterialName;
			group = wallData.TextureName;
			flag = wallData.HasStartCap;
		}
		else if (geometry.UserData is StairData stairData)
		{
			name = stairData.Name;
			group = stairData.Material;
			flag = stairData.HasHandrail;
		}
		else if (geometry.UserData is PathData pathData)
		{
			name = pathData.Label;
			group = pathData.Tag;
			flag = pathData.ShowGrid;
		}
		else if (geometry.UserData is RampData rampData)
		{
			name = rampData.ProfileName;
			group = rampData.Notes;
			flag = rampData.IncludeStart;
		}
		else if (geometry.UserData is BoundaryData boundaryData)
		{
			name = boundaryData.Name;
			group = boundaryData.Group;
			flag = boundaryData.IsEnabled;
		}
		else if (geometry.UserData is HoleData holeData)
		{
			name = holeData.Name;
			group = holeData.Group;
			flag = holeData.IsEnabled;
		}
		else
		{
			if (!(geometry.UserData is PadData padData))
			{
				return;
			}
			name = padData.Name;
			group = padData.Group;
			flag = padData.IsEnabled;
		}
		attributes.SetUserString(StringTable.CachedString650(), name ?? StringTable.GetString128());
		attributes.SetUserString(StringTable.CachedString651(), group ?? StringTable.GetString128());
		attributes.SetUserString(StringTable.CachedString652(), flag.ToString());
	}

	/// <summary>
	/// Writes the wall kind marker even without WallData; the dimension fields and flags are added
	/// only when the UserData is a WallData.
	/// </summary>
	private static void SetWallMetadata(ObjectAttributes attributes, OverlayGeometry geometry)
	{
		attributes.SetUserString(StringTable.CachedString604(), StringTable.GetString278());
		if (geometry.UserData is WallData wallData)
		{
			attributes.SetUserString(StringTable.CachedString650(), wallData.MaterialName ?? StringTable.GetString128());
			attributes.SetUserString(StringTable.CachedString651(), wallData.TextureName ?? StringTable.GetString128());
			attributes.SetUserString(StringTable.CachedString652(), wallData.HasStartCap.ToString());
			attributes.SetUserString(StringTable.CachedString653(), wallData.WallHeight.ToString(StringTable.CachedString437()));
			attributes.SetUserString(StringTable.CachedString654(), wallData.WallThickness.ToString(StringTable.CachedString437()));
			attributes.SetUserString(StringTable.CachedString655(), wallData.Offset.ToString(StringTable.CachedString437()));
			attributes.SetUserString(StringTable.CachedString656(), wallData.IsVisible.ToString());
			attributes.SetUserString(StringTable.CachedString657(), wallData.IsInterior.ToString());
		}
	}

	/// <summary>
	/// Writes the stair kind marker first, then the StairData fields when present; numbers use the
	/// shared CachedString437 format.
	/// </summary>
	private static void SetStairMetadata(ObjectAttributes attributes, OverlayGeometry geometry)
	{
		attributes.SetUserString(StringTable.CachedString604(), StringTable.GetString282());
		if (geometry.UserData is StairData stairData)
		{
			attributes.SetUserString(StringTable.CachedString650(), stairData.Name ?? StringTable.GetString128());
			attributes.SetUserString(StringTable.CachedString651(), stairData.Material ?? StringTable.GetString128());
			attributes.SetUserString(StringTable.CachedString652(), stairData.HasHandrail.ToString());
			attributes.SetUserString(StringTable.CachedString658(), stairData.RiserHeight.ToString(StringTable.CachedString437()));
			attributes.SetUserString(StringTable.CachedString659(), stairData.Width.ToString(StringTable.CachedString437()));
			attributes.SetUserString(StringTable.CachedString660(), stairData.Landing.ToString(StringTable.CachedString437()));
			attributes.SetUserString(StringTable.CachedString661(), stairData.Length.ToString(StringTable.CachedString437()));
			attributes.SetUserString(StringTable.CachedString662(), stairData.TreadDepth.ToString(StringTable.CachedString437()));
			attributes.SetUserString(StringTable.CachedString663(), stairData.IsEnabled.ToString());
		}
	}

	/// <summary>
	/// Writes the path kind marker, then all PathData fields when present; integer fields use the
	/// default ToString while doubles use CachedString437.
	/// </summary>
	private static void SetPathMetadata(ObjectAttributes attributes, OverlayGeometry geometry)
	{
		attributes.SetUserString(StringTable.CachedString604(), StringTable.GetString279());
		if (geometry.UserData is PathData pathData)
		{
			attributes.SetUserString(StringTable.CachedString650(), pathData.Label ?? StringTable.GetString128());
			attributes.SetUserString(StringTable.CachedString651(), pathData.Tag ?? StringTable.GetString128());
			attributes.SetUserString(StringTable.CachedString652(), pathData.ShowGrid.ToString());
			attributes.SetUserString(StringTable.CachedString664(), pathData.Width.ToString(StringTable.CachedString437()));
			attributes.SetUserString(StringTable.CachedString661(), pathData.Spacing.ToString(StringTable.CachedString437()));
			attributes.SetUserString(StringTable.CachedString662(), pathData.Height.ToString(StringTable.CachedString437()));
			attributes.SetUserString(StringTable.CachedString665(), pathData.Steps.ToString());
			attributes.SetUserString(StringTable.CachedString666(), pathData.Offset.ToString(StringTable.CachedString437()));
			attributes.SetUserString(StringTable.CachedString667(), pathData.Tolerance.ToString(StringTable.CachedString437()));
			attributes.SetUserString(StringTable.CachedString668(), pathData.UseSmoothing.ToString());
			attributes.SetUserString(StringTable.CachedString669(), pathData.Divisions.ToString());
			attributes.SetUserString(StringTable.CachedString670(), pathData.Count.ToString());
			attributes.SetUserString(StringTable.CachedString671(), pathData.Visible.ToString());
		}
	}

	/// <summary>
	/// Writes the ramp kind marker, then the RampData fields when present; this is called three
	/// times per ramp, once for each mesh's own attributes.
	/// </summary>
	private static void SetRampMetadata(ObjectAttributes attributes, OverlayGeometry geometry)
	{
		attributes.SetUserString(StringTable.CachedString604(), StringTable.GetString280());
		if (geometry.UserData is RampData rampData)
		{
			attributes.SetUserString(StringTable.CachedString650(), rampData.ProfileName ?? StringTable.GetString128());
			attributes.SetUserString(StringTable.CachedString651(), rampData.Notes ?? StringTable.GetString128());
			attributes.SetUserString(StringTable.CachedString652(), rampData.IncludeStart.ToString());
			attributes.SetUserString(StringTable.CachedString672(), rampData.Width.ToString(StringTable.CachedString437()));
			attributes.SetUserString(StringTable.CachedString661(), rampData.Rise.ToString(StringTable.CachedString437()));
			attributes.SetUserString(StringTable.CachedString673(), rampData.MaxGrade.ToString(StringTable.CachedString437()));
			attributes.SetUserString(StringTable.CachedString674(), rampData.LandingLength.ToString(StringTable.CachedString437()));
			attributes.SetUserString(StringTable.CachedString668(), rampData.Smooth.ToString());
			attributes.SetUserString(StringTable.CachedString675(), rampData.SlopeFactor.ToString(StringTable.CachedString437()));
			attributes.SetUserString(StringTable.CachedString676(), rampData.Tolerance.ToString(StringTable.CachedString437()));
			attributes.SetUserString(StringTable.CachedString662(), rampData.Offset.ToString(StringTable.CachedString437()));
			attributes.SetUserString(StringTable.CachedString677(), rampData.Layer ?? StringTable.GetString128());
			attributes.SetUserString(StringTable.CachedString678(), rampData.Radius.ToString(StringTable.CachedString437()));
			attributes.SetUserString(StringTable.CachedString679(), rampData.Margin.ToString(StringTable.CachedString437()));
			attributes.SetUserString(StringTable.CachedString680(), rampData.Enabled.ToString());
		}
	}

	/// <summary>
	/// Tracks completed work for one export, sends throttled progress reports, and turns
	/// cancellation into an exception at each step. It is not synchronised, so it assumes all steps
	/// run on one thread.
	/// </summary>
	private sealed class ExportProgress
	{
		private const double ReportIntervalMs = 100.0;

		private readonly CancellationToken cancellationToken;

		private readonly IProgress<ProgressUpdate> progress;

		private readonly int totalItems;

		private int completedItems;

		private long lastReportTimestamp;

		public ExportProgress(CancellationToken cancellationToken, IProgress<ProgressUpdate> progress, int totalItems)
		{
			this.cancellationToken = cancellationToken;
			this.progress = progress;
			// The total is forced to at least 1 so the fraction can never divide by zero when
			// nothing is selected.
			this.totalItems = Math.Max(1, totalItems);
			lastReportTimestamp = Stopwatch.GetTimestamp();
		}

		public void Step()
		{
			completedItems++;
			long now = Stopwatch.GetTimestamp();
			// Elapsed stopwatch ticks are converted to milliseconds; a report is sent only when
			// 100 ms or more have passed since the last one, so thousands of quick steps cost few
			// reports.
			if ((now - lastReportTimestamp) * 1000.0 / Stopwatch.Frequency >= ReportIntervalMs)
			{
				lastReportTimestamp = now;
				// The fraction is capped at 0.95, so this tracker never reports completion, even
				// when more steps run than were estimated.
				progress?.Report(new ProgressUpdate(Math.Min(0.95, (double)completedItems / (double)totalItems), StringTable.CachedString1121()));
				// RhinoApp.Wait lets Rhino process pending messages so the UI and the progress
				// display can update while the export runs on this thread.
				Rhino.RhinoApp.Wait();
			}
			// The check runs on every step, not just on report steps, so cancellation takes effect
			// at the next added object.
			cancellationToken.ThrowIfCancellationRequested();
		}
	}
}
