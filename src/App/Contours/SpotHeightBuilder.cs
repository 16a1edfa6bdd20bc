/*
 * Creates a Rhino point object at a given location and attaches SpotHeightData holding the label
 * and note. It names the object from the label, puts it on the terrain layer, adds it to the
 * document and returns the new object's Id.
 */
using System;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using App.Resources;
using DxfExport;
using LandArchGrade.Terrain;

namespace App.Contours
{
    /// <summary>
    /// 标高点创建工具
    /// </summary>
    public static class SpotHeightBuilder
    {
        /// <summary>
        /// 在指定位置添加带标高数据的点对象
        /// </summary>
        /// <param name="doc">Rhino文档</param>
        /// <param name="location">点位置</param>
        /// <param name="label">标签</param>
        /// <param name="note">备注</param>
        /// <returns>新对象的 Id</returns>
        public static Guid AddSpotHeight(RhinoDoc doc, Point3d location, string label = "", string note = "")
        {
            var pt = new Point(location);

            // The user data is attached before the point is added, so the copy that goes into the
            // document already carries the label and note.
            pt.UserData.Add(new SpotHeightData(label, note));

            ObjectAttributes att = new ObjectAttributes();
            // An empty or null label gives a fixed default name. Otherwise the label is appended
            // to a fixed prefix.
            att.Name = string.IsNullOrEmpty(label)
                ? StringTable.CachedString400()
                : StringTable.CachedString399() + label;

            // EnsureTerrainLayer is expected to return a usable layer index, creating the layer
            // first if needed.
            att.LayerIndex = LayerBuilder2.EnsureTerrainLayer(doc, Layer2.Terrain);
            return doc.Objects.Add(pt, att);
        }
    }
}
