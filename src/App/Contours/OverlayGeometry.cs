/*
 * Holds the geometry and metadata for one overlay item as public mutable fields: curves, point
 * lists, meshes and curve lists tagged with ids. Reference fields start null, so readers must
 * check before use. The mesh selector is the only code with logic.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI.Controls;

namespace App.Contours
{
    public class OverlayGeometry
    {
        public Guid Id;
        public string Label;
        public Point3d? Origin;
        public PolylineCurve Outline;
        public UserData UserData = null;
        public List<Point3d> Points;
        public List<Point3d> ControlPoints;
        public Mesh SurfaceMesh;
        public List<Point3d> Vertices;
        public PolylineCurve BoundaryCurve, InnerCurve, OuterCurve;
        public Mesh FilledMesh;
        public List<(Point3d, Point3d)> EdgeSegments;
        public Mesh ShadedMesh;
        public GradingGeometry2.GradingResult Mode;
        public PolylineCurve Trace, Silhouette;
        public bool IsShaded, HasMesh;
        public Guid ParentId;
        public List<PolylineCurve> Curves, Contours;
        public List<(Guid, PolylineCurve)> IdentifiedCurves, TaggedCurves;
        /// <summary>
        /// Picks a mesh from the two flags. If IsShaded is false, it returns ShadedMesh. If
        /// IsShaded is true and HasMesh is false, it returns null. If both are true, it returns
        /// FallbackMesh.
        /// </summary>
        public Mesh GetActiveMesh() => !IsShaded ? ShadedMesh : !HasMesh ? null : FallbackMesh;
        public Mesh FallbackMesh;
        public List<List<(double, double)>> ParameterSamples;
        public Mesh WireMesh, MeshB, ProxyMesh;
        public List<Point3d> Samples;
    }
}
