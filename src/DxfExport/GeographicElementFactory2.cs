/*
 * Turns sample terrain data into an IFC terrain element on a storey. It builds a mesh, applies a
 * colour style, and wraps the mesh in a geographic element typed by the given ground type. It then
 * attaches a property set and an area quantity taken from the mesh results.
 */
using App.Resources;
using GeometryGym.Ifc;

namespace DxfExport
{
    public static class GeographicElementFactory2
    {
        public static IfcGeographicElement CreateGeographicElement(DatabaseIfc ifcDatabase, IfcBuildingStorey storey, SampleData nodeData, double scale, IfcGeographicElementType groundType, string newName, double savedCut, double savedFill)
        {
            MeshConverter.MeshResult data = MeshConverter.BuildTerrainMesh(ifcDatabase, nodeData, scale);
            // If the mesh builder returns null, nothing is styled or created and the caller
            // receives null, so callers must handle a missing element.
            if (data == null) return null;

            ElementWriter.ApplyColorStyle(ifcDatabase, data.Mesh, newName);

            IfcGeographicElement gElem = new(storey, MeshConverter.CreateDefaultPlacement(ifcDatabase), data.ProductShape)
            {
                PredefinedType = IfcGeographicElementTypeEnum.TERRAIN
            };

            gElem.Name = StringTable.CachedString746();
            new IfcRelDefinesByType(gElem, groundType);

            // Elevation range and area come from the mesh result, while cut and fill come from the
            // caller unchanged.
            IfcPropertyWriter.AddGeographicElementPropertySet(ifcDatabase, gElem, data.MinZ, data.MaxZ, data.Area, savedCut, savedFill);
            IfcPropertyWriter.AddGeographicAreaQuantity(ifcDatabase, gElem, data.Area);

            return gElem;
        }
    }
}
