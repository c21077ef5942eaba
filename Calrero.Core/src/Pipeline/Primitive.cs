using System.Collections.Generic;
using Calrero.Core.Geometry;

namespace Calrero.Core.Pipeline
{
    /// <summary>
    /// One fitted primitive over a contiguous point run [A,B]: either a line or a circle.
    /// </summary>
    public sealed class Primitive
    {
        public int A;
        public int B;               // inclusive indices into the chain
        public bool IsLine;
        public LineFit Line;        // valid if IsLine
        public CircleFit Circle;    // valid if !IsLine

        public int Count => B - A + 1;
        public double MaxDev => IsLine ? Line.MaxDev : Circle.MaxDev;
        public double Rms => IsLine ? Line.Rms : Circle.Rms;

        /// <summary>Signed curvature (1/R) of a circle; 0 for a line.</summary>
        public double Kappa => IsLine ? 0.0 : Circle.Kappa;

        /// <summary>
        /// A line has no finite radius, so callers get positive infinity rather than a division by
        /// zero curvature.
        /// </summary>
        public double Radius => IsLine ? double.PositiveInfinity : Circle.Radius;

        public Vec2 Project(Vec2 p) => IsLine ? Line.Project(p) : Circle.Project(p);
        public Vec2 TangentAt(Vec2 p) => IsLine ? Line.Direction : Circle.TangentAt(p);
        public double Distance(Vec2 p) => IsLine ? Line.Distance(p) : Circle.Distance(p);

        /// <summary>
        /// Length from a to b measured along the primitive: the projection of b - a
        /// on the direction for a line; for a circle, the angle swept about the
        /// fitted centre in travel direction times the radius.
        /// </summary>
        public double ArcLengthBetween(Vec2 a, Vec2 b)
        {
            // The result is negative when b lies behind a along Direction, which LineFit aligned
            // with the point run.
            if (IsLine) return Line.Direction.Dot(b - a);
            var u = a - Circle.Center;
            var v = b - Circle.Center;
            double sweep = MathUtil.SignedAngle(u, v);
            // Flip so the angle is measured in the circle's travel direction, then wrap it into
            // [0, 2π).
            if (Circle.Sweep < 0) sweep = -sweep;
            if (sweep < 0) sweep += MathUtil.Tau;
            // A b lying just behind a because of noise would wrap to almost a full turn. A sweep
            // of 0.95 of a turn or more counts as zero length instead.
            if (sweep > 0.95 * MathUtil.Tau) sweep = 0;     // nearly a full turn — treat as no span
            return sweep * Circle.Radius;
        }

        public static Primitive Fit(IReadOnlyList<Vec2> pts, int a, int b, bool line)
        {
            var p = new Primitive { A = a, B = b, IsLine = line };
            if (line)
            {
                p.Line = LineFit.Fit(pts, a, b);
            }
            else
            {
                p.Circle = CircleFit.Fit(pts, a, b);
                if (!p.Circle.Ok)
                {
                    // Callers must check IsLine afterwards. A circle request with fewer than 3
                    // points, or with a degenerate fit, comes back as a line.
                    p.IsLine = true;                       // degenerate — fall back to a line
                    p.Line = LineFit.Fit(pts, a, b);
                }
            }
            return p;
        }

        /// <summary>
        /// Fit one primitive to the whole run and keep it as a LINE unless the line
        /// exceeds tol and a CIRCLE both exists AND has a strictly smaller MaxDev.
        /// </summary>
        public static Primitive FitBest(IReadOnlyList<Vec2> pts, int a, int b, double tol)
        {
            var asLine = Fit(pts, a, b, true);
            // A run of fewer than 3 points can never yield a circle, so the line is returned even
            // when it exceeds tol.
            if (asLine.MaxDev <= tol || b - a + 1 < 3) return asLine;       // already exact, or no circle possible
            var asCircle = Fit(pts, a, b, false);
            if (asCircle.IsLine) return asLine;                             // degenerate → fell back to a line
            // A tie keeps the line.
            return asCircle.MaxDev < asLine.MaxDev ? asCircle : asLine;
        }
    }
}
