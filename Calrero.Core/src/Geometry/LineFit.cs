using System;
using System.Collections.Generic;

namespace Calrero.Core.Geometry
{
    /// <summary>
    /// Total least squares line fit (principal axis through the centroid) over an
    /// index range of points, with per-span error statistics.
    /// </summary>
    public sealed class LineFit
    {
        public Vec2 Centroid;
        public Vec2 Direction;     // unit, along the run
        public double MaxDev;      // max perpendicular distance over the span
        public double Rms;
        public double TMin, TMax;  // extent along Direction (from centroid)
        public int First;
        public int Last;

        public int Count => Last - First + 1;
        public Vec2 Normal => Direction.Perp;

        /// <summary>Point at parameter t along Direction from the centroid.</summary>
        public Vec2 PointAt(double t) => Centroid + Direction * t;
        public Vec2 Start => PointAt(TMin);
        public Vec2 End => PointAt(TMax);
        public double Length => TMax - TMin;

        public double SignedDistance(Vec2 p) => Direction.Cross(p - Centroid);
        public double Distance(Vec2 p) => Math.Abs(SignedDistance(p));

        /// <summary>Along-line coordinate of p's projection, measured from the centroid.</summary>
        public double Param(Vec2 p) => Direction.Dot(p - Centroid);

        /// <summary>Perpendicular foot of p on the line.</summary>
        public Vec2 Project(Vec2 p) => PointAt(Param(p));

        /// <summary>Fit a line to points[first..last]. </summary>
        public static LineFit Fit(IReadOnlyList<Vec2> pts, int first, int last)
        {
            int n = last - first + 1;
            // This throws rather than returning a fit, so every caller must pass a span of at
            // least 2 points.
            if (n < 2) throw new ArgumentException("LineFit needs at least 2 points");

            double cx = 0, cy = 0;                    // centroid
            for (int i = first; i <= last; i++) { cx += pts[i].X; cy += pts[i].Y; }
            cx /= n; cy /= n;

            // covariance of the centered points
            double sxx = 0, sxy = 0, syy = 0;
            for (int i = first; i <= last; i++)
            {
                double dx = pts[i].X - cx, dy = pts[i].Y - cy;
                sxx += dx * dx; sxy += dx * dy; syy += dy * dy;
            }

            Vec2 dir;
            // When all points coincide, no axis exists and +X is used. MaxDev and Rms are then 0.
            if (sxx + syy <= 0) dir = new Vec2(1, 0);
            else dir = Vec2.FromAngle(0.5 * Math.Atan2(2 * sxy, sxx - syy));     // principal axis

            // Align direction with the run (first -> last), so the line is traced
            // in the same sense as the points.
            var run = pts[last] - pts[first];
            // If the first and last points coincide, as on a closed loop, the dot is 0 and the
            // axis sign is left as computed. The sign decides which way Primitive.ArcLengthBetween
            // counts.
            if (run.Dot(dir) < 0) dir = -dir;

            var fit = new LineFit { Centroid = new Vec2(cx, cy), Direction = dir, First = first, Last = last };
            fit.ComputeStats(pts);
            return fit;
        }

        public void ComputeStats(IReadOnlyList<Vec2> pts)
        {
            // The start values are always overwritten, since the span holds at least 2 points.
            double maxDev = 0, sumSq = 0, tMin = double.MaxValue, tMax = double.MinValue;
            for (int i = First; i <= Last; i++)
            {
                var v = pts[i] - Centroid;
                double alongV = Direction.Dot(v);                    // → Param (along-axis projection)
                // This is the distance to the infinite line, not to the Start..End span.
                double e = Math.Abs(Direction.Cross(v));             // → perpendicular distance (MaxDev/Rms)
                if (e > maxDev) maxDev = e;
                sumSq += e * e;
                if (alongV < tMin) tMin = alongV;
                if (alongV > tMax) tMax = alongV;
            }
            MaxDev = maxDev;
            // This is a population RMS: it divides by the point count.
            Rms = Math.Sqrt(sumSq / Count);
            TMin = tMin; TMax = tMax;
        }
    }
}
