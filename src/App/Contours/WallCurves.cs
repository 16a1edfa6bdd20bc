/*
 * Creates wall curves in a Rhino document. The points become a polyline curve that carries the
 * WallData as user data, is named from the material, is coloured from the plugin's wall setting
 * and is placed on the wall terrain layer. The height-only overload wraps a fresh WallData and
 * delegates to the main method.
 */
using System;
using System.Collections.Generic;
using App.Resources;
using DxfExport;
using LandArchGrade.Terrain;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace App.Contours
{
    /// <summary>
    /// 绘制墙线函数库
    /// </summary>
    public static class WallCurves
    {
        /// <summary>
        /// 根据端点折线坐标绘制一条墙线，并附加 WallData 自定义数据。
        /// </summary>
        /// <param name="doc">目标 Rhino 文档</param>
        /// <param name="pathPoints">墙线端点坐标列表</param>
        /// <param name="wallData">墙线数据</param>
        /// <returns>新建墙线对象的 Guid；失败时返回 Guid.Empty</returns>
        public static Guid AddWallCurve(RhinoDoc doc, IList<Point3d> pathPoints, WallData wallData)
        {
            var polylineCurve = new PolylineCurve(pathPoints);
            // User data travels with the curve geometry, so the wall settings stay attached once
            // the curve is added to the document.
            polylineCurve.UserData.Add(wallData);

            // 设置对象属性（名称、颜色、图层）
            var attr = new ObjectAttributes();
            // A null or empty material name falls back to a fixed name instead of a bare prefix.
            attr.Name = string.IsNullOrEmpty(wallData.MaterialName) ? StringTable.GetString278() : StringTable.CachedString427() + wallData.MaterialName;
            // 设置墙线颜色
            ObjectAttributeExtensions.SetHexColor(attr, LandArchGrade.Settings.PluginSettings.Instance.Wall.Color);
            // 将对象加入墙线图层
            attr.LayerIndex = LayerBuilder2.EnsureTerrainLayer(doc, Layer2.Wall);

            // The attributes are passed with the curve, so the document object is created already
            // named, coloured and layered.
            var objId = doc.Objects.AddCurve(polylineCurve, attr);
            return objId;
        }

        /// <summary>
        /// 以固定高度绘制墙线。
        /// </summary>
        public static Guid AddWallCurve(RhinoDoc doc, IList<Point3d> pathPoints, double height = 1.0)
        {
            var wallData = new WallData();
            wallData.WallHeight = height;
            return AddWallCurve(doc, pathPoints, wallData);
        }
    }
}
