/*
 * Rounds the corner between two fitted segments with a tangent arc of a chosen radius. Build
 * offsets both segments by the radius on the turn side and intersects the offsets to find the arc
 * centre. It then trims both segments back to the tangent points and checks that the arc meets
 * both tangents. TryBuild runs Build at one radius. TryFit searches radii with a coarse log-spaced
 * scan and then a golden-section refinement, scoring each radius by MaxDeviation of the given
 * points from the three resulting segments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Calrero.Core.Geometry;

namespace Calrero.Core.Pipeline
{
    /// <summary>
    /// Given the last arc of one corner group, the first arc of the next, and any
    /// points that lie between them, build a fillet that replaces those points so
    /// the corner is fitted as one governed curve.
    /// </summary>
    public static class CornerFillet
    {
        /// <summary>
        /// Largest distance from any of the points to the nearest of the given segments.
        /// </summary>
        public static double MaxDeviation(IReadOnlyList<Vec2> pts, params ChainSegment[] segs)
        {
            // With no points the result is 0; with no segments every point's best distance stays
            // double.MaxValue.
            double worst = 0;
            foreach (Vec2 p in pts)
            {
                double best = double.MaxValue;
                foreach (ChainSegment s in segs)
                {
                    double dist = s.Distance(p);
                    if (dist < best) best = dist;
                }
                if (best > worst) worst = best;
            }
            return worst;
        }

        public static bool TryFit(ChainSegment last, ChainSegment first,
                                  IReadOnlyList<Vec2> pts, Vec2 approxVertex,
                                  double spacing, double radiusHint,
                                  out ChainSegment lastTrimmed,
                                  out ChainSegment fillet,
                                  out ChainSegment firstTrimmed,
                                  out double maxDev)
        {
            lastTrimmed = last;
            firstTrimmed = first;
            fillet = new ChainSegment();
            maxDev = double.MaxValue;

            // Net rotation over the whole corner decides which flank the fillet
            // arc sits on.
            int turn = Math.Sign(last.EndTangent.Cross(first.T));
            // The end tangent of last against the start tangent of first decides the side. If
            // those are parallel, the outer tangents are tried, and a zero both ways leaves no
            // side for the arc.
            if (turn == 0) turn = Math.Sign(last.T.Cross(first.EndTangent));
            if (turn == 0) return false;

            double floor = Math.Max(0.05 * spacing, 1e-3);
            // The ceiling grows with the hint, the spacing and both segment lengths, and is at
            // least ten times the floor.
            double ceil = Math.Max(floor * 10.0, 4.0 * radiusHint + 10.0 * spacing + last.L + first.L);

            double best = -1;
            const int coarse = 48;
            double[] rs = new double[coarse], ws = new double[coarse];
            for (int i = 0; i < coarse; i++)
            {
                // Radii are spaced geometrically from floor to ceil: with floor 1 and ceil 1000,
                // each step multiplies by 1000^(1/47), about 1.158.
                rs[i] = floor * Math.Pow(ceil / floor, i / (double)(coarse - 1));
                if (Build(last, first, rs[i], turn, approxVertex,
                    out ChainSegment l, out ChainSegment f, out ChainSegment t))
                {
                    ws[i] = MaxDeviation(pts, l, f, t);
                    // Only a strictly smaller deviation replaces the best, so on ties the smaller
                    // radius, which is scanned first, is kept.
                    if (best < 0 || ws[i] < maxDev)
                    {
                        maxDev = ws[i];
                        best = rs[i];
                        lastTrimmed = l;
                        fillet = f;
                        firstTrimmed = t;
                    }
                }
                else
                {
                    ws[i] = double.NaN;
                }
            }
            if (best < 0) return false;

            int bracket = Array.IndexOf(rs, best);
            // The search interval runs between the coarse neighbours of the best radius; where a
            // neighbour is missing or was marked NaN, 0.7 or 1.4 times the best radius is used.
            double lo = bracket > 0 && !double.IsNaN(ws[bracket - 1]) ? rs[bracket - 1] : best * 0.7;
            double hi = bracket < coarse - 1 && !double.IsNaN(ws[bracket + 1]) ? rs[bracket + 1] : best * 1.4;

            double a = lo, b = hi;
            double c = b - 0.6180339887 * (b - a), d = a + 0.6180339887 * (b - a);
            double fc = Eval(last, first, c, turn, approxVertex, pts);
            double fd = Eval(last, first, d, turn, approxVertex, pts);
            // Each golden-section step drops the worse side and reuses one evaluation; 24 steps
            // shrink the interval to about 0.618^24, near 1e-5, of its width.
            for (int it = 0; it < 24; it++)
            {
                if (fc < fd) { b = d; d = c; fd = fc; c = b - 0.6180339887 * (b - a); fc = Eval(last, first, c, turn, approxVertex, pts); }
                else { a = c; c = d; fc = fd; d = a + 0.6180339887 * (b - a); fd = Eval(last, first, d, turn, approxVertex, pts); }
            }
            double refined = fc < fd ? c : d;
            double refinedDev = Math.Min(fc, fd);
            // The refined radius replaces the coarse result only if it deviates strictly less and
            // rebuilds, so TryFit never returns a worse fit than the scan found.
            if (refinedDev < maxDev && Build(last, first, refined, turn, approxVertex,
                out ChainSegment l2, out ChainSegment f2, out ChainSegment t2))
            {
                maxDev = refinedDev;
                lastTrimmed = l2;
                fillet = f2;
                firstTrimmed = t2;
            }

            return true;
        }

        public static bool TryBuild(ChainSegment last, ChainSegment first,
                                    IReadOnlyList<Vec2> pts, Vec2 approxVertex,
                                    double radius,
                                    out ChainSegment lastTrimmed,
                                    out ChainSegment fillet,
                                    out ChainSegment firstTrimmed,
                                    out double maxDev)
        {
            lastTrimmed = last;
            firstTrimmed = first;
            fillet = new ChainSegment();
            maxDev = double.MaxValue;

            int turn = Math.Sign(last.EndTangent.Cross(first.T));
            if (turn == 0) turn = Math.Sign(last.T.Cross(first.EndTangent));
            if (turn == 0 || !(radius > 0)) return false;

            if (!Build(last, first, radius, turn, approxVertex,
                out lastTrimmed, out fillet, out firstTrimmed))
                return false;

            maxDev = MaxDeviation(pts, lastTrimmed, fillet, firstTrimmed);
            return true;
        }

        private static double Eval(ChainSegment last, ChainSegment first, double r,
                                   int turn, Vec2 approx, IReadOnlyList<Vec2> pts)
        {
            // A failed build scores double.MaxValue so the golden search moves away from that
            // radius.
            if (!Build(last, first, r, turn, approx, out ChainSegment l, out ChainSegment f,
                out ChainSegment t))
                return double.MaxValue;
            return MaxDeviation(pts, l, f, t);
        }

        public static bool Build(ChainSegment last, ChainSegment first, double r, int turn,
                                 Vec2 approx,
                                 out ChainSegment lastTrimmed, out ChainSegment fillet,
                                 out ChainSegment firstTrimmed)
        {
            lastTrimmed = last;
            firstTrimmed = first;
            fillet = new ChainSegment();

            if (!(r > 0)) return Fail(1, r);

            // Offsetting each segment by r on the turn side gives the centres of circles of radius
            // r tangent to it; the fillet centre is where the two offsets meet.
            double offset = turn * r;          // signed: same-side offset by r

            var candidates = new List<Vec2>();

            if (last.IsLine && first.IsLine)
            {
                Vec2 pL = last.P + last.T.Perp * offset;
                Vec2 pF = first.P + first.T.Perp * offset;
                double den = last.T.Cross(first.T);
                if (Math.Abs(den) < 1e-12) return Fail(2, r);
                double t = (pF - pL).Cross(first.T) / den;
                candidates.Add(pL + last.T * t);
            }
            else if (last.IsLine)
            {
                if (!OffsetCircle(first, offset, out Vec2 c, out double cr))
                    return Fail(3, r);
                Vec2 pL = last.P + last.T.Perp * offset;
                LineCircle(pL, last.T, c, cr, candidates);
            }
            else if (first.IsLine)
            {
                if (!OffsetCircle(last, offset, out Vec2 c, out double cr))
                    return Fail(4, r);
                Vec2 pF = first.P + first.T.Perp * offset;
                LineCircle(pF, first.T, c, cr, candidates);
            }
            else
            {
                if (!OffsetCircle(last, offset, out Vec2 c1, out double r1))
                    return Fail(5, r);
                if (!OffsetCircle(first, offset, out Vec2 c2, out double r2))
                    return Fail(5, r);
                CircleCircle(c1, r1, c2, r2, candidates);
            }

            if (candidates.Count == 0) return Fail(6, r);

            // Centre = offset-intersection nearest the detector's vertex estimate.
            Vec2 centre = candidates[0];
            double bestV = Vec2.Distance(centre, approx);
            foreach (Vec2 cand in candidates)
            {
                double v = Vec2.Distance(cand, approx);
                if (v < bestV) { bestV = v; centre = cand; }
            }

            Vec2 e = Foot(last, centre);
            Vec2 g = Foot(first, centre);

            double sLast = last.ParamAlongSigned(e);
            double sFirst = first.ParamAlongSigned(g);
            // The tangent point must leave a positive length of last before it and of first after
            // it, otherwise a trimmed segment would vanish or reverse.
            if (sLast <= 1e-6 || first.L - sFirst <= 1e-6) return Fail(7, r);
            if (!last.IsLine && sLast > last.L + Math.PI * last.Radius) return Fail(8, r);

            Vec2 tanLast = last.TangentAt(sLast);
            Vec2 tanFirst = first.TangentAt(sFirst);

            double sweep = MathUtil.SignedAngle(e - centre, g - centre);
            // The sweep is flipped for right turns so it is measured in the direction of travel,
            // and a negative value is moved up by one full turn. Fillets sweeping more than about
            // 180 degrees, or none at all, are rejected.
            double inSweep = turn > 0 ? sweep : -sweep;
            if (inSweep < 0) inSweep += MathUtil.Tau;
            if (inSweep > Math.PI + 1e-3 || inSweep < 1e-9) return Fail(9, r);

            fillet = new ChainSegment(e, tanLast, turn / r, inSweep * r);
            // The fillet's end tangent must match first's tangent at g to within about 0.8
            // degrees, which is cosine 0.9999.
            if (fillet.EndTangent.Dot(tanFirst) < 0.9999) return Fail(10, r);

            // last keeps its start and is cut at the tangent point e; first now starts at g with
            // what remains of its length.
            lastTrimmed = new ChainSegment(last.P, last.T, last.Kappa, sLast);
            firstTrimmed = new ChainSegment(g, tanFirst, first.Kappa, first.L - sFirst);
            return true;
        }

        private static bool Fail(int reason, double r)
        {
            // Returns false in every case so callers can write return Fail(code, r); the code says
            // which check rejected radius r.
            if (Diagnostics.Verbose)
                Diagnostics.Write(string.Format(CultureInfo.InvariantCulture, "      fillet r={0:F2} rejected ({1})", r, reason));
            return false;
        }

        private static bool OffsetCircle(ChainSegment s, double d, out Vec2 centre, out double radius)
        {
            centre = s.Center;
            // An arc curving the same way as the turn shrinks by r, and one curving the other way
            // grows: radius 50, positive Kappa, turn +1 and r 10 give 40.
            radius = s.Radius - d * Math.Sign(s.Kappa);
            return radius > 1e-9;
        }

        private static Vec2 Foot(ChainSegment s, Vec2 q)
        {
            // A line's foot is the projection onto its infinite extension, and an arc's is the
            // radial projection onto its full circle; a point at the centre returns the arc start.
            if (s.IsLine)
                return s.P + s.T * s.T.Dot(q - s.P);

            Vec2 c = s.Center;
            Vec2 v = q - c;
            double lv = v.Length;
            if (lv < 1e-12) return s.P;
            return c + v * (s.Radius / lv);
        }

        private static void LineCircle(Vec2 p, Vec2 t, Vec2 c, double r, List<Vec2> outPts)
        {
            Vec2 pc = p - c;
            double b = t.Dot(pc);
            double cterm = pc.LengthSquared - r * r;
            // Solves |p + t·u − c|² = r² for u with t taken as unit: p=(0,0), t=(1,0), c=(5,0),
            // r=3 give b=−5, disc=9 and the points (8,0) and (2,0).
            double disc = b * b - cterm;
            if (disc < 0) return;
            double s = Math.Sqrt(disc);
            outPts.Add(p + t * (-b + s));
            outPts.Add(p + t * (-b - s));
        }

        private static void CircleCircle(Vec2 c1, double r1, Vec2 c2, double r2, List<Vec2> outPts)
        {
            Vec2 d = c2 - c1;
            double dist = d.Length;
            // Concentric, separated or nested circles have no crossing. a is the distance from c1
            // to the chord midpoint: with r1=r2=5 and centres 8 apart, a=4 and h=3.
            if (dist < 1e-9 || dist > r1 + r2 || dist < Math.Abs(r1 - r2)) return;
            double a = (r1 * r1 - r2 * r2 + dist * dist) / (2 * dist);
            double h2 = r1 * r1 - a * a;
            if (h2 < 0) h2 = 0;
            double h = Math.Sqrt(h2);
            Vec2 u = d / dist;
            Vec2 m = c1 + u * a;
            outPts.Add(m + u.Perp * h);
            outPts.Add(m - u.Perp * h);
        }
    }
}
