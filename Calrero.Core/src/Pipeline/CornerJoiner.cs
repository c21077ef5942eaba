using System;
using System.Collections.Generic;
using Calrero.Core.Geometry;

namespace Calrero.Core.Pipeline
{
    /// <summary>
    /// Extends two chain segments until they meet at a corner.
    /// </summary>
    /// <remarks>
    /// Smoothing rounds everything off, so the chain's extensions (line into line,
    /// line into arc, arc into arc) come out as small arcs or gaps. This restores the
    /// corner as an intersection of the adjoining segments while preserving each
    /// segment's tangent direction at the join.
    /// </remarks>
    public static class CornerJoiner
    {
        /// <param name="approx">Smoothing's pick of the corner.</param>
        /// <param name="maxDist">
        /// Largest tolerated movement of the vertex from <paramref name="approx"/>, and
        /// of each segment's ends while extending or cutting it.
        /// </param>
        public static bool TryJoin(ref ChainSegment last, ref ChainSegment first,
            Vec2 approx, double maxDist, out Vec2 vertex)
        {
            // On every failed join the caller gets back the smoothing's corner, and both segments
            // are left as they were.
            vertex = approx;
            List<Vec2> cands = new List<Vec2>();

            if (last.IsLine && first.IsLine)
            {
                double den = last.T.Cross(first.T);
                // Parallel or nearly parallel lines have no usable intersection.
                if (Math.Abs(den) < 1e-9) return JoinFail(1);
                // Solves last.P + last.T·g = first.P + first.T·u for g by crossing both sides with
                // first.T, assuming unit tangents.
                double g = (first.P - last.P).Cross(first.T) / den;
                cands.Add(last.P + last.T * g);
            }
            else if (last.IsLine && !first.IsLine)
                LineCircle(last.P, last.T, first.Center, first.Radius, cands);
            else if (!last.IsLine && first.IsLine)
                LineCircle(first.P, first.T, last.Center, last.Radius, cands);
            else
                CircleCircle(last.Center, last.Radius, first.Center, first.Radius, cands);

            // Take the intersection closest to the smoothed corner.
            if (cands.Count == 0) return JoinFail(2);
            Vec2 best = cands[0];
            double bestDist = Vec2.Distance(best, approx);
            foreach (Vec2 c in cands)
            {
                double d = Vec2.Distance(c, approx);
                if (d < bestDist) { bestDist = d; best = c; }
            }
            // If the nearest intersection lies beyond maxDist, the segments do not meet near the
            // smoothed corner, so nothing is changed.
            if (bestDist > maxDist) return JoinFail(3);

            // Edits go to copies, and the ref arguments are written only after every check passes,
            // so a failed join never leaves a half-changed pair.
            ChainSegment a = last;
            ChainSegment b = first;

            // Extend segment A to the vertex.
            if (last.IsLine)
            {
                double l = last.T.Dot(best - last.P);
                // A vertex at or behind the line's start would give the segment a zero or negative
                // length.
                if (l <= 1e-6) return JoinFail(4);
                a.L = l;
            }
            else
            {
                double sweep = MathUtil.SignedAngle(last.P - last.Center, best - last.Center);
                // Flipping the sign for clockwise arcs measures the sweep in the arc's own running
                // direction. Wrapping it into [0, 2π) then turns a vertex just behind the start
                // into a near-full turn, and the length check below rejects that.
                if (last.Kappa < 0) sweep = -sweep;
                if (sweep < 0) sweep += MathUtil.Tau;
                double l = sweep * last.Radius;
                // The arc may grow by at most maxDist beyond its current length.
                if (l <= 1e-6 || l > last.L + maxDist) return JoinFail(5);
                a.L = l;
            }

            // Cut segment B from its start to the vertex.
            if (first.IsLine)
            {
                double cut = first.T.Dot(best - first.P);
                // The cut is measured from B's start, so a vertex ahead of the start shortens B
                // and one behind it lengthens B.
                double l = first.L - cut;
                if (l <= 1e-6) return JoinFail(6);
                b.P = best;
                b.L = l;
            }
            else
            {
                Vec2 cutPt = best;
                double sweep = MathUtil.SignedAngle(first.P - first.Center, cutPt - first.Center);
                // cutAngle runs in the arc's direction. This sweep is not wrapped, so a small
                // backward cut stays negative and extends B rather than becoming a near-full turn.
                double cutAngle = first.Kappa > 0 ? sweep : -sweep;
                double l = first.L - cutAngle * first.Radius;
                // A negative cut lengthens the arc backwards, and that growth is bounded by
                // maxDist.
                if (l <= 1e-6 || -cutAngle * first.Radius > maxDist) return JoinFail(7);
                b.P = cutPt;
                // Moving an arc's start also turns its start tangent, so the tangent is re-read at
                // the new start.
                b.T = first.TangentAt(cutAngle * first.Radius);
                b.L = l;
            }

            last = a;
            first = b;
            vertex = best;
            return true;
        }

        /// <summary>
        /// Reason codes: 1 parallel lines, 2 no intersection, 3 too far from the smoothed corner,
        /// 4–5 A cannot reach the vertex, 6–7 B cannot be cut to it.
        /// </summary>
        static bool JoinFail(int reason)
        {
            if (Diagnostics.Verbose) Diagnostics.Write("      sharp join rejected (" + reason + ")");
            return false;
        }

        static void LineCircle(Vec2 p, Vec2 t, Vec2 c, double r, List<Vec2> outPts)
        {
            // |p + t*s - c|^2 = r^2
            Vec2 d = p - c;
            double b = t.Dot(d);
            // Quarter discriminant of s² + 2bs + (|d|² − r²) = 0, which relies on t being unit
            // length. A tangent line (disc = 0) adds the same point twice.
            double disc = b * b - (d.LengthSquared - r * r);
            if (disc < 0) return;
            double s = Math.Sqrt(disc);
            outPts.Add(p + t * (-b + s));
            outPts.Add(p + t * (-b - s));
        }

        static void CircleCircle(Vec2 c1, double r1, Vec2 c2, double r2, List<Vec2> outPts)
        {
            Vec2 d = c2 - c1;
            double dist = d.Length;
            // Concentric circles, circles too far apart and one circle inside the other give no
            // points.
            if (dist < 1e-9 || dist > r1 + r2 || dist < Math.Abs(r1 - r2)) return;
            // a is the distance from c1 to the chord through both intersections. For example r1 =
            // r2 = 5 and dist = 6 give a = 3 and h = 4.
            double a = (r1 * r1 - r2 * r2 + dist * dist) / (2 * dist);
            double h2 = r1 * r1 - a * a;
            // Rounding can make h2 slightly negative when the circles just touch, so it is clamped
            // to zero.
            if (h2 < 0) h2 = 0;
            double h = Math.Sqrt(h2);
            Vec2 dir = d / dist;
            Vec2 mid = c1 + dir * a;
            Vec2 perp = dir.Perp;
            outPts.Add(mid + perp * h);
            outPts.Add(mid - perp * h);
        }
    }
}
