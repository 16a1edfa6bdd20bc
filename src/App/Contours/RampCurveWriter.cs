/*
 * Adds a ramp path to a Rhino document as a polyline curve that carries its RampData as user data.
 * The curve is named from the profile name, colored from the ramp settings and placed on the ramp
 * terrain layer that LayerBuilder2 ensures.
 */
using System;
using System.Collections.Generic;
using App.Resources;
using DxfExport;
using LandArchGrade.Settings;
using LandArchGrade.Terrain;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace App.Contours;

public static class RampCurveWriter
{
    public static Guid AddRampCurve(RhinoDoc doc, IList<Point3d> points, RampData ramp)
    {
		PolylineCurve polylineCurve = new PolylineCurve(points);
		polylineCurve.UserData.Add(ramp);
		ObjectAttributes objectAttributes = new ObjectAttributes();
		objectAttributes.Name = (string.IsNullOrEmpty(ramp.ProfileName) ? StringTable.GetString280() : (StringTable.CachedString385() + ramp.ProfileName));
		ObjectAttributeExtensions.SetHexColor(objectAttributes, PluginSettings.Instance.Ramp.Color);
		objectAttributes.LayerIndex = LayerBuilder2.EnsureTerrainLayer(doc, Layer2.Ramp);
		return doc.Objects.AddCurve(polylineCurve, objectAttributes);
	}

	/// <summary>
	/// Same as the overload above, with a newly constructed RampData attached.
	/// </summary>
	public static Guid AddRampCurve(RhinoDoc doc, IList<Point3d> points)
    {
		return RampCurveWriter.AddRampCurve(doc, points, new RampData());
	}
}
