// Stand-in for the CAD host's RhinoCommon API: views, display conduits and a drawing pipeline
// that records what is drawn (Rhino.Display).
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum PointStyle
    {
        Simple,
        ControlPoint,
        RoundSimple,
        RoundControlPoint,
        X
    }

    /// <summary>Stand-in only: one recorded Draw* call.</summary>
    public sealed class DrawCall
    {
        internal DrawCall(string method, object[] arguments)
        {
            Method = method;
            Arguments = arguments;
        }

        /// <summary>Name of the DisplayPipeline method, e.g. "DrawCurve".</summary>
        public string Method { get; }

        /// <summary>The arguments in order; collections are copied to arrays.</summary>
        public object[] Arguments { get; }

        public override string ToString() => Method + "(" + string.Join(", ", Arguments) + ")";
    }

    /// <summary>Draws nothing: records every call in <see cref="Calls"/>.</summary>
    public sealed class DisplayPipeline
    {
        readonly List<DrawCall> _calls = new List<DrawCall>();

        internal DisplayPipeline(RhinoViewport viewport)
        {
            Viewport = viewport;
        }

        public RhinoViewport Viewport { get; }

        /// <summary>Stand-in only: the Draw* calls of this redraw, in order.</summary>
        public IReadOnlyList<DrawCall> Calls => _calls;

        void Record(string method, params object[] args)
        {
            _calls.Add(new DrawCall(method, args));
        }

        public void DrawCurve(Curve curve, Color color, int thickness) => Record(nameof(DrawCurve), curve, color, thickness);

        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color) => Record(nameof(DrawPolyline), new List<Point3d>(polyline).ToArray(), color);

        public void DrawLine(Point3d from, Point3d to, Color color, int thickness) => Record(nameof(DrawLine), from, to, color, thickness);

        public void DrawLines(IEnumerable<Line> lines, Color color) => Record(nameof(DrawLines), new List<Line>(lines).ToArray(), color);

        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) => Record(nameof(DrawPoint), point, style, radius, color);

        public void DrawPoints(IEnumerable<Point3d> points, PointStyle style, int radius, Color color) => Record(nameof(DrawPoints), new List<Point3d>(points).ToArray(), style, radius, color);

        public void DrawPointCloud(PointCloud cloud, float size) => Record(nameof(DrawPointCloud), cloud, size);

        public void DrawDot(Point3d worldPosition, string text, Color dotColor, Color textColor) => Record(nameof(DrawDot), worldPosition, text, dotColor, textColor);

        public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height) => Record(nameof(Draw2dText), text, color, screenCoordinate, middleJustified, height);
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(RhinoDoc doc, RhinoViewport viewport, DisplayPipeline display)
        {
            RhinoDoc = doc;
            Viewport = viewport;
            Display = display;
        }

        public RhinoDoc RhinoDoc { get; }
        public RhinoViewport Viewport { get; }
        public DisplayPipeline Display { get; }
    }

    public class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        BoundingBox _box = BoundingBox.Empty;

        internal CalculateBoundingBoxEventArgs(RhinoDoc doc, RhinoViewport viewport, DisplayPipeline display)
            : base(doc, viewport, display)
        {
        }

        /// <summary>Stand-in only: union of the boxes included so far.</summary>
        public BoundingBox BoundingBox => _box;

        public void IncludeBoundingBox(BoundingBox box)
        {
            _box.Union(box);
        }
    }

    /// <summary>Draws in every view of every document while enabled.</summary>
    public abstract class DisplayConduit
    {
        static readonly object s_lock = new object();
        static readonly List<DisplayConduit> s_enabled = new List<DisplayConduit>();

        public bool Enabled
        {
            get
            {
                lock (s_lock)
                {
                    return s_enabled.Contains(this);
                }
            }
            set
            {
                lock (s_lock)
                {
                    s_enabled.Remove(this);
                    if (value)
                    {
                        s_enabled.Add(this);
                    }
                }
            }
        }

        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
        }

        protected virtual void PostDrawObjects(DrawEventArgs e)
        {
        }

        internal static DisplayConduit[] EnabledConduits()
        {
            lock (s_lock)
            {
                return s_enabled.ToArray();
            }
        }

        internal void RaiseCalculateBoundingBox(CalculateBoundingBoxEventArgs e) => CalculateBoundingBox(e);

        internal void RaisePostDrawObjects(DrawEventArgs e) => PostDrawObjects(e);
    }

    public sealed class RhinoViewport
    {
        Plane _cplane = Plane.WorldXY;

        /// <summary>Client size in pixels; settable by the host.</summary>
        public Size Size { get; set; } = new Size(800, 600);

        /// <summary>
        /// Always World XY in this stub, because the viewport offers no way to set another plane,
        /// unlike Rhino, where the construction plane can be changed.
        /// </summary>
        public Plane ConstructionPlane() => _cplane;

        /// <summary>
        /// Checks only that the box is valid: unlike Rhino, which zooms the view to fit the box,
        /// this stub leaves the viewport unchanged and returns true for any valid box.
        /// </summary>
        public bool ZoomBoundingBox(BoundingBox box)
        {
            if (!box.IsValid)
            {
                return false;
            }
            return true;
        }
    }

    public sealed class RhinoView
    {
        internal RhinoView(RhinoDoc doc)
        {
            Document = doc;
        }

        public RhinoDoc Document { get; }
        public RhinoViewport ActiveViewport { get; } = new RhinoViewport();

        /// <summary>Stand-in only: what the last redraw drew.</summary>
        public DisplayPipeline LastPipeline { get; private set; }

        /// <summary>Stand-in only: the box the conduits asked for in the last redraw.</summary>
        public BoundingBox LastBoundingBox { get; private set; } = BoundingBox.Empty;

        /// <summary>Asks every enabled conduit for its box, then lets it draw into a new recording pipeline.</summary>
        public void Redraw()
        {
            // Only the bounding-box and post-draw-objects channels are raised here, while Rhino's
            // display pipeline raises more conduit channels, such as DrawForeground and
            // DrawOverlay.
            var pipeline = new DisplayPipeline(ActiveViewport);
            DisplayConduit[] conduits = DisplayConduit.EnabledConduits();
            var bbox = new CalculateBoundingBoxEventArgs(Document, ActiveViewport, pipeline);
            foreach (DisplayConduit c in conduits)
            {
                c.RaiseCalculateBoundingBox(bbox);
            }
            var draw = new DrawEventArgs(Document, ActiveViewport, pipeline);
            foreach (DisplayConduit c in conduits)
            {
                c.RaisePostDrawObjects(draw);
            }
            LastBoundingBox = bbox.BoundingBox;
            LastPipeline = pipeline;
        }
    }
}
