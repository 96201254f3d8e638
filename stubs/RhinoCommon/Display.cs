// Stand-in for Rhino (the host program, not rebuilt): views, viewports and the display conduit
// types with their state only. A renderer is not rebuilt: nothing is drawn.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum ZBiasMode { Disabled = 0, TowardsCamera = 1, AwayFromCamera = 2 }

    public class RhinoView
    {
        internal RhinoView(RhinoDoc doc) { Document = doc; ActiveViewport = new RhinoViewport(); }
        public RhinoDoc Document { get; }
        public RhinoViewport ActiveViewport { get; }
        /// <summary>
        /// The body is empty in this stub, while Rhino's RhinoView.Redraw repaints the view.
        /// </summary>
        public void Redraw() { }
    }

    public sealed class RhinoPageView : RhinoView
    {
        RhinoPageView(RhinoDoc doc) : base(doc) { }
    }

    /// <summary>
    /// The top parallel viewport of a 1000 by 1000 pixel view: world X to the right, world Y up,
    /// looking down -Z over the frustum set by the last zoom.
    /// </summary>
    public sealed class RhinoViewport
    {
        BoundingBox frame = new BoundingBox(new Point3d(-500, -500, -500), new Point3d(500, 500, 500));
        const int Pixels = 1000;
        public Guid Id { get; } = Guid.NewGuid();
        /// <summary>
        /// These three are fixed values here. Rhino reports the viewport's actual type, projection
        /// and camera direction, which change as the view is set up or rotated.
        /// </summary>
        public ViewportType ViewportType => ViewportType.StandardModelingViewport;
        public bool IsParallelProjection => true;
        public Vector3d CameraDirection => -Vector3d.ZAxis;
        double Scale => Math.Max(frame.Max.X - frame.Min.X, frame.Max.Y - frame.Min.Y) / Pixels;

        public Point2d WorldToClient(Point3d worldPoint) =>
            new Point2d((worldPoint.X - frame.Min.X) / Scale, (frame.Max.Y - worldPoint.Y) / Scale);

        public bool GetFrustumLine(double screenX, double screenY, out Line worldLine)
        {
            double x = frame.Min.X + screenX * Scale, y = frame.Max.Y - screenY * Scale;
            double height = Math.Max(1, frame.Max.Z - frame.Min.Z) * 10;
            worldLine = new Line(new Point3d(x, y, frame.Max.Z + height), new Point3d(x, y, frame.Min.Z - height));
            return true;
        }

        public bool ZoomBoundingBox(BoundingBox box)
        {
            if (!box.IsValid) return false;
            double size = Math.Max(Math.Max(box.Max.X - box.Min.X, box.Max.Y - box.Min.Y), 1e-6) * 0.55;
            var center = box.Center;
            frame = new BoundingBox(new Point3d(center.X - size, center.Y - size, box.Min.Z), new Point3d(center.X + size, center.Y + size, box.Max.Z));
            return true;
        }

        public bool ZoomExtents()
        {
            // Rhino zooms to the visible objects of the viewport's own document. This stub instead
            // unions every live object of the active document, hidden ones included. With no
            // objects the box stays invalid, so ZoomBoundingBox returns false and the frame is
            // left unchanged.
            var box = BoundingBox.Empty;
            foreach (var obj in RhinoDoc.ActiveDoc?.Objects ?? (IEnumerable<RhinoObject>)Array.Empty<RhinoObject>())
                box.Union(obj.Geometry.GetBoundingBox(true));
            return ZoomBoundingBox(box);
        }
    }

    /// <summary>A named display mode; only the standard ones exist and nothing is drawn with them.</summary>
    public sealed class DisplayModeDescription
    {
        DisplayModeDescription(Guid id, string name) { Id = id; EnglishName = name; }
        public static Guid ShadedId { get; } = new Guid("8cd5ee51-30ce-4f0a-9f43-7d2ae1b4bb1d");
        public Guid Id { get; }
        public string EnglishName { get; }
        /// <summary>
        /// Only the Shaded id gives a description in this stub. Rhino also returns descriptions for
        /// its other installed modes, such as Wireframe, when given their ids.
        /// </summary>
        public static DisplayModeDescription GetDisplayMode(Guid id) =>
            id == ShadedId ? new DisplayModeDescription(id, "Shaded") : null;
    }

    public class DisplayMaterial : IDisposable
    {
        public DisplayMaterial() { }
        /// <summary>
        /// The colour and transparency are ignored in this stub, whereas Rhino's DisplayMaterial
        /// keeps them as its diffuse colour and transparency.
        /// </summary>
        public DisplayMaterial(Color diffuse) { }
        public DisplayMaterial(Color diffuse, double transparency) { }
        public void Dispose() { }
    }

    /// <summary>The drawing calls a conduit makes. Nothing is drawn.</summary>
    public sealed class DisplayPipeline
    {
        readonly Stack<bool> depthWriting = new Stack<bool>();
        internal DisplayPipeline(RhinoDoc doc) { RhinoDoc = doc; }
        public RhinoDoc RhinoDoc { get; }
        public bool IsPrinting => false;
        public ZBiasMode ZBiasMode { get; set; }
        public void PushDepthWriting(bool enable) => depthWriting.Push(enable);
        public void PopDepthWriting() { if (depthWriting.Count > 0) depthWriting.Pop(); }
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) { }
        public void DrawMeshWires(Mesh mesh, Color color) { }
        public void DrawCurve(Curve curve, Color color, int thickness) { }
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color, int thickness) { }
        public void DrawLines(IEnumerable<Line> lines, Color color, int thickness) { }
        public void DrawLines(IEnumerable<Line> lines, Color color) { }
        public void DrawPoints(IEnumerable<Point3d> points, PointStyle style, float radius, Color color) { }
    }

    public enum PointStyle { Simple = 0, ControlPoint = 1, RoundControlPoint = 2, Square = 3, RoundSimple = 4, X = 5, Circle = 6 }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(RhinoDoc doc, RhinoViewport viewport) { Display = new DisplayPipeline(doc); Viewport = viewport; }
        public DisplayPipeline Display { get; }
        public RhinoViewport Viewport { get; }
        public RhinoDoc RhinoDoc => Display.RhinoDoc;
    }

    public class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        internal CalculateBoundingBoxEventArgs(RhinoDoc doc, RhinoViewport viewport) : base(doc, viewport) { }
        public BoundingBox BoundingBox { get; private set; } = BoundingBox.Empty;
        public void IncludeBoundingBox(BoundingBox box) { var b = BoundingBox; b.Union(box); BoundingBox = b; }
    }

    public class CullObjectEventArgs : DrawEventArgs
    {
        internal CullObjectEventArgs(RhinoDoc doc, RhinoViewport viewport) : base(doc, viewport) { }
        public bool CullObject { get; set; }
    }

    /// <summary>A display hook. Only its enabled state is kept: no view calls it.</summary>
    public abstract class DisplayConduit
    {
        public bool Enabled { get; set; }
        /// <summary>The objects the conduit's object events are limited to.</summary>
        protected IReadOnlyCollection<Guid> ObjectIdFilter { get; private set; } = Array.Empty<Guid>();
        public void SetObjectIdFilter(IEnumerable<Guid> ids) { ObjectIdFilter = ids.ToArray(); }
        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void ObjectCulling(CullObjectEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
        protected virtual void DrawForeground(DrawEventArgs e) { }
    }
}

public static class DisplayAttributes
{
    extension(ObjectAttributes attributes)
    {
        /// <summary>Asks for a display mode in every viewport. Nothing is drawn here, so only the request is accepted.</summary>
        public bool SetDisplayModeOverride(Rhino.Display.DisplayModeDescription mode) => mode != null;
    }
}
