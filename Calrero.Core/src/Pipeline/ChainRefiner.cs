using System;
using System.Collections.Generic;
using Calrero.Core.Geometry;

namespace Calrero.Core.Pipeline
{
    /// <summary>
    /// Levenberg–Marquardt least-squares refinement of the chain model against the
    /// original points, plus the closure equations that make the chain end on itself.
    /// 
    /// The parameter count is small (3 + a few per segment), so a dense finite-difference
    /// Jacobian and a small dense normal-equations solve is the whole algorithm.
    /// 
    /// Residuals:
    ///  - signed distance of each point to its assigned segment (the real fit);
    ///  - how far each point lies outside its segment's extent, so points do not drift
    ///    across junctions;
    ///  - closed chains: end position minus start position, end heading minus start heading;
    ///  - open chains: the first point's position along the first segment.
    /// </summary>
    public sealed class ChainRefiner
    {
        public IReadOnlyList<Vec2> Points;
        public ChainModel Model;
        /// <summary>
        /// Assign gives each point's segment index and is changed in place by AdjustBoundaries.
        /// </summary>
        public int[] Assign;
        public double[] Weights;       // per-point; null = uniform
        /// <summary>
        /// Sign restriction on curvature: positive keeps every fitted curvature
        /// non-negative, negative keeps it non-positive, zero leaves it free.
        /// </summary>
        public int SignClamp;

        /// <summary>Distance of every point to its assigned segment after refinement.</summary>
        public double[] LastDistances;
        public double LastMaxDistance;
        public double LastCost;
        public int Iterations;          // Jacobians evaluated, for diagnostics

        public double MinLength = 0.001;
        public double MaxLength = double.MaxValue;
        public int MaxIterations = 60;

        public double ClosurePosWeight = 1000.0;
        public double ClosureAngWeight = 1e6;

        public ChainRefiner(IReadOnlyList<Vec2> points, ChainModel model, int[] assign)
        {
            Points = points;
            Model = model;
            Assign = assign;
        }

        // parameter layout: [P0.x, P0.y, Phi0, per-segment (kappa if curve, arc-length), ...]
        int[] _paramSeg;        // segment index for each parameter, or -1 for global
        bool[] _paramIsKappa;

        void BuildParamMap()
        {
            List<int> ps = new System.Collections.Generic.List<int> { -1, -1, -1 };
            List<bool> pk = new List<bool> { false, false, false };
            for (int i = 0; i < Model.Count; i++)
            {
                if (!Model.IsLine[i]) { ps.Add(i); pk.Add(true); }   // kappa
                // An open chain's last length is not fitted; FixLastLength sets it after
                // refinement from the last point assigned to it.
                if (Model.Closed || i < Model.Count - 1) { ps.Add(i); pk.Add(false); } // length
            }
            _paramSeg = ps.ToArray();
            _paramIsKappa = pk.ToArray();
            _nParams = _paramSeg.Length;
        }

        int _nParams;

        double[] GetParams()
        {
            double[] x = new double[_nParams];
            x[0] = Model.P0.X;
            x[1] = Model.P0.Y;
            x[2] = Model.Phi0;
            for (int i = 3; i < _nParams; i++)
            {
                int s = _paramSeg[i];
                x[i] = _paramIsKappa[i] ? Model.Kappa[s] : Model.L[s];
            }
            return x;
        }

        void SetParams(double[] x)
        {
            Model.P0 = new Vec2(x[0], x[1]);
            Model.Phi0 = x[2];
            for (int i = 3; i < _nParams; i++)
            {
                int s = _paramSeg[i];
                if (_paramIsKappa[i]) Model.Kappa[s] = x[i];
                else Model.L[s] = x[i];
            }
        }

        void Clamp(double[] x)
        {
            // Just under a full turn of arc per segment. A free solve can otherwise
            // wrap an arc around itself.
            double maxSweep = 6.282185307179586;
            for (int i = 3; i < _nParams; i++)
            {
                int s = _paramSeg[i];
                if (_paramIsKappa[i])
                {
                    if (SignClamp > 0 && x[i] < 0) x[i] = 0;
                    else if (SignClamp < 0 && x[i] > 0) x[i] = 0;
                }
                else
                {
                    if (x[i] < MinLength) x[i] = MinLength;
                    if (x[i] > MaxLength) x[i] = MaxLength;
                    double kappa = Model.IsLine[s] ? 0.0
                        : (i > 3 && _paramIsKappa[i - 1] && _paramSeg[i - 1] == s ? x[i - 1] : Model.Kappa[s]);
                    if (kappa != 0 && Math.Abs(kappa) * x[i] > maxSweep)
                        x[i] = maxSweep / Math.Abs(kappa);
                }
            }
        }

        /// <summary>
        /// One distance and one overrun residual per point, plus three closure residuals for a
        /// closed chain or one anchor residual for an open one.
        /// </summary>
        int NumResiduals => 2 * Points.Count + (Model.Closed ? 3 : 1);

        /// <param name="fromSeg">
        /// First segment whose residuals may differ from those already in the buffer.
        /// Points on earlier segments are skipped; their residuals are carried over by the
        /// caller, which also spares their distance calls.
        /// </param>
        void Residuals(ChainSegment[] segs, double[] r, double[] dist, int fromSeg)
        {
            int n = Points.Count;
            int m = segs.Length;
            for (int i = 0; i < n; i++)
            {
                int s = Assign[i];
                // Buffer slots for points on earlier segments are left as they are, so the caller
                // must fill the buffer first.
                if (s < fromSeg) continue;
                double w = Weights == null ? 1.0 : Weights[i];
                double d = segs[s].SignedDistanceUnbounded(Points[i]);
                dist[i] = Math.Abs(d);
                r[i] = w * d;

                double pos = segs[s].ParamAlongSigned(Points[i]);
                double over = 0;
                if (pos < 0) over = pos;                          // before the segment's start
                else if (pos > segs[s].L)
                {
                    if (Model.Closed || s < m - 1) over = pos - segs[s].L;   // past the end, except on an open chain's last segment
                }
                r[n + i] = w * over;
            }

            if (Model.Closed)
            {
                ChainSegment last = segs[m - 1];
                Vec2 endP = last.End;
                Vec2 endT = last.EndTangent;
                // The large closure weights make a closed loop behave almost as a hard constraint
                // against the point residuals.
                r[2 * n] = ClosurePosWeight * (endP.X - Model.P0.X);
                r[2 * n + 1] = ClosurePosWeight * (endP.Y - Model.P0.Y);
                double dPhi = MathUtil.SignedAngle(Vec2.FromAngle(Model.Phi0), endT);
                r[2 * n + 2] = ClosureAngWeight * dPhi;
            }
            else
            {
                // Anchor the free start at the drawing's own start rather than letting
                // the chain float off along its arc-length freedom.
                if (fromSeg == 0)
                    r[2 * n] = segs[0].ParamAlongSigned(Points[0]);
            }
        }

        /// <summary>
        /// Move points across a segment boundary where the neighbouring segment is
        /// genuinely closer. Ordering by the drawing keeps points on one side of a
        /// junction that actually belong to the other.
        /// </summary>
        void AdjustBoundaries(ChainSegment[] segs)
        {
            int n = Points.Count;
            if (segs.Length < 2 || n < 2) return;

            // Group points by assigned segment. The first group may be split with the
            // last one when the chain is closed; rotate so group 0 is contiguous.
            int head = 0;
            if (Model.Closed && Assign[0] == Assign[n - 1])
            {
                for (int i = 1; i < n; i++)
                {
                    if (Assign[i] != Assign[i - 1]) { head = i; break; }
                }
                // If every point is assigned to one segment there is no boundary to adjust.
                if (head == 0) return;
            }

            List<int> start = new List<int>();
            List<int> end = new List<int>();
            List<int> gseg = new List<int>();
            for (int i = 0; i < n; i++)
            {
                int s = Assign[(head + i) % n];
                if (gseg.Count > 0 && gseg[gseg.Count - 1] == s)
                {
                    end[end.Count - 1] = i;
                }
                else
                {
                    start.Add(i);
                    end.Add(i);
                    gseg.Add(s);
                }
            }

            for (int b = 0; b + 1 < gseg.Count; b++)
            {
                int sa = gseg[b];
                int sb = gseg[b + 1];
                // One point crosses the junction per pass, up to 16 passes.
                for (int pass = 0; pass < 16; pass++)
                {
                    bool moved = false;
                    // Points at the end of A that B could take.
                    if (end[b] - start[b] >= 1)
                    {
                        int idx = (head + end[b]) % n;
                        if (segs[sb].Distance(Points[idx]) < segs[sa].Distance(Points[idx]))
                        {
                            Assign[idx] = sb;
                            // Indices are positions in the rotated order, so moving one boundary
                            // point means shifting both neighbouring ranges by one.
                            end[b]--; start[b + 1]--;
                            moved = true;
                        }
                    }
                    // Points at the start of B that A could take.
                    if (!moved && end[b + 1] - start[b + 1] >= 1)
                    {
                        int idx = (head + start[b + 1]) % n;
                        if (segs[sa].Distance(Points[idx]) < segs[sb].Distance(Points[idx]))
                        {
                            Assign[idx] = sa;
                            end[b]++; start[b + 1]++;
                            moved = true;
                        }
                    }
                    if (!moved) break;
                }
            }
        }

        static double Cost(double[] r)
        {
            double s = 0;
            for (int i = 0; i < r.Length; i++) s += r[i] * r[i];
            return s;
        }

        /// <summary>
        /// Minimise the L2 residual norm with Levenberg–Marquardt. Returns true if any
        /// step was accepted.
        /// </summary>
        public bool Refine()
        {
            BuildParamMap();
            int n = Points.Count;
            int m = NumResiduals;
            int np = _nParams;

            double[] x = GetParams();
            Clamp(x);
            SetParams(x);
            ChainSegment[] segs = Model.Evaluate();
            // Reassigning before the first residuals means cost and Jacobian describe the same
            // assignment.
            AdjustBoundaries(segs);

            double[] r = new double[m];
            double[] dist = new double[n];
            Residuals(segs, r, dist, 0);
            double cost = Cost(r);

            double lambda = 0.001;
            double[][] J = new double[m][];
            for (int i = 0; i < m; i++) J[i] = new double[np];

            // Buffers reused across iterations and lambda retries.
            double[] rp = new double[m];
            double[] dp = new double[n];
            double[,] A = new double[np, np];
            double[] g = new double[np];
            double[,] Aa = new double[np, np];
            double[] rn = new double[m];
            double[] dn = new double[n];
            double[] rhs = new double[np];
            var candSegs = new ChainSegment[segs.Length];

            Iterations = 0;
            bool anyAccepted = false;
            for (int iter = 0; iter < MaxIterations; iter++)
            {
                FitContext.ThrowIfCancelled();
                Iterations++;

                // Numeric Jacobian by forward differences, one column per parameter. Only
                // the segments from the parameter's own onward are re-evaluated.
                for (int rr = 0; rr < m; rr++) System.Array.Clear(J[rr], 0, np);
                for (int j = 0; j < np; j++)
                {
                    double step = StepFor(j);
                    double orig = x[j];
                    x[j] = orig + step;
                    SetParams(x);
                    int from = _paramSeg[j] < 0 ? 0 : _paramSeg[j];
                    // The work copy starts from the current segments, so EvaluateFrom can reuse
                    // the unchanged prefix.
                    System.Array.Copy(segs, candSegs, segs.Length);
                    Model.EvaluateFrom(candSegs, from);
                    // Residuals of untouched segments are copied over, so only from onward is
                    // recomputed.
                    System.Array.Copy(r, rp, m);
                    Residuals(candSegs, rp, dp, from);
                    for (int i = 0; i < m; i++)
                    {
                        double dr = rp[i] - r[i];
                        // Skipping zeros keeps J sparse for the normal-equation loops, which step
                        // over zero entries.
                        if (dr != 0) J[i][j] = dr / step;
                    }
                    x[j] = orig;
                }
                SetParams(x);

                // Normal equations A = J^T J, g = J^T r.
                for (int j = 0; j < np; j++) g[j] = 0;
                for (int a = 0; a < np; a++)
                    for (int b = 0; b < np; b++) A[a, b] = 0;
                for (int rr = 0; rr < m; rr++)
                {
                    double[] jr = J[rr];
                    for (int a = 0; a < np; a++)
                    {
                        double ja = jr[a];
                        if (ja == 0.0) continue;
                        g[a] += ja * r[rr];
                        for (int b = a; b < np; b++)
                        {
                            double jb = jr[b];
                            if (jb != 0.0) A[a, b] += ja * jb;
                        }
                    }
                }
                for (int a = 0; a < np; a++)
                    for (int b = 0; b < a; b++) A[a, b] = A[b, a];

                bool accepted = false;
                bool converged = false;
                for (int tries = 0; tries < 10 && !accepted; tries++)
                {
                    for (int a = 0; a < np; a++)
                        for (int b = 0; b < np; b++) Aa[a, b] = A[a, b];
                    for (int a = 0; a < np; a++)
                        Aa[a, a] += lambda * Math.Max(A[a, a], 1e-12);

                    for (int j = 0; j < np; j++) rhs[j] = -g[j];
                    double[] delta = LinearSolver.SolveSymmetric(Aa, rhs);
                    // A factorisation failure is treated like a rejected step: more damping, then
                    // another try.
                    if (delta == null) { lambda *= 10; continue; }

                    double[] xn = (double[])x.Clone();
                    for (int j = 0; j < np; j++) xn[j] += delta[j];
                    Clamp(xn);
                    SetParams(xn);
                    ChainSegment[] segsN = Model.Evaluate();
                    Residuals(segsN, rn, dn, 0);
                    double costN = Cost(rn);

                    if (costN < cost)
                    {
                        double gain = (cost - costN) / Math.Max(cost, 1e-30);
                        x = xn;
                        segs = segsN;
                        lambda = Math.Max(lambda / 3.0, 1e-9);
                        accepted = true;
                        anyAccepted = true;
                        // Changing assignment can change the cost, so the cost is recomputed
                        // rather than taken from costN.
                        AdjustBoundaries(segs);
                        Residuals(segs, r, dist, 0);
                        cost = Cost(r);
                        // A real but sub-1e-10 relative gain is within convergence noise.
                        if (gain < 1e-10) converged = true;
                        if (Diagnostics.Verbose)
                            Diagnostics.Write(string.Format(
                                System.Globalization.CultureInfo.InvariantCulture,
                                "      lm it={0} cost={1:E3} lambda={2:E1}",
                                iter, cost, lambda));
                    }
                    else
                    {
                        lambda *= 10;
                        // The model is put back to the accepted parameters before the next, more
                        // damped try.
                        SetParams(x);
                    }
                }

                // No damping yields a better cost, or the cost has stopped moving: further
                // iterations only churn. The lambda clause guards against looping on when
                // the system is numerically singular.
                if (!accepted || converged || lambda > 1e12)
                    break;
            }

            SetParams(x);
            segs = Model.Evaluate();
            AdjustBoundaries(segs);
            // The final length is set only after the last reassignment, since it depends on
            // Assign.
            FixLastLength(segs);
            segs = Model.Evaluate();
            Residuals(segs, r, dist, 0);
            // Per-point distances to the settled chain's bounded segments.
            for (int i = 0; i < n; i++)
                dist[i] = segs[Assign[i]].Distance(Points[i]);
            LastDistances = dist;
            LastCost = Cost(r);
            double maxD = 0;
            for (int i = 0; i < n; i++) if (dist[i] > maxD) maxD = dist[i];
            LastMaxDistance = maxD;
            return anyAccepted;
        }

        void FixLastLength(ChainSegment[] segs)
        {
            if (Model.Closed) return;
            int last = segs.Length - 1;
            // Extend the final segment to the last point assigned to it.
            int endPoint = Points.Count - 1;
            while (endPoint > 0 && Assign[endPoint] != last) endPoint--;
            double extend = segs[last].ParamAlong(Points[endPoint]);
            if (!(extend > MinLength)) extend = Math.Max(MinLength, Vec2.Distance(segs[last].P, Points[endPoint]));
            if (extend > MaxLength) extend = MaxLength;
            Model.L[last] = extend;
        }

        /// <summary>
        /// Finite-difference step per parameter: 1e-4 for position and arc-length,
        /// 1e-7 for the heading and 1e-9 for curvature.
        /// </summary>
        double StepFor(int j)
        {
            if (j < 2) return 0.0001;
            if (j == 2) return 1e-7;
            // Curvature is much smaller in scale than lengths, so it gets a much finer step.
            if (_paramIsKappa[j]) return 1e-9;
            return 0.0001;
        }
    }
}
