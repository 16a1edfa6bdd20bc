/*
 * Turns a point list into a polyline curve that carries the path data as user data. It then adds
 * the curve to the document with a name built from the label, the path colour from plugin settings
 * and a terrain layer index. The shorter overload passes a fresh default PathData.
 */
using App.Resources;
using DxfExport;
using LandArchGrade.Settings;
using LandArchGrade.Terrain;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace App.Contours
{
    /// <summary>
    /// Adds path polylines to the document with their path data attached
    /// </summary>
    public static class PathCurveBuilder
    {
        public static Guid AddPathCurve(RhinoDoc doc, IList<Point3d> points, PathData pathData)
        {
            var curve = new PolylineCurve(points);
            curve.UserData.Add(pathData);

            var attributes = new ObjectAttributes();
            // A null or empty label gives a fixed name; otherwise the label follows a fixed
            // prefix.
            attributes.Name = string.IsNullOrEmpty(pathData.Label)
                ? StringTable.GetString279()
                : StringTable.GetString369() + pathData.Label;
            ObjectAttributeExtensions.SetHexColor(attributes, PluginSettings.Instance.Path.Color);
            attributes.LayerIndex = LayerBuilder2.EnsureTerrainLayer(doc, Layer2.Path);

            return doc.Objects.AddCurve(curve, attributes);
        }

        public static Guid AddPathCurve(RhinoDoc doc, IList<Point3d> points)
        {
            return AddPathCurve(doc, points, new PathData());
        }
    }
}
