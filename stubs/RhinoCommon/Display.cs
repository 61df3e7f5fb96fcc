// Stand-in for Rhino's API (RhinoCommon), which can't be had here: views, viewports, layouts and the
// display conduits, drawn by the host stand-in onto a Graphics it hands in.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum PointStyle { RoundSimple, RoundActivePoint, X }

    public class RhinoViewport
    {
        public bool IsPerspectiveProjection { get; set; }
        public Point3d CameraLocation { get; set; }
        public Point3d CameraTarget { get; set; }
    }

    public class RhinoView
    {
        public RhinoView(RhinoViewport viewport) { ActiveViewport = viewport; }
        public RhinoViewport ActiveViewport { get; }
    }

    public class RhinoPageView : RhinoView
    {
        readonly ViewTable _table;
        internal RhinoPageView(ViewTable table) : base(new RhinoViewport()) { _table = table; }
        public string PageName { get; set; }
        public double PageWidth { get; set; }
        public double PageHeight { get; set; }
        public void Close() => _table.Remove(this);
    }

    public class DrawEventArgs : EventArgs
    {
        public DrawEventArgs(RhinoViewport viewport, DisplayPipeline display) { Viewport = viewport; Display = display; }
        public RhinoViewport Viewport { get; }
        public DisplayPipeline Display { get; }
    }

    public abstract class DisplayConduit
    {
        static readonly List<DisplayConduit> EnabledConduits = new List<DisplayConduit>();
        bool _enabled;

        public bool Enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                lock (EnabledConduits)
                {
                    EnabledConduits.Remove(this);
                    if (value) EnabledConduits.Add(this);
                }
            }
        }

        protected virtual void PostDrawObjects(DrawEventArgs e) { }

        /// <summary>Host hook: runs PostDrawObjects of every enabled conduit, in the order they were enabled.</summary>
        public static void DrawAll(DrawEventArgs e)
        {
            DisplayConduit[] conduits;
            lock (EnabledConduits) conduits = EnabledConduits.ToArray();
            foreach (var conduit in conduits) conduit.PostDrawObjects(e);
        }
    }

    /// <summary>Draws onto the host's Graphics, seen from above: the host's projection maps x and y to the screen.</summary>
    public class DisplayPipeline
    {
        readonly Graphics _graphics;
        readonly Func<Point3d, PointF> _project;

        public DisplayPipeline(Graphics graphics, Func<Point3d, PointF> project)
        {
            _graphics = graphics;
            _project = project;
        }

        public void DrawPolyline(IEnumerable<Point3d> points, Color color, int thickness)
        {
            var screen = points.Select(_project).ToArray();
            using var pen = new Pen(color, thickness);
            if (screen.Length > 1) _graphics.DrawLines(pen, screen);
        }

        public void DrawLine(Point3d from, Point3d to, Color color, int thickness) => DrawPolyline(new[] { from, to }, color, thickness);
        /// <summary>
        /// A curve is drawn as straight segments through its points in order, unlike RhinoCommon,
        /// which draws the curve's true shape.
        /// </summary>
        public void DrawCurve(Curve curve, Color color, int thickness) => DrawPolyline(curve.Points, color, thickness);
        /// <summary>
        /// A Brep is drawn as one polyline through its points in order, unlike RhinoCommon, which
        /// draws its edges and wires. A box built by the Box command therefore shows its bottom
        /// four corners joined to its top four by a single diagonal stroke, not twelve edges.
        /// </summary>
        public void DrawBrepWires(Brep brep, Color color, int thickness) => DrawPolyline(brep.Points, color, thickness);
        public void DrawMeshWires(Mesh mesh, Color color, int thickness) => DrawPolyline(mesh.Points, color, thickness);

        /// <summary>
        /// The five corners here trace one rectangle, and the top-down projection drops Z. Only the
        /// box's outline from above is drawn, unlike RhinoCommon, which draws all twelve edges of
        /// the box.
        /// </summary>
        public void DrawBox(BoundingBox box, Color color, int thickness) => DrawPolyline(new[]
        {
            box.Min, new Point3d(box.Max.X, box.Min.Y, box.Min.Z), box.Max, new Point3d(box.Min.X, box.Max.Y, box.Min.Z), box.Min,
        }, color, thickness);

        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color)
        {
            var p = _project(point);
            using var pen = new Pen(color, 2);
            if (style == PointStyle.X)
            {
                _graphics.DrawLine(pen, p.X - radius, p.Y - radius, p.X + radius, p.Y + radius);
                _graphics.DrawLine(pen, p.X - radius, p.Y + radius, p.X + radius, p.Y - radius);
            }
            else
            {
                _graphics.DrawEllipse(pen, p.X - radius, p.Y - radius, 2 * radius, 2 * radius);
            }
        }

        public void DrawDot(Point3d location, string text, Color dotColor, Color textColor)
        {
            var p = _project(location);
            using var font = new Font(FontFamily.GenericSansSerif, 9);
            var size = _graphics.MeasureString(text, font);
            using var fill = new SolidBrush(dotColor);
            using var ink = new SolidBrush(textColor);
            _graphics.FillRectangle(fill, p.X - size.Width / 2, p.Y - size.Height / 2, size.Width, size.Height);
            _graphics.DrawString(text, font, ink, p.X - size.Width / 2, p.Y - size.Height / 2);
        }
    }
}
