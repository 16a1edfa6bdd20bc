/*
 * Converts selected closed curves into region curves in place. Each curve is simplified to
 * vertices with the Promote simplification tolerance, closed if needed, and added through
 * RegionCurveFactory with the untagged material, after which the original object is deleted.
 * Objects are handled one at a time, so a rejected curve only raises the failure count and the
 * others still proceed. A summary of successes and failures is printed at the end.
 */
namespace DxfExport;

using System;
using App.Contours;
using App.Resources;
using LandArchGrade.Commands;
using LandArchGrade.Settings;
using LandArchGrade.Utilities;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;

public class PromoteCurvesCommand : Command
{
    public PromoteCurvesCommand()
    {
        Instance = this;
    }

    public static PromoteCurvesCommand Instance { get; private set; }

    public override string EnglishName => Loc.T("cmd.promote");

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!LicenseManager.GetInstance().IsLicensed())
        {
            RhinoApp.WriteLine(Loc.T("lic.addLineFail"));
            return Result.Cancel;
        }

        // -------------- 1) Select closed curves --------------
        var go = new GetObject();
        go.SetCommandPrompt(Loc.T("cmd.promote.prompt.selectCurve"));
        go.GeometryFilter = ObjectType.Curve;
        go.SubObjectSelect = false;
        go.GroupSelect = true;
        // At least one curve must be picked, with no upper limit; picking a group member selects
        // the whole group.
        go.GetMultiple(1, 0);

        // A cancelled or failed selection returns its own result, and no undo record is opened.
        if (go.CommandResult() != Result.Success)
            return go.CommandResult();

        // -------------- 2) Process each object independently --------------
        var settings = PluginSettings.Instance.Promote;
        double tol = settings.SimplificationTolerance;

        int successCount = 0;
        int failCount = 0;

        // 一次 Undo 记录，方便用户对本次批量晋升统一回退
        var undoRecord = doc.BeginUndoRecord(Loc.T("undo.promote"));
        // The try/finally ends the undo record even if processing throws.
        try
        {
            for (int i = 0; i < go.ObjectCount; i++)
            {
                var objRef = go.Object(i);
                var rhObj = objRef.Object();
                // A reference whose object cannot be resolved counts as a failure and prints no
                // message.
                if (rhObj == null)
                {
                    failCount++;
                    continue;
                }

                // 已晋升对象不重复处理
                if (TerrainFeatureManager.ClassifyObject(rhObj) != null)
                {
                    RhinoApp.WriteLine(Loc.T("cmd.promote.skipAlreadyPromoted"));
                    failCount++;
                    continue;
                }

                // 只接受曲线
                var curve = objRef.Curve();
                if (curve == null)
                {
                    failCount++;
                    continue;
                }

                // 只接受闭合曲线（开放曲线无法作为面要素输入后续地表计算）
                if (!curve.IsClosed)
                {
                    RhinoApp.WriteLine(Loc.T("cmd.promote.skipOpenCurve"));
                    failCount++;
                    continue;
                }

                // 按规范清洗并标准化输入曲线
                var verts = PromoteToTerrainCommand.ExtractPointsWithTolerance(curve, doc, tol);
                // A null result, or fewer than three vertices after simplification, cannot enclose
                // an area.
                if (verts == null || verts.Count < 3)
                {
                    RhinoApp.WriteLine(Loc.T("cmd.promote.skipCurveTooShort"));
                    failCount++;
                    continue;
                }

                var first = verts[0];
                // Closing here uses the document's absolute tolerance, whereas the drawing
                // commands use RhinoMath.ZeroTolerance.
                if (first.DistanceTo(verts[verts.Count - 1]) > doc.ModelAbsoluteTolerance)
                {
                    verts.Add(verts[0]);
                }

                var finalPolyline = new PolylineCurve(verts);
                // An empty Guid from the factory means no region was added. The original is
                // deleted only on success, so it stays in place when the add fails.
                if (RegionCurveFactory.AddRegionCurve(doc, finalPolyline, LandArchGrade.Settings.MaterialTable.UntaggedId, StringTable.GetString128(), StringTable.GetString128()) != Guid.Empty)
                {
                    // 删除原有物体
                    doc.Objects.Delete(rhObj.Id, true);
                    successCount++;
                }
                else
                {
                    failCount++;
                }
            }
        }
        finally
        {
            doc.EndUndoRecord(undoRecord);
        }

        // The format string receives the success count first and then the failure count.
        RhinoApp.WriteLine(string.Format(Loc.T("cmd.promote.done"), successCount, failCount));

        if (successCount > 0) doc.Views.Redraw();
        // When no curve was promoted, the command returns Nothing instead of Success and skips the
        // redraw.
        return successCount > 0 ? Result.Success : Result.Nothing;
    }
}
