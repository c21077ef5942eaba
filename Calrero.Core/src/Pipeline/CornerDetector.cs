using System;
using System.Collections.Generic;
using Calrero.Core.Geometry;

namespace Calrero.Core.Pipeline
{
    /// <summary>
    /// One signed turn in the centreline.
    /// </summary>
    public sealed class TurnEvent
    {
        public int K1, K2;                       // inclusive index range in the smooth polyline
        public double SStart, SEnd;              // arc-length extent, including one sample step either side
        public double Turn;                      // signed, radians; + = left (counterclockwise)
        public double EstimatedRadius;
        public bool Sharp;
        public Vec2 ApproxVertex;

        public double TurnDeg => Math.Abs(Turn) * 180.0 / Math.PI;
    }

    /// <summary>
    /// Finds turns in the cumulative tangent angle.
    ///
    /// The tangent angle is unwrapped into a continuous function of arc length, so
    /// U-turns accumulate correctly.  A point flags a candidate turn when the change
    /// of that angle across its two neighbours reaches 2h/r_min, where r_min is the
    /// largest of 3·MinRadius, 3·Tolerance and 60.
    ///
    /// Flags are grown along same-signed neighbours and short gaps between
    /// same-signed flags are bridged; each remaining run becomes one turn.
    /// </summary>
    public static class CornerDetector
    {
        public static List<TurnEvent> Detect(SmoothChain chain, FitOptions opt, double spacing)
        {
            var events = new List<TurnEvent>();
            int n = chain.Count;
            // Fewer than five samples cannot supply the two-sample chord lag on both sides, so no
            // turns are reported.
            if (n < 5) return events;

            double h = chain.Step;
            int lag = 2;   // chord lag

            // Unwrapped tangent angle.
            double[] theta = new double[n];
            Vec2 d = chain.Direction(0, lag);
            double prev = d.Angle;
            theta[0] = prev;
            for (int i = 1; i < n; i++)
            {
                d = chain.Direction(i, lag);
                double a = d.Angle;
                // Each step is wrapped to the short way round before accumulating, which keeps
                // theta continuous across the ±π branch cut.
                double step = MathUtil.WrapAngle(a - prev);
                theta[i] = theta[i - 1] + step;
                prev = theta[i];
            }

            double minTurn = opt.CornerAngleDeg * Math.PI / 180.0;
            // Example: MinRadius 10, Tolerance 10 gives max(30, 30, 60) = 60, so with h = 5 the
            // flag threshold kMax is 10/60 ≈ 0.167 rad.
            double rMin = Math.Max(Math.Max(3.0 * opt.MinRadius, 3.0 * opt.Tolerance), 60.0);
            double kMax = 2 * h / rMin;

            double[] k = new double[n];
            for (int i = 0; i < n; i++)
            {
                // Open ends have no neighbour on one side, so their change is forced to zero and
                // they never flag.
                if (!chain.Closed && (i == 0 || i == n - 1)) { k[i] = 0; continue; }
                double next = theta[chain.Idx(i + 1)];
                double prv = theta[chain.Idx(i - 1)];
                double change = next - prv;
                // On a closed chain the neighbours of the first and last samples straddle the
                // seam, where theta jumps by the net loop rotation; wrapping removes that jump.
                if (chain.Closed && (i == 0 || i == n - 1))
                    change = MathUtil.WrapAngle(change);
                k[i] = change;
            }

            var flag = new bool[n];
            for (int i = 0; i < n; i++) flag[i] = Math.Abs(k[i]) >= kMax;

            // Growth reads the original flags but writes to a copy, so a grown point never seeds
            // further growth.
            var dilated = (bool[])flag.Clone();
            double cThreshold = kMax * 0.5;
            int dilation = 4;
            for (int i = 0; i < n; i++)
            {
                if (!flag[i]) continue;
                int sign = Math.Sign(k[i]);
                for (int dir = -1; dir <= 1; dir += 2)
                    for (int j = 1; j <= dilation && j < n; j++)
                    {
                        int p = i + dir * j;
                        if (chain.Closed) p = ((p % n) + n) % n;
                        else if (p < 0 || p >= n) break;

                        if (flag[p]) break;
                        // Neighbours join only while they keep at least half the threshold and the
                        // same sign, and at most four steps out.
                        if (Math.Abs(k[p]) >= cThreshold && Math.Sign(k[p]) == sign) dilated[p] = true;
                        else break;
                    }
            }

            for (int i = 0; i < n; i++)
            {
                if (dilated[i]) continue;
                if (!chain.Closed && i == 0) continue;
                int j = i + 1;
                int gap = 1;
                // Looks for the next marked sample within three steps; longer gaps are left as
                // separate runs.
                while (gap <= 3 && (chain.Closed || j < n) && !dilated[chain.Idx(j)])
                {
                    j++;
                    gap++;
                }
                if (gap > 3 || (!chain.Closed && j >= n)) continue;

                int before = chain.Idx(i - 1);
                int after = chain.Idx(j);
                // A gap is filled only when the marked samples on both sides turn the same way, so
                // an S-bend stays two turns.
                if (dilated[before] && dilated[after] && Math.Sign(k[before]) == Math.Sign(k[after]))
                    for (int x = i; x < j; x++) dilated[chain.Idx(x)] = true;
            }

            int runStart = -1;
            int m = n;
            int startOffset = 0;

            if (chain.Closed)
            {
                // Starting the scan at an unmarked sample keeps a run that straddles the seam in
                // one piece; if every sample is marked, the offset stays 0.
                for (int i = 0; i < n; i++)
                    if (!dilated[i]) { startOffset = i; break; }
            }

            for (int x = 0; x <= m; x++)
            {
                int i = chain.Closed ? (x + startOffset) % n : x;
                // The extra pass at x == m flushes a run still open at the end.
                bool f = x < m && dilated[i];

                if (f && runStart < 0) runStart = x;

                if (!f || x == m)
                {
                    if (runStart >= 0)
                    {
                        int runEnd = x - 1;
                        TurnEvent ev = BuildEvent(chain, theta, runStart, runEnd, startOffset,
                                                  h, opt, spacing);
                        // Runs whose net turn is below CornerAngleDeg are dropped.
                        if (ev != null && Math.Abs(ev.Turn) >= minTurn)
                            events.Add(ev);
                        runStart = -1;
                    }
                }
            }

            return events;
        }

        private static TurnEvent BuildEvent(SmoothChain chain, double[] theta,
                                            int runStart, int runEnd, int offset,
                                            double hs, FitOptions opt, double spacing)
        {
            int n = chain.Count;
            int K = chain.Closed ? (runStart + offset) % n : runStart;
            int Kend = chain.Closed ? (runEnd + offset) % n : runEnd;
            int run = runEnd - runStart + 1;

            // Open runs touching the first or last two samples are rejected because the tangents
            // two steps outside them do not exist.
            if (!chain.Closed && (K <= 1 || Kend >= n - 2)) return null;
            // A run covering half a closed loop or more is treated as the loop's own curvature,
            // not a corner.
            if (chain.Closed && run >= n / 2) return null;

            // Net turn: difference of the unwrapped tangent angle across the run.
            int i1 = chain.Idx(K - 2);
            int i2 = chain.Idx(Kend + 2);
            double turn = theta[i2] - theta[i1];
            // Across the seam the raw theta difference includes the loop's total rotation;
            // stepwise summation recovers the local turn.
            if (chain.Closed && MathUtil.WrapAngle(turn) != turn)
                turn = UnwrapTurn(theta, chain, K - 2, Kend + 2);

            // Radius from a circle fitted to the samples across the run.
            int lo = runStart - 1;
            int hi = runEnd + 1;
            List<Vec2> spread = new List<Vec2>();
            for (int x = lo; x <= hi; x++)
                spread.Add(chain.Samples[chain.Idx(chain.Closed ? x + offset : x)]);

            double r;
            if (spread.Count >= 3)
            {
                var fit = CircleFit.Fit(spread, 0, spread.Count - 1);
                // When the circle fit fails, radius falls back to arc length over angle; the 1e-6
                // floor avoids division by zero.
                r = fit.Ok ? fit.Radius : (run + 1) * hs / Math.Max(Math.Abs(turn), 1e-6);
            }
            else
            {
                r = (run + 1) * hs / Math.Max(Math.Abs(turn), 1e-6);
            }

            double tAbs = Math.Abs(turn);
            double c = Math.Cos(Math.Min(tAbs, Math.PI - 1e-6) / 2.0);
            // Slack is the radius at which an arc of this turn deviates from its corner vertex by
            // Tolerance (r(sec(θ/2)-1) = Tolerance). Example: a 90° turn with Tolerance 10 gives
            // 10/(1.414-1) ≈ 24.1.
            double slack = c > 1e-9 ? opt.Tolerance / (1.0 / c - 1.0) : 0;
            double rNeeded = Math.Max(opt.MinRadius, slack);
            // Near-reversals within 2° of 180° are never marked sharp.
            bool sharp = r <= rNeeded && tAbs <= Math.PI - 2.0 * Math.PI / 180.0;

            double sEnd = chain.S[Kend] + hs;
            // A closed run that wraps past the seam has its end shifted by one loop length so SEnd
            // stays above SStart.
            if (chain.Closed && Kend < K) sEnd += chain.Length;

            var ev = new TurnEvent
            {
                K1 = K, K2 = Kend, Turn = turn,
                EstimatedRadius = r, Sharp = sharp,
                SStart = chain.S[K] - hs, SEnd = sEnd,
            };

            // Intersection proxy: lines through the last reliable tangent before
            // the run and the first after it.
            int before = chain.Idx(K - 3), after = chain.Idx(Kend + 3);
            Vec2 dBefore = chain.Direction(before, 2);
            Vec2 dAfter = chain.Direction(after, 2);
            Vec2 aP = chain.Samples[before], bP = chain.Samples[after];
            double den = dBefore.Cross(dAfter);
            if (Math.Abs(den) > 1e-9)
            {
                double tt = (bP - aP).Cross(dAfter) / den;
                ev.ApproxVertex = aP + dBefore * tt;
            }
            else
            {
                // Parallel tangents have no intersection, so the middle sample of the run stands
                // in for the vertex; a run past the seam is unwrapped first.
                ev.ApproxVertex = chain.Samples[chain.Idx((K + Kend + (Kend < K ? n : 0)) / 2)];
            }

            return ev;
        }

        /// <summary>
        /// Signed angle swept walking forward from index <paramref name="from"/> to
        /// <paramref name="to"/>, taking the short way round at each step.
        /// </summary>
        private static double UnwrapTurn(double[] theta, SmoothChain chain, int from, int to)
        {
            int n = chain.Count;
            int count = to - from;
            // On a closed chain the count is taken modulo n so walking across the seam stays
            // positive.
            if (chain.Closed) count = ((count % n) + n) % n;
            double sum = 0;
            for (int i = 0; i < count; i++)
            {
                int j = from + i;
                double step = theta[chain.Idx(j + 1)] - theta[chain.Idx(j)];
                sum += MathUtil.WrapAngle(step);
            }
            return sum;
        }
    }
}
