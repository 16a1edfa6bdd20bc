/*
 * Builds a polyline pad curve from the points, attaches pad user data, sets the pad color, terrain
 * layer and name, then adds it to the document and returns its id.
 */
using System;
using System.Collections.Generic;
using DxfExport;
using LandArchGrade.Terrain;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using static App.Resources.StringTable;

namespace App.Contours;

public static class PadCurveFactory
{
     public static Guid CreatePadCurve(RhinoDoc doc, IList<Point3d> points, string name = "", string tag = "")
     {
          var pl = new PolylineCurve(points);
          pl.UserData.Add(new PadData(name, tag));
          // A null or empty name uses one table string; otherwise another table string is placed
          // before the name.
          var attr = new ObjectAttributes { Name = string.IsNullOrEmpty(name) ? GetString281() : GetString343() + name };
          ObjectAttributeExtensions.SetHexColor(attr, LandArchGrade.Settings.PluginSettings.Instance.Pad.Color);
          attr.LayerIndex = LayerBuilder2.EnsureTerrainLayer(doc, Layer2.Pad);
          return doc.Objects.AddCurve(pl, attr);
     }
}
