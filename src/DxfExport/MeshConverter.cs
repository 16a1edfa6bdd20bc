/*
 * Turns flattened sample data into IFC tessellated geometry. It scales each coordinate triple and
 * tracks the lowest and highest Z. Triangles are rebuilt from the index triples, and their area is
 * summed from the scaled points. The face set is then wrapped in a shape representation and a
 * product shape. MeshResult returns all of these together so callers can style the face set and
 * place the product shape.
 */
using GeometryGym.Ifc;
using System;
using System.Collections.Generic;

namespace DxfExport;

/// <summary>Builds IfcTriangulatedFaceSet geometry from sampled mesh data.</summary>
public static class MeshConverter {
    /// <summary>
    /// Holds the face set, its representation and product shape, plus the Z range and area, all in
    /// scaled units.
    /// </summary>
    public class MeshResult {
        public IfcTriangulatedFaceSet Mesh;
        public IfcShapeRepresentation ShapeRepresentation;
        public IfcProductDefinitionShape ProductShape;
        public double MinZ;
        public double MaxZ;
        public double Area;
    }

    public static MeshResult BuildTerrainMesh(DatabaseIfc db, SampleData samples, double scale) {
        if (samples == null) {
            return null;
        }
        // Empty values or empty indices give null rather than an empty face set, and callers treat
        // that as "no geometry".
        if (samples.Values.Length == 0 || samples.Indices.Length == 0) {
            return null;
        }
        List<Tuple<double, double, double>> points = new List<Tuple<double, double, double>>(samples.Values.Length / 3);
        // The Z range starts at opposite extremes so the first point sets both values. The checks
        // above guarantee at least one point.
        double minZ = double.MaxValue;
        double maxZ = double.MinValue;
        for (int i = 0; i < samples.Values.Length; i += 3) {
            double x = samples.Values[i] * scale;
            double y = samples.Values[i + 1] * scale;
            double z = samples.Values[i + 2] * scale;
            points.Add(Tuple.Create(x, y, z));
            if (z < minZ) {
                minZ = z;
            }
            if (z > maxZ) {
                maxZ = z;
            }
        }
        IfcCartesianPointList3D pointList = new IfcCartesianPointList3D(db, points);
        List<Tuple<int, int, int>> triangles = new List<Tuple<int, int, int>>(samples.Indices.Length / 3);
        double area = 0d;
        for (int i = 0; i < samples.Indices.Length; i += 3) {
            int i0 = samples.Indices[i];
            int i1 = samples.Indices[i + 1];
            int i2 = samples.Indices[i + 2];
            // Sample indices are zero-based, but IFC coordinate indices count from 1, so each one
            // is shifted. The local points list keeps zero-based access for the area.
            triangles.Add(Tuple.Create(i0 + 1, i1 + 1, i2 + 1));
            Tuple<double, double, double> p0 = points[i0];
            Tuple<double, double, double> p1 = points[i1];
            Tuple<double, double, double> p2 = points[i2];
            // The area uses scaled coordinates, so it is already in output units. A scale of 0.001
            // turns a one-million-square-unit triangle into 1.
            area += ElementWriter.ComputeTriangleArea(p0.Item1, p0.Item2, p0.Item3, p1.Item1, p1.Item2, p1.Item3, p2.Item1, p2.Item2, p2.Item3);
        }
        IfcTriangulatedFaceSet faceSet = new IfcTriangulatedFaceSet(pointList, triangles);
        IfcShapeRepresentation representation = new IfcShapeRepresentation(faceSet, ShapeRepresentationType.Tessellation);
        IfcProductDefinitionShape productShape = new IfcProductDefinitionShape(representation);
        MeshResult result = new MeshResult();
        result.Mesh = faceSet;
        result.ShapeRepresentation = representation;
        result.ProductShape = productShape;
        result.MinZ = minZ;
        result.MaxZ = maxZ;
        result.Area = area;
        return result;
    }

    /// <summary>
    /// Places an element at the origin with default axes, since the face set coordinates are
    /// already absolute.
    /// </summary>
    public static IfcLocalPlacement CreateDefaultPlacement(DatabaseIfc db) {
        return new IfcLocalPlacement(new IfcAxis2Placement3D(new IfcCartesianPoint(db, 0d, 0d, 0d)));
    }
}
