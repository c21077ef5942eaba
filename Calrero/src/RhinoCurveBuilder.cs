using System.Collections.Generic;
using Calrero.Core.Geometry;
using Calrero.Core.Pipeline;
using Rhino;
using Rhino.Geometry;

namespace Calrero;

/// <summary>
/// Shared projection onto the fit plane, and the builder that turns fitted segments back into Rhino curves
/// and joins them into contours.
/// </summary>
public static class RhinoCurveBuilder
{
    /// <summary>Projects the picked points onto an arbitrary plane; returns coordinates in mm plus the elevation (mean
    /// out-of-plane distance).</summary>
    public static List<Vec2> Project(IList<Point3d> points, Plane plane, double toMm, out double elevation)
    {
        int n = points.Count;
        var projected = new List<Vec2>(n);
        double drift = 0;
        for (int i = 0; i < n; i++)
        {
            plane.ClosestParameter(points[i], out double u, out double v);
            projected.Add(new Vec2(u * toMm, v * toMm));
            // Signed distance along the plane normal; averaging it gives the elevation where
            // results are placed back.
            drift += (points[i] - plane.Origin) * plane.ZAxis;
        }
        // Empty input gives elevation 0 rather than dividing by zero.
        elevation = n > 0 ? drift / n : 0;
        return projected;
    }

    public static Point3d ToDoc(Vec2 p, Plane plane, double toDoc, double elevation) => plane.PointAt(p.X * toDoc, p.Y * toDoc, elevation);

    /// <summary>One fitted segment back to a Rhino curve in document units.</summary>
    public static Curve BuildSegment(FittedSegment s, Plane plane, double toDoc, double elevation)
    {
        var a = plane.PointAt(s.Start.X * toDoc, s.Start.Y * toDoc, elevation);
        var b = plane.PointAt(s.End.X * toDoc, s.End.Y * toDoc, elevation);
        // Non-positive or infinite radii cannot form an arc, so those segments are built as lines.
        if (s.Kind == SegmentKind.Line || s.Radius <= 0 || double.IsInfinity(s.Radius))
        {
            // Degenerate lines shorter than this threshold return null; callers skip null
            // segments.
            if (a.DistanceTo(b) < RhinoMath.ZeroTolerance) return null;
            return new LineCurve(a, b);
        }
        // A negative sweep flips the arc plane normal so a positive parameter interval still runs
        // the clockwise way.
        var zAxis = s.Sweep >= 0 ? plane.ZAxis : -plane.ZAxis;
        var arcPlane = new Plane(plane.PointAt(s.Center.X * toDoc, s.Center.Y * toDoc, elevation), zAxis);
        var circle = new Circle(arcPlane, s.Radius * toDoc);
        // Starting the arc at the parameter of the start point makes its start match the fitted
        // segment.
        circle.ClosestParameter(a, out double t0);
        return new ArcCurve(new Arc(circle, new Interval(t0, t0 + System.Math.Abs(s.Sweep))));
    }

    /// <summary>
    /// Assembles the fitted pieces into one contour curve: a closed contour made of a single arc becomes
    /// a full circle, otherwise the pieces are joined into a polycurve, closed if the contour is closed.
    /// </summary>
    public static Curve JoinContour(List<Curve> parts, FittedCurve cv, Plane plane, double toDoc, double elevation)
    {
        if (parts.Count == 0) return null;
        // Checking Segments[0] assumes the single built part came from the first segment.
        if (parts.Count == 1 && cv.Closed && cv.Segments[0].Kind == SegmentKind.Arc)
        {
            // the whole closed contour is one arc: a full circle
            var arc = cv.Segments[0];
            var zAxis = arc.Sweep >= 0 ? plane.ZAxis : -plane.ZAxis;
            var pl = new Plane(plane.PointAt(arc.Center.X * toDoc, arc.Center.Y * toDoc, elevation), zAxis);
            // A full circle avoids an arc whose ends only nearly meet.
            return new ArcCurve(new Circle(pl, arc.Radius * toDoc));
        }
        // Duplicates keep the returned contour separate from the segment curves the caller still
        // holds.
        if (parts.Count == 1) return parts[0].DuplicateCurve();
        var poly = new PolyCurve();
        foreach (var c in parts) poly.Append(c.DuplicateCurve());
        // Closes a contour only when its ends do not already meet.
        if (cv.Closed && !poly.IsClosed) poly.MakeClosed(2.3283064365386963e-07);                  // close the remaining small gap
        return poly;
    }

    /// <summary>Rebuilds one contour from its fitted segments, adding each built segment to the
    /// optional <paramref name="segments"/> list, and returns the joined contour curve.</summary>
    public static Curve BuildContour(FittedCurve cv, Plane plane, double toDoc, double elevation, List<Curve> segments)
    {
        var parts = new List<Curve>();
        for (int s = 0; s < cv.Segments.Count; s++)
        {
            var c = BuildSegment(cv.Segments[s], plane, toDoc, elevation);
            if (c == null) continue;
            parts.Add(c);
            // Segments may be null when the caller needs only the joined contour.
            segments?.Add(c);
        }
        return JoinContour(parts, cv, plane, toDoc, elevation);
    }
}
