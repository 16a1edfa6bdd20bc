/*
 * Turns objects the user picks into terrain objects of one kind. The kind is held in a static
 * field that other code sets through SetSelectedKind before the command runs. RunCommand checks
 * the license and the kind, asks for points or curves, and for curve kinds also asks for a
 * simplification tolerance. Inside one undo record it turns each picked object into a location or
 * vertex list and hands it to the builder or factory for that kind. It then flags the new object's
 * user data through MarkPromoted and, if the settings say so, deletes the original. Curves become
 * vertex lists through ExtractPointsWithTolerance, which turns them into polylines and thins long
 * ones with a recursive Douglas-Peucker pass.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using App.Contours;
using App.Resources;
using DxfExport;
using LandArchGrade.Terrain;
using LandArchGrade.Settings;

namespace LandArchGrade.Commands
{
    /// <summary>
    /// Register tool to tag existing geometry in the scene as LandArchGrade specialized types
    /// Picked points become spot heights, curves become the selected curve-based terrain kind
    /// </summary>
    public class PromoteToTerrainCommand : Command
    {
        private static PromoteToTerrainCommand instance;
        /// <summary>
        /// Static, so every instance and every caller of SetSelectedKind share one kind; it stays
        /// null until something sets it, and RunCommand then fails.
        /// </summary>
        private static string selectedKind;
        public PromoteToTerrainCommand() => instance = this;

        public static PromoteToTerrainCommand GetInstance() => instance;

        public override string EnglishName => StringTable.PromoteToTerrainCommandName();

        // The terrain kinds that can be promoted to.
        private static readonly HashSet<string> PromotableKinds = new HashSet<string>
        {
            StringTable.GetString14(), StringTable.GetString277(), StringTable.GetString275(), StringTable.GetString276(), StringTable.GetString281(),
            StringTable.GetString278(), StringTable.GetString282(), StringTable.GetString279(), StringTable.GetString280(), StringTable.GetString16(),
        };

        // The subset of those kinds that need a closed curve.
        private static readonly HashSet<string> ClosedKinds = new HashSet<string>
        {
            StringTable.GetString275(), StringTable.GetString276(), StringTable.GetString281(), StringTable.GetString16(),
        };

        public static string GetSelectedKind() => selectedKind;

        public static void SetSelectedKind(string kind) => selectedKind = kind;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!LicenseManager.GetInstance().IsLicensed())
            {
                RhinoApp.WriteLine(StringTable.NotLicensedMessage());
                return Result.Cancel;
            }

            string terrainType = GetSelectedKind();

            // Any string outside PromotableKinds, including null or empty, ends the command before
            // any selection prompt, and the rejected value is echoed after the message.
            if (string.IsNullOrEmpty(terrainType) || !PromotableKinds.Contains(terrainType))
            {
                RhinoApp.WriteLine(StringTable.UnknownTerrainKindMessage() + terrainType);
                return Result.Failure;
            }

            // Select geometry
            GetObject go = new GetObject();
            // The point-based kind filters the picker to point objects; every other kind filters
            // to curves and names the kind in the prompt.
            if (terrainType == StringTable.GetString14()) // Point-based kind
            {
                go.SetCommandPrompt(StringTable.SelectPointsPrompt());
                go.GeometryFilter = Rhino.DocObjects.ObjectType.Point;
            }
            else // Curve-based
            {
                go.SetCommandPrompt(StringTable.SelectCurvesPrompt() + terrainType);
                go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            }
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            // Asks for at least one object with no upper limit; GroupSelect lets picking one
            // member of a group select the whole group.
            go.GetMultiple(1, 0);

            if (go.CommandResult() != Result.Success)
                return go.CommandResult();

            double tolerance = 0.0;
            // The entered factor is later multiplied by the model absolute tolerance, and only
            // polylines with more than 20 vertices are thinned with it.
            if (terrainType != StringTable.GetString14()) // points aren't simplified
            {
                var getNumber = new GetNumber();
                getNumber.SetCommandPrompt(StringTable.SimplificationTolerancePrompt());
                getNumber.SetDefaultNumber(PluginSettings.Instance.Promote.SimplificationTolerance);
                getNumber.SetLowerLimit(0, true);
                // Accepted input is above 0 and at most 50; the default comes from the plugin
                // settings, and any non-number result, such as Escape, cancels the whole command.
                getNumber.SetUpperLimit(50, false);
                if (getNumber.Get() != GetResult.Number)
                    return Result.Cancel;
                tolerance = getNumber.Number();
            }

            int count = 0;
            int skipped = 0;

            // Groups every object created or deleted in this run into one undo step; the finally
            // block closes the record even on the early return for an existing boundary or on an
            // exception.
            uint undoRecord = doc.BeginUndoRecord(StringTable.PromoteUndoRecordName() + terrainType);
            bool deleteOriginals = PluginSettings.Instance.Promote.DeleteOriginals;
            try
            {
                // Only one boundary per document
                if (terrainType == StringTable.GetString275() && TerrainFeatureManager.Instance.Boundaries.Count > 0)
                {
                    // Checked before the loop so that an existing boundary rejects the whole run
                    // without touching any picked object.
                    RhinoApp.WriteLine(StringTable.BoundaryExistsMessage());
                    return Result.Cancel;
                }

                for (int i = 0; i < go.ObjectCount; i++)
                {
                    // A boundary was already created in this run
                    if (terrainType == StringTable.GetString275() && count > 0)
                    {
                        RhinoApp.WriteLine(StringTable.BoundaryExistsMessage());
                        skipped++;
                        continue;
                    }

                    // objRef is kept separately from rhinoObj because the curve extraction and the
                    // delete of the original both work from the reference.
                    var objRef = go.Object(i);
                    var rhinoObj = objRef.Object();
                    if (rhinoObj == null)
                    {
                        skipped++;
                        continue;
                    }

                    // Skip already tagged objects
                    if (TerrainFeatureManager.ClassifyObject(rhinoObj) != null)
                    {
                        RhinoApp.WriteLine(StringTable.AlreadyTerrainObjectMessage());
                        skipped++;
                        continue;
                    }

                    // Stays empty when a kind has no matching branch or a builder returns nothing,
                    // and the object is then counted as skipped.
                    Guid newId = Guid.Empty;

                    if (terrainType == StringTable.GetString14())
                    {
                        // The point filter can still leave non-Point geometry, so anything that is
                        // not a Point is skipped rather than cast.
                        if (!(rhinoObj.Geometry is Rhino.Geometry.Point pt))
                        {
                            skipped++;
                            continue;
                        }

                        // The spot height is placed at the picked point's location and has no
                        // branch in MarkPromoted.
                        newId = SpotHeightBuilder.AddSpotHeight(doc, pt.Location, StringTable.GetString128(), StringTable.GetString128());
                    }
                    else
                    {
                        Curve crv = objRef.Curve();
                        if (crv == null)
                        {
                            skipped++;
                            continue;
                        }

                        // These kinds need a closed curve
                        if (ClosedKinds.Contains(terrainType) && !crv.IsClosed)
                        {
                            RhinoApp.WriteLine(StringTable.OpenCurveSkippedPrefix() + terrainType + StringTable.OpenCurveSkippedSuffix());
                            skipped++;
                            continue;
                        }

                        // Null here means the curve could neither be read as a polyline nor
                        // converted to one.
                        var verts = ExtractPointsWithTolerance(crv, doc, tolerance);
                        if (verts == null || verts.Count < 2)
                        {
                            RhinoApp.WriteLine(StringTable.TooFewVerticesMessage());
                            skipped++;
                            continue;
                        }

                        // Close the loop for kinds that need a closed polygon
                        if (ClosedKinds.Contains(terrainType) && verts.Count >= 3)
                        {
                            var first = verts[0];
                            // Appends a copy of the first vertex only when the ends are farther
                            // apart than the model tolerance. For example, with a tolerance of
                            // 0.01, ends 0.5 apart get a closing vertex, while ends 0.001 apart
                            // are left as they are.
                            if (first.DistanceTo(verts[verts.Count - 1]) > doc.ModelAbsoluteTolerance)
                            {
                                verts.Add(verts[0]);
                            }
                        }

                        if (terrainType == StringTable.GetString277())
                        {
                            newId = BreakLineCurveFactory.AddBreakLineCurve(doc, verts, StringTable.GetString128(), StringTable.GetString128());
                        }
                        else if (terrainType == StringTable.GetString275())
                        {
                            newId = BoundaryCurveFactory.AddBoundaryCurve(doc, verts, StringTable.GetString128(), StringTable.GetString128(), false);
                        }
                        else if (terrainType == StringTable.GetString276())
                        {
                            newId = HoleCurveFactory.AddHoleCurve(doc, verts, StringTable.GetString128(), StringTable.GetString128());
                        }
                        else if (terrainType == StringTable.GetString281())
                        {
                            newId = PadCurveFactory.CreatePadCurve(doc, verts, StringTable.GetString128(), StringTable.GetString128());
                        }
                        else if (terrainType == StringTable.GetString278())
                        {
                            WallData defaults = new WallData();
                            UnitSystem unit = doc.ModelUnitSystem;
                            // Imperial unit systems replace the WallData constructor defaults for
                            // thickness, height and offset; every other unit system keeps those
                            // defaults.
                            if (unit == UnitSystem.Feet || unit == UnitSystem.Inches ||
                                unit == UnitSystem.Yards || unit == UnitSystem.Miles)
                            {
                                defaults.WallThickness = 0.9144; defaults.WallHeight = 1.524; defaults.Offset = 0.3048;
                            }
                            newId = WallCurves.AddWallCurve(doc, verts, defaults);
                        }
                        else if (terrainType == StringTable.GetString279())
                        {
                            newId = PathCurveBuilder.AddPathCurve(doc, verts);
                        }
                        else if (terrainType == StringTable.GetString282())
                        {
                            // A stair only uses the first and last vertices. For example, a
                            // 5-vertex curve reports 3 ignored vertices and builds from vertices 0
                            // and 4.
                            if (verts.Count > 2)
                            {
                                RhinoApp.WriteLine(StringTable.StairExtraVerticesPrefix() + (verts.Count - 2) + StringTable.StairExtraVerticesSuffix());
                            }
                            var spotVerts = new List<Point3d> { verts[0], verts[verts.Count - 1] };
                            newId = StairDocumentWriter.AddDefaultStairCurve(doc, spotVerts);
                        }
                        else if (terrainType == StringTable.GetString280())
                        {
                            newId = RampCurveWriter.AddRampCurve(doc, verts);
                        }
                        else if (terrainType == StringTable.GetString16())
                        {
                            // The region factory takes a curve rather than a vertex list, so the
                            // vertices are wrapped in a polyline curve tagged with the untagged
                            // material id.
                            var areaCrv = new PolylineCurve(verts);
                            newId = RegionCurveFactory.AddRegionCurve(doc, areaCrv, MaterialTable.UntaggedId, StringTable.GetString128(), StringTable.GetString128());
                        }
                    }

                    // The original is deleted only after a new object exists, so a failed
                    // conversion never loses the source geometry.
                    if (newId != Guid.Empty)
                    {
                        MarkPromoted(doc, newId, terrainType);

                        count++;
                        if (deleteOriginals)
                        {
                            doc.Objects.Delete(objRef, true);
                        }
                    }
                    else
                    {
                        skipped++;
                    }
                }
            }
            finally
            {
                doc.EndUndoRecord(undoRecord);
            }

            // The summary reports promoted and skipped counts, and it prints only when the loop
            // finished, not on an early return.
            RhinoApp.WriteLine(StringTable.PromoteSummaryPrefix() + count + StringTable.PromoteSummaryKind() + terrainType + StringTable.PromoteSummarySkipped() + skipped + StringTable.PromoteSummarySuffix());
            doc.Views.Redraw();
            return Result.Success;
        }

        // Sets the kind-specific flag on the user data of a newly promoted object.
        private static void MarkPromoted(RhinoDoc doc, Guid guid, string terrainType)
        {
            // The new object is looked up again by id to reach the user data that its builder
            // attached; a missing object, geometry or user data entry is ignored without error.
            var obj = doc.Objects.FindId(guid);
            if (obj == null) return;

            var geom = obj.Geometry;
            
            if (geom == null) return;

            // Each kind sets one flag on its own user data type: a visibility flag for the closed
            // kinds and break lines, and a kind-specific option for walls, stairs, paths and
            // ramps.
            if (terrainType == StringTable.GetString277())
            {
                if (geom.UserData.Find(typeof(BreakLineData)) is BreakLineData brkLine)
                    brkLine.IsVisible = true;
            }
            else if (terrainType == StringTable.GetString275())
            {
                if (geom.UserData.Find(typeof(BoundaryData)) is BoundaryData bndData)
                    bndData.IsVisible = true;
            }
            else if (terrainType == StringTable.GetString276())
            {
                if (geom.UserData.Find(typeof(HoleData)) is HoleData holeData)
                    holeData.IsVisible = true;
            }
            else if (terrainType == StringTable.GetString281())
            {
                if (geom.UserData.Find(typeof(PadData)) is PadData padData)
                    padData.IsVisible = true;
            }
            else if (terrainType == StringTable.GetString278())
            {
                if (geom.UserData.Find(typeof(WallData)) is WallData wallData)
                    wallData.HasEndCap = true;
            }
            else if (terrainType == StringTable.GetString282())
            {
                if (geom.UserData.Find(typeof(StairData)) is StairData stairData)
                    stairData.HasStringer = true;
            }
            else if (terrainType == StringTable.GetString279())
            {
                if (geom.UserData.Find(typeof(PathData)) is PathData pathData)
                    pathData.ShowContour = true;
            }
            else if (terrainType == StringTable.GetString280())
            {
                if (geom.UserData.Find(typeof(RampData)) is RampData rampData)
                    rampData.IncludeEnd = true;
            }
            else if (terrainType == StringTable.GetString16())
            {
                if (geom.UserData.Find(typeof(RegionData)) is RegionData areaData)
                    areaData.IsVisible = true;
            }
        }
        internal static List<Point3d> ExtractPoints(Curve crv, RhinoDoc doc)
        {
            return ExtractPointsWithTolerance(crv, doc, PluginSettings.Instance.Promote.SimplificationTolerance);
        }

        /// <summary>
        /// The curve is first read directly as a polyline. Otherwise it is converted using the
        /// document's absolute and angle tolerances, and the result must itself read back as a
        /// polyline. If neither works, the method returns null.
        /// </summary>
        internal static List<Point3d> ExtractPointsWithTolerance(Curve crv, RhinoDoc doc, double simplifyFactor)
        {
            if (crv.TryGetPolyline(out Polyline pl))
            {
                return PolylineSimplifyCurve(pl, doc, simplifyFactor);
            }

            var converted = crv.ToPolyline(doc.ModelAbsoluteTolerance, doc.ModelAngleToleranceRadians, 0.0, 0.0);
            if (converted != null && converted.TryGetPolyline(out pl))
            {
                return PolylineSimplifyCurve(pl, doc, simplifyFactor);
            }
            return null;
        }

        private static List<Point3d> PolylineSimplifyCurve(Polyline pl, RhinoDoc doc, double simplifyFactor)
        {
            // Fewer than 2 vertices yields null, which the caller reports as too few vertices.
            if (pl == null || pl.Count < 2) return null;
            var verts = new List<Point3d>(pl);
            // Polylines of 20 or fewer vertices are returned unchanged, whatever the factor.
            if (verts.Count > 20)
            {
                // The factor scales the model tolerance. For example, a factor of 2 with an
                // absolute tolerance of 0.01 gives 0.02 model units as the largest allowed
                // deviation.
                double tolerance = simplifyFactor * doc.ModelAbsoluteTolerance;
                // Closed curves keep at least 4 points, open ones at least 2
                int minPoints = (verts[0].DistanceTo(verts[verts.Count - 1]) < doc.ModelAbsoluteTolerance) ? 4 : 2;
                verts = PolylineSimplify(verts, tolerance, minPoints);
            }
            return verts;
        }

        // Keep simplified polylines within the retained-point floor of the budget.
        private static List<Point3d> PolylineSimplify(List<Point3d> verts, double tolerance, int minPoints)
        {
            // Lists already at or below the floor are returned as they are, with no thinning.
            if (verts.Count <= minPoints) return verts;

            // Always keep both end points.
            bool[] keep = new bool[verts.Count];
            keep[0] = true;
            keep[verts.Count - 1] = true;

            // Fills keep in place: the recursion marks every vertex it retains, and the list is
            // rebuilt below in the original order.
            DouglasPeucker(verts, 0, verts.Count - 1, tolerance, keep);

            var result = new List<Point3d>();
            for (int i = 0; i < verts.Count; i++)
            {
                if (keep[i]) result.Add(verts[i]);
            }

            // If thinning would drop below the floor, for example a closed loop reduced to its two
            // coinciding end points, the full unthinned list is returned instead.
            if (result.Count < minPoints)
            {
                return verts;
            }

            return result;
        }

        /// <summary>
        /// Finds the interior vertex farthest from the start–end segment. If it lies beyond
        /// epsilon, that vertex is kept and both halves are processed recursively; otherwise every
        /// interior vertex of this span stays unmarked.
        /// </summary>
        private static void DouglasPeucker(List<Point3d> pts, int start, int end, double epsilon, bool[] keep)
        {
            // A span with no interior vertex has nothing to test.
            if (end - start < 2) return;

            double maxDist = 0;
            int index = start;

            var p1 = pts[start];
            var p2 = pts[end];
            var v = p2 - p1;
            double vecLen = v.Length;

            for (int i = start + 1; i < end; i++)
            {
                double dist;
                // Coinciding end points, as on a closed loop, give no direction, so the plain
                // distance to the start point is used instead.
                if (vecLen < 1e-12)
                {
                    dist = pts[i].DistanceTo(p1);
                }
                else
                {
                    var w = pts[i] - p1;
                    double t = (w.X * v.X + w.Y * v.Y + w.Z * v.Z) / (vecLen * vecLen);
                    // Clamping t to the range 0 to 1 measures distance to the segment, not the
                    // infinite line. For example, p1=(0,0,0), p2=(2,0,0), pt=(1,0.5,0) gives
                    // t=0.5, a closest point of (1,0,0) and a distance of 0.5.
                    t = Math.Max(0.0, Math.Min(1.0, t));
                    var closestParams = p1 + t * v;
                    dist = pts[i].DistanceTo(closestParams);
                }

                if (dist > maxDist)
                {
                    maxDist = dist;
                    index = i;
                }
            }

            // With epsilon 0.1, the distance of 0.5 above keeps that vertex and splits the span
            // there; at or below epsilon, the span collapses to its two ends.
            if (maxDist > epsilon)
            {
                keep[index] = true;
                DouglasPeucker(pts, start, index, epsilon, keep);
                DouglasPeucker(pts, index, end, epsilon, keep);
            }
        }

    }
}
