/*
 * Adds a stair to a Rhino document as a polyline curve that carries its StairData as user data, is
 * named, is coloured from the stair settings and sits on the stair terrain layer; the default
 * overload passes a fresh StairData.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using App.Resources;
using DxfExport;
using LandArchGrade.Settings;
using LandArchGrade.Terrain;

namespace App.Contours
{
	public static class StairDocumentWriter
	{
		/// <summary>
		/// 添加台阶到 RhinoDoc
		/// </summary>
		public static Guid AddStairCurve(
			RhinoDoc doc,
			IList<Point3d> boundaryPoints,
			StairData stairData)
		{
			Guid createdId = Guid.Empty;

			PolylineCurve topCurve = new PolylineCurve(boundaryPoints);
			// The stair parameters are attached to the curve, so they stay with the object in the
			// document.
			topCurve.UserData.Add(stairData);

			ObjectAttributes oa = new ObjectAttributes();
			oa.Name = string.IsNullOrEmpty(stairData.Name) ? StringTable.GetString282() : StringTable.CachedString407() + stairData.Name;
			ObjectAttributeExtensions.SetHexColor(oa, PluginSettings.Instance.Stair.Color);
			oa.LayerIndex = LayerBuilder2.EnsureTerrainLayer(doc, Layer2.Stair);
			createdId = doc.Objects.AddCurve(topCurve, oa);
			return createdId;
		}

		public static Guid AddDefaultStairCurve(RhinoDoc doc, IList<Point3d> boundaryPoints)
		{
			return AddStairCurve(doc, boundaryPoints, new StairData());
		}
	}
}
