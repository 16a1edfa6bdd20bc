/*
 * Draws the terrain mesh as a translucent shaded surface with wires, only for the document the
 * terrain data belongs to, and skips top-down parallel views. Callers hand over a mesh through
 * SetMesh or drop it with ClearMesh. Each draw and bounding-box handler reads the shared field
 * once into a local, so the null check and the drawing use the same reference.
 */
using App.Resources;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Drawing;

namespace App.Contours
{
    /// <summary>Translucent shaded preview of the terrain mesh, drawn outside plan view.</summary>
    public class MeshPreviewConduit : DisplayConduit
    {
        public static readonly MeshPreviewConduit Instance = new MeshPreviewConduit();
        private static readonly Color WireColor = Color.FromArgb(100, 130, 170);
        private static readonly DisplayMaterial Material = CreateMaterial();

        /// <summary>
        /// Written by SetMesh and ClearMesh and read by the display handlers; volatile so each
        /// handler sees the latest reference.
        /// </summary>
        private volatile Mesh _mesh;

        private static DisplayMaterial CreateMaterial()
        {
            // Transparency 0.7 lets the scene show through the terrain, and two-sided shading
            // keeps faces drawn when the camera looks at them from below.
            return new DisplayMaterial(Color.FromArgb(255, 100, 130, 170))
            {
                Transparency = 0.7,
                IsTwoSided = true
            };
        }

        private MeshPreviewConduit() { }

        public void SetMesh(Mesh mesh)
        {
            _mesh = mesh;
        }

        public void ClearMesh()
        {
            _mesh = null;
        }

        /// <summary>
        /// Adding the mesh box makes the viewport's clipping bounds enclose the mesh.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            if (!DisplayGuard.IsOwnDocument(e)) return;
            Mesh mesh = _mesh;
            if (mesh == null) return;
            e.IncludeBoundingBox(mesh.GetBoundingBox(false));
        }

        /// <summary>
        /// Makes zoom extents frame the preview mesh as well as document objects.
        /// </summary>
        protected override void CalculateBoundingBoxZoomExtents(CalculateBoundingBoxEventArgs e)
        {
            if (!DisplayGuard.IsOwnDocument(e)) return;
            Mesh mesh = _mesh;
            if (mesh == null) return;
            e.IncludeBoundingBox(mesh.GetBoundingBox(false));
        }

        protected override void DrawForeground(DrawEventArgs e)
        {
            if (!DisplayGuard.IsOwnDocument(e)) return;
            try
            {
                Mesh mesh = _mesh;
                if (mesh == null) return;
                Vector3d camDir = e.Viewport.CameraDirection;
                // Same plan-view test as ContourConduit: parallel projection with the camera
                // direction's Z below -0.9. The mesh is not drawn there.
                if (e.Viewport.IsParallelProjection && camDir.Z < -0.9) return;
                e.Display.DrawMeshShaded(mesh, Material);
                e.Display.DrawMeshWires(mesh, WireColor, 1);
            }
            catch (Exception ex)
            {
                // Failures are written to the command line instead of escaping the draw pass.
                RhinoApp.WriteLine(StringTable.CachedString442() + ex.Message);
            }
        }
    }
}
