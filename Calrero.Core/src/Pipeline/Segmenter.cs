using System;
using System.Collections.Generic;
using Calrero.Core.Geometry;

namespace Calrero.Core.Pipeline
{
    /// <summary>
    /// Turns an ordered chain into a sequence of fitted primitives (lines and
    /// circular arcs), each within a known error of its points.
    ///
    /// Greedy: from each start, find how far a line fits within tol and how far
    /// a circle fits; the circle is taken only when it reaches clearly further.
    /// A too-short tail is absorbed into the current primitive when that still
    /// fits. RelaxJoints can afterwards shift the boundaries between neighbours.
    /// </summary>
    public static class Segmenter
    {
        /// <param name="tol">max allowed distance of a point from its primitive (mm).</param>
        /// <param name="minPts">minimum primitive length (segments that would be shorter extend).</param>
        /// <param name="maxSegments">safety cap.</param>
        public static List<Primitive> Segment(IReadOnlyList<Vec2> pts, double tol, int minPts, int maxSegments)
            => Segment(pts, tol, minPts, maxSegments, out _);

        /// <param name="capped">
        /// True when the loop stopped because maxSegments was reached BEFORE
        /// covering the chain. The last primitive is then refit to reach the
        /// chain end regardless, so callers must treat a capped result as a
        /// failed fit, never a clean one.
        /// </param>
        public static List<Primitive> Segment(IReadOnlyList<Vec2> pts, double tol, int minPts,
                                              int maxSegments, out bool capped)
        {
            int n = pts.Count;
            var prims = new List<Primitive>();
            capped = false;
            // An empty or one-point chain gives no primitives, and capped stays false. LineFit
            // would throw on a single point.
            if (n < 2) return prims;

            int i = 0;
            while (i < n - 1 && prims.Count < maxSegments)
            {
                // Cancellation is checked on the first pass and then every 16 primitives.
                if ((prims.Count & 15) == 0) FitContext.ThrowIfCancelled();

                // Reach never returns less than i + 1, so every primitive holds at least 2 points.
                int Lmax = Math.Min(n - 1, Reach(pts, i, n - 1, tol, true));
                // honour minimum primitive length where the data allows
                Lmax = Math.Max(Lmax, Math.Min(i + minPts - 1, n - 1));
                // how far a circle from the same start reaches
                int reachEnd = Lmax;
                // The circle search starts at the line's reach, and at 3 points or more, so
                // reachEnd is never below Lmax.
                if (n - 1 > Lmax && Lmax - i + 1 >= 2)
                {
                    reachEnd = Reach(pts, i, n - 1, tol, false, Math.Max(Lmax, i + 2));
                }
                // a circle is taken only if it reaches clearly further than the line
                bool useCircle = reachEnd >= Lmax + Math.Max(2, minPts / 2);
                int best = useCircle ? reachEnd : Lmax;

                // absorb a too-short tail so no tiny orphan primitive remains
                if ((n - 1) - best > 0 && (n - 1) - best < minPts)
                {
                    double tailMaxDev = Primitive.Fit(pts, i, n - 1, true).MaxDev;
                    if (tailMaxDev <= tol)
                    {
                        best = n - 1;
                        useCircle = false;
                    }
                    else if (n - 1 - i >= 3)
                    {
                        var circ = Primitive.Fit(pts, i, n - 1, false);
                        if (!circ.IsLine && circ.MaxDev <= tol)
                        {
                            best = n - 1;
                            useCircle = true;
                        }
                    }
                }

                // Even when a circle is chosen, Fit returns a line if the circle turns out
                // degenerate.
                var prim = Primitive.Fit(pts, i, best, line: !useCircle);
                prims.Add(prim);
                i = best + 1;
                // a single leftover last point is absorbed into the previous primitive
                if(i == (n-1)) {
                    var p = prims[prims.Count-1];
                    prims[prims.Count-1] = Primitive.Fit(pts, p.A, n - 1, p.IsLine);
                    i = n;
                }
            }

            // Reached with i < n only when maxSegments stopped the loop. i == n means the chain is
            // covered.
            if (i < n && prims.Count > 0)
            {
                capped = true;                         // chain NOT covered
                var last = prims[prims.Count - 1];     // refit last to end of the chain anyway
                prims[prims.Count - 1] = Primitive.Fit(pts, last.A, n - 1, last.IsLine);
            }

            return prims;
        }

        /// <summary>
        /// The largest index L in [lo, last] such that points[a..L] fits within tol
        /// as a line (or circle): exponential search followed by a binary search.
        /// lo defaults to a + 1 and is raised to the kind's minimum span (2 points
        /// for a line, 3 for a circle). If even that span does not fit, lo is returned.
        /// </summary>
        private static int Reach(IReadOnlyList<Vec2> pts, int a, int last, double tol, bool line, int lo = -1)
        {
            if (lo < 0) lo = a + 1;
            int minPtsLocal = line ? 2 : 3;
            if (lo < a + minPtsLocal - 1) lo = a + minPtsLocal - 1;
            // A minimum span past last returns last, for example a circle probe with only two
            // points left.
            if (lo > last) return Math.Min(lo, last);
            if (!Feasible(pts, a, lo, tol, line)) return lo;    // not even the minimum span fits

            // Exponential search: probe with doubling steps until a probe fails.
            int step = 4;

            int lastFeasible = lo;
            int hi = last;
            while (true)
            {
                int probe = Math.Min(lastFeasible + step, last);
                if (probe == lastFeasible) break;

                if (!Feasible(pts, a, probe, tol, line))
                {
                    hi = probe - 1;        // the break lies below the failed probe
                    break;
                }

                lastFeasible = probe;
                if (lastFeasible == last) return lastFeasible;
                step *= 2;
            }

            // Binary search between the last feasible probe and the failed one.
            int lo2 = lastFeasible, hi2 = hi;
            while (lo2 < hi2)
            {
                // Rounding mid up keeps the loop moving. With hi2 = lo2 + 1, rounding down would
                // give mid = lo2 forever.
                int mid = (lo2 + hi2 + 1) >> 1;
                if (Feasible(pts, a, mid, tol, line)) lo2 = mid;
                else hi2 = mid - 1;
            }

            return lo2;
		}

        /// <summary>True when points[a..b] fit as a line (or a valid circle) within tol.</summary>
        private static bool Feasible(IReadOnlyList<Vec2> pts, int a, int b, double tol, bool line)
        {
            if (line) return LineFit.Fit(pts, a, b).MaxDev <= tol;
            var cf = CircleFit.Fit(pts, a, b);
            return cf.Ok && cf.MaxDev <= tol;
        }

        /// <summary>
        /// Local relaxation of primitive boundaries. For each adjacent pair, search
        /// a small window of candidate boundary positions for the one minimising the
        /// worse of the two fit errors (plus half the worse RMS); repeats until a
        /// pass moves nothing or the pass limit is reached.
        /// </summary>
        public static void RelaxJoints(IReadOnlyList<Vec2> pts, List<Primitive> prims, int window, int minPts, int passes)
        {
            for (int pass = 0; pass < passes; pass++)
            {
                bool moved = false;
                for (int k = 0; k + 1 < prims.Count; k++)
                {
                    var a = prims[k];
                    var b = prims[k + 1];
                    // This relies on Segment leaving adjacent primitives with no gap or overlap.
                    int boundary = a.B;   // currently a.B == b.A - 1
                    // This keeps at least minPts points on each side: a gets a.A..m and b gets
                    // m+1..b.B.
                    int lo = Math.Max(a.A + minPts - 1, boundary - window);
                    int hi = Math.Min(b.B - minPts, boundary + window);
                    // It also keeps at least 2 points for a line and 3 for a circle, whatever
                    // minPts is.
                    if (a.IsLine) lo = Math.Max(lo, a.A + 1); else lo = Math.Max(lo, a.A + 2);
                    if (b.IsLine) hi = Math.Min(hi, b.B - 2); else hi = Math.Min(hi, b.B - 3);
                    // A window with one candidate or none is skipped.
                    if (lo >= hi) continue;

                    // For example, MaxDev 0.04 and 0.06 with Rms 0.02 and 0.03 scores 0.06 + 0.015
                    // = 0.075.
                    double best = Math.Max(a.MaxDev, b.MaxDev) + Math.Max(a.Rms, b.Rms) * 0.5;
                    int bestBoundary = boundary;
                    Primitive bestA = a, bestB = b;

                    for (int m = lo; m <= hi; m++)
                    {
                        if (m == boundary) continue;
                        // Kinds are kept, but a circle that becomes degenerate comes back from Fit
                        // as a line.
                        var pa = Primitive.Fit(pts, a.A, m, a.IsLine);
                        var pb = Primitive.Fit(pts, m + 1, b.B, b.IsLine);
                        double score = Math.Max(pa.MaxDev, pb.MaxDev) + Math.Max(pa.Rms, pb.Rms) * 0.5;
                        // The 1e-12 margin stops rounding noise from moving a boundary. New fits
                        // are not rechecked against tol; only the score must drop.
                        if (score < best - 1e-12)
                        {
                            best = score; bestBoundary = m; bestA = pa; bestB = pb;
                        }
                    }

                    if (bestBoundary != boundary)
                    {
                        prims[k] = bestA;
                        prims[k + 1] = bestB;
                        moved = true;
                    }
                }
                if (!moved) break;
            }
        }
    }
}
