using System;
using System.Collections.Generic;
using System.Globalization;
using Calrero.Core.Geometry;

namespace Calrero.Core.Pipeline
{
    /// <summary>
    /// A sequence of arc and line primitives meeting end to end, fitted as one
    /// body. Joint j lies in the boundary of span j-1 and span j, so position
    /// continuity is carried by sharing rather than by an enforced match.
    /// Parameters are the joint points and the tangent angles at the joints.
    /// </summary>
    public sealed class JointModel
    {
        /// <summary>Joint points.</summary>
        public Vec2[] J;
        /// <summary>Tangent angle at each joint.</summary>
        public double[] Theta;
        /// <summary>Which span k carries, from J_k to J_{k+1}. Covers every
        /// span: <c>false</c> means an arc.</summary>
        public bool[] IsLine;
        public bool Closed;

        public int JointCount => J.Length;
        public int SpanCount => Closed ? J.Length : J.Length - 1;

        public int Next(int k) => Closed ? (k + 1) % J.Length : k + 1;

        public JointModel Clone()
        {
            return new JointModel
            {
                J = (Vec2[])J.Clone(),
                Theta = (double[])Theta.Clone(),
                IsLine = (bool[])IsLine.Clone(),
                Closed = Closed
            };
        }

        public ChainSegment Span(int k)
        {
            Vec2 a = J[k];
            Vec2 b = J[Next(k)];
            // The heading the joint commits us to. The span leaves along it.
            var t0 = Vec2.FromAngle(Theta[k]);
            Vec2 d = b - a;
            double l2 = d.LengthSquared;

            // A degenerate chord (both joints within about 1e-12 of each other) is treated as a
            // line whatever IsLine says, since an arc through two coincident points has no defined
            // curvature.
            if (IsLine[k] || l2 < 1e-24)
            {
                double straight = t0.Dot(d);
                // A line whose far joint lies behind or beside the start tangent would get zero or
                // negative length; it is clamped to the chord length, or 1e-6 at least, so the
                // segment stays usable.
                if (straight < 1e-6) straight = Math.Max(Math.Sqrt(l2), 1e-6);
                return new ChainSegment(a, t0, 0, straight);
            }

            double sine = t0.Cross(d);
            double cosine = t0.Dot(d);
            // Curvature of the circle tangent to t0 at a that also passes through b: kappa = 2
            // sin(alpha) / |d|, with sin taken as cross / |d|. For a chord of length 2 at 30
            // degrees off the tangent, cross = 1, l2 = 4, kappa = 0.5.
            double kappa = 2 * sine / l2;

            // Near-straight: the curvature is buried in rounding. Take the chord.
            if (Math.Abs(kappa) * Math.Sqrt(l2) < 1e-10)
                return new ChainSegment(a, t0, 0, Math.Sqrt(l2));

            // The arc turns through twice the angle between tangent and chord, so L = 2 alpha /
            // kappa. A quarter circle of radius 1 has alpha = pi/4 and kappa = 1, which gives L =
            // pi/2.
            double L = 2 * Math.Atan2(sine, cosine) / kappa;
            // The negated test also catches NaN; a NaN or tiny length falls back to the chord.
            if (!(L > 1e-6)) L = Math.Sqrt(l2);
            return new ChainSegment(a, t0, kappa, L);
        }

        public ChainSegment[] Spans()
        {
            var s = new ChainSegment[SpanCount];
            for (int k = 0; k < s.Length; k++) s[k] = Span(k);
            return s;
        }

        /// <summary>
        /// Build a model from fitted primitives that end where the next begins.
        /// Joints are projected onto the primitives, so this is a fit when they
        /// do and a clean-up when they do not.
        /// </summary>
        public static JointModel FromPrimitives(IReadOnlyList<Vec2> pts,
            List<Primitive> prims, bool closed)
        {
            int n = prims.Count;
            // An open chain of n primitives has n + 1 joints. A closed one has n, because the last
            // primitive ends at joint 0.
            int k = closed ? n : n + 1;
            var m = new JointModel
            {
                J = new Vec2[k],
                Theta = new double[k],
                IsLine = new bool[n],
                Closed = closed
            };
            for (int i = 0; i < n; i++)
                m.IsLine[i] = prims[i].IsLine;

            // An interior joint sits midway between the two projected ends and
            // takes the average of the two primitive tangents there.
            for (int i = 0; i < k; i++)
            {
                Primitive prev = null, next = null;
                if (closed)
                {
                    prev = prims[(i - 1 + n) % n];
                    next = prims[i];
                }
                else
                {
                    if (i > 0) prev = prims[i - 1];
                    if (i < n) next = prims[i];
                }

                Vec2 J;
                Vec2 t;
                if (prev != null && next != null)
                {
                    // The end of prev and the start of next are projected separately, so they meet
                    // only when the primitives already share an end. Taking the midpoint splits
                    // any gap evenly.
                    Vec2 a = prev.Project(pts[prev.B]);
                    Vec2 b = next.Project(pts[next.A]);
                    J = (a + b) * 0.5;
                    Vec2 ta = prev.TangentAt(J);
                    Vec2 tb = next.TangentAt(J);
                    t = ta + tb;
                    // Opposed tangents have no defined average. Use one of
                    // them and let the refinement work out the rest.
                    if (t.LengthSquared < 1e-12) t = tb;
                    t = t.Normalized();
                }
                else if (next != null)
                {
                    J = next.Project(pts[next.A]);
                    t = next.TangentAt(J);
                }
                else
                {
                    J = prev.Project(pts[prev.B]);
                    t = prev.TangentAt(J);
                }

                m.J[i] = J;
                // Only the angle is stored. Theta is free to wrap, and every span rebuilds its
                // tangent through FromAngle.
                m.Theta[i] = t.Angle;
            }
            return m;
        }

        /// <summary>
        /// The same geometry as a ChainModel, for plotting and for the
        /// straight/curved display. Spans with zero curvature are reported as
        /// lines.
        /// </summary>
        public ChainModel ToChainModel()
        {
            int n = SpanCount;
            var m = new ChainModel
            {
                Closed = Closed,
                Kappa = new double[n],
                L = new double[n],
                IsLine = new bool[n],
                P0 = J[0],
                Phi0 = Theta[0]
            };
            for (int k = 0; k < n; k++)
            {
                ChainSegment s = Span(k);
                // A span that Span(k) flattened because it was near-straight or degenerate is
                // reported as a line too, so the display never shows a zero-curvature arc.
                bool line = IsLine[k] || s.Kappa == 0;
                m.IsLine[k] = line;
                m.Kappa[k] = line ? 0.0 : s.Kappa;
                m.L[k] = s.L;
            }
            return m;
        }

        /// <summary>
        /// Split span k into two. The new joint is inserted at arc length s
        /// along the span with the span's tangent there, which preserves the
        /// shape; the refinement then moves it.
        /// </summary>
        public void SplitSpan(int k, double s)
        {
            // s is taken in the span's own arc-length parameter and is not clamped here, so the
            // caller keeps it within 0..L.
            ChainSegment span = Span(k);
            Vec2 q = span.PointAt(s);
            double th = span.TangentAt(s).Angle;

            int n = J.Length;
            var j = new Vec2[n + 1];
            var th2 = new double[n + 1];
            var line = new bool[IsLine.Length + 1];
            for (int i = 0, o = 0; i < n; i++)
            {
                j[o] = J[i];
                th2[o] = Theta[i];
                // The new joint goes straight after joint k, which keeps the joint list and the
                // span list in step: span k becomes k and k+1.
                if (i == k)
                {
                    o++;
                    j[o] = q;
                    th2[o] = th;
                }
                o++;
            }
            for (int i = 0, o = 0; i < IsLine.Length; i++)
            {
                if (i == k)
                {
                    // Both halves start as arcs; the refinement classifies
                    // them from where they end up.
                    line[o] = false;
                    o++;
                    line[o] = false;
                }
                else line[o] = IsLine[i];
                o++;
            }
            J = j;
            Theta = th2;
            IsLine = line;
        }

        /// <summary>
        /// Remove joint j, merging the two spans either side of it. Whether the
        /// merged span is a line is decided by the caller.
        /// </summary>
        public void RemoveJoint(int j, bool mergedIsLine)
        {
            // j must be an interior joint for an open chain. Removing joint 0 or the last joint
            // leaves the line flag of a span that no longer has both ends. On a closed model the
            // span before joint 0 is the last one.
            int n = J.Length;
            int merged = Closed && j == 0 ? IsLine.Length - 1 : j - 1;
            var jj = new Vec2[n - 1];
            var th = new double[n - 1];
            var line = new bool[IsLine.Length - 1];
            for (int i = 0, o = 0; i < n; i++)
            {
                if (i == j) continue;
                jj[o] = J[i];
                th[o] = Theta[i];
                o++;
            }
            for (int i = 0, o = 0; i < IsLine.Length; i++)
            {
                if (i == j) continue;
                // Span j-1 (merged) is the one that now runs from J_{j-1} to what used to
                // be J_{j+1}; it is the one whose kind changes.
                line[o] = i == merged ? mergedIsLine : IsLine[i];
                o++;
            }
            J = jj;
            Theta = th;
            IsLine = line;
        }

        /// <summary>
        /// Rotate a closed model so that joint r becomes joint 0, keeping the
        /// same directed loop.
        /// </summary>
        public void Rotate(int r)
        {
            // An open chain has fixed ends, so rotating it would change the shape. It is left
            // unchanged.
            if (!Closed || r == 0) return;
            int k = J.Length;
            var j = new Vec2[k];
            var th = new double[k];
            // A closed model has as many spans as joints, so IsLine rotates with the same index.
            var line = new bool[k];
            for (int i = 0; i < k; i++)
            {
                j[i] = J[(i + r) % k];
                th[i] = Theta[(i + r) % k];
                line[i] = IsLine[(i + r) % k];
            }
            J = j;
            Theta = th;
            IsLine = line;
        }
    }

    /// <summary>
    /// Levenberg-Marquardt over a JointModel. The parameters are the joint
    /// points and tangent angles; the residuals are the offsets of each point
    /// from its assigned span plus a few penalties per span, and the tangent
    /// mismatch at the end of each span is a constraint.
    ///
    /// The Jacobian is built span by span by finite differences over only the
    /// parameters that span depends on, and the normal equations are built by
    /// scattering each span's block into the rows of those parameters, which is
    /// what a sparse Jacobian's JᵀJ amounts to. The constrained step is solved
    /// as a KKT system.
    /// </summary>
    public sealed class JointRefiner
    {
        public IReadOnlyList<Vec2> Points;
        public JointModel Model;
        public int[] Assign;
        public double[] Weights;
        /// <summary>
        /// 0 = none, +1 = penalise arcs whose chord lies to the right of the
        /// start tangent, -1 = to the left.
        /// </summary>
        public int Sign;
        /// <summary>Force the dense KKT solve.</summary>
        public bool ForceDenseSolver;

        public double[] LastDistances;
        public double LastMaxDistance;
        public double LastCost;
        public double LastMaxG1DefectRad;
        public int Iterations;

        public double LineWeight = 100;
        public double SignWeight = 20;
        public double AnchorWeight = 1;

        /// <summary>
        /// Weight of the tangent constraint residuals in the merit function.
        /// </summary>
        public double ConstraintRho = 1e8;

        public int MaxIterations = 40;
        public double FoldWeight = 1000;

        /// <summary>
        /// A span whose chord is shorter than this is penalised.
        /// </summary>
        public double MinSpanLength = 1.0;
        public double MinLengthWeight = 100;

        // Per span: two rows per assigned point and five penalty rows.
        private const int PenaltyRows = 5;

        private List<int>[] _spanPoints;

        public JointRefiner(IReadOnlyList<Vec2> points, JointModel model, int[] assign)
        {
            Points = points;
            Model = model;
            Assign = assign;
        }

        private void RebuildSpanPoints()
        {
            int k = Model.SpanCount;
            _spanPoints = new List<int>[k];
            for (int s = 0; s < k; s++) _spanPoints[s] = new List<int>();
            for (int i = 0; i < Points.Count; i++)
            {
                int s = Assign[i];
                // Out-of-range assignments are clamped to the first or last span and written back.
                // After a split or merge, Assign therefore always indexes an existing span.
                if (s < 0)
                    s = 0;
                if (s >= k)
                    s = k - 1;
                Assign[i] = s;
                _spanPoints[s].Add(i);
            }
        }

        private int NumResiduals => 2 * Points.Count + PenaltyRows * Model.SpanCount;
        private int NumConstraints => Model.SpanCount;

        // --------------------------------------------------------------- access

        /// <summary>
        /// The parameter vector. Layout per joint: (x, y, θ).
        /// </summary>
        private double[] GetParams()
        {
            int m = Model.JointCount;
            var x = new double[3 * m];
            for (int i = 0; i < m; i++)
            {
                x[3 * i] = Model.J[i].X;
                x[3 * i + 1] = Model.J[i].Y;
                x[3 * i + 2] = Model.Theta[i];
            }
            return x;
        }

        private void SetParams(double[] x)
        {
            int m = Model.JointCount;
            for (int i = 0; i < m; i++)
            {
                Model.J[i] = new Vec2(x[3 * i], x[3 * i + 1]);
                Model.Theta[i] = x[3 * i + 2];
            }
        }

        /// <summary>
        /// Must match SpanResidualsCompact: two rows per point (distance, overrun past the ends)
        /// and then PenaltyRows rows, in that order.
        /// </summary>
        private int SpanRows(int k) => 2 * _spanPoints[k].Count + PenaltyRows;

        /// <summary>
        /// Residuals for one span, in a layout compact to that span alone.
        /// </summary>
        private void SpanResidualsCompact(int k, ChainSegment span,
            double[] rows, out double constraint, double[] dist)
        {
            int n = Points.Count;
            List<int> idx = _spanPoints[k];
            // Closed loops wrap and have no end anchor.
            bool last = !Model.Closed && k == Model.SpanCount - 1;
            int r = 0;
            for (int t = 0; t < idx.Count; t++)
            {
                int i = idx[t];
                double f = Weights == null ? 1.0 : Weights[i];
                double d = span.SignedDistanceUnbounded(Points[i]);
                if (dist != null) dist[i] = Math.Abs(d);
                rows[r++] = f * d;
                double s = span.ParamAlongSigned(Points[i]);
                // Zero while the foot of the point falls within 0..L. Beyond either end it grows
                // with the overrun, which pulls joints outward so that the span covers its points.
                rows[r++] = f * (s < 0 ? s : (s > span.L ? s - span.L : 0.0));
            }

            int next = Model.Next(k);
            Vec2 e = Model.J[next] - Model.J[k];
            double lateral = 0.0, signed = 0.0, anchor = 0.0;
            if (Model.IsLine[k])
            {
                // Cross of the start tangent with the chord is zero only when the far joint lies
                // on the tangent line, so a line span is held straight.
                lateral = LineWeight * span.T.Cross(e);
            }
            else if (Sign != 0)
            {
                double len = e.Length;
                double sideOffset = len > 1e-12
                    ? span.T.Cross(e) / len * Math.Min(len, 1000.0)
                    : 0.0;
                double bad = Sign > 0 ? Math.Max(0.0, -sideOffset) : Math.Max(0.0, sideOffset);
                signed = SignWeight * bad;
            }
            if (!Model.Closed)
            {
                // The ends are anchored to where the curve actually stops.
                if (k == 0 && idx.Count > 0 && idx[0] == 0)
                    anchor = AnchorWeight * span.ParamAlongSigned(Points[0]);
                else if (last && idx.Count > 0 && idx[idx.Count - 1] == n - 1)
                    anchor = AnchorWeight * (span.ParamAlongSigned(Points[n - 1]) - span.L);
            }
            rows[r++] = lateral;
            rows[r++] = signed;
            rows[r++] = anchor;
            // The heading this span leaves with, against the chord it has to
            // cross. A positive value is a span that has turned back on itself.
            rows[r++] = FoldWeight * Math.Max(0.0, -span.T.Dot(e));
            // A span whose chord is shorter than the minimum length.
            rows[r++] = MinLengthWeight * Math.Max(0.0, MinSpanLength - e.Length);

            // G1 mismatch: the angle between where the span ends up heading and the tangent stored
            // at its far joint. It is kept out of the least-squares rows and solved as a
            // constraint.
            constraint = MathUtil.SignedAngle(span.EndTangent,
                Vec2.FromAngle(Model.Theta[next]));
        }

        /// <summary>
        /// Write one span's block of rows into the full-length residual vector,
        /// so the line search can still see the whole objective.
        /// </summary>
        private void Scatter(int k, double[] rows, double constraint, double[] r, double[] c)
        {
            int n = Points.Count;
            List<int> idx = _spanPoints[k];
            for (int t = 0; t < idx.Count; t++)
            {
                int i = idx[t];
                // Full layout: distance rows for all points first, then the overrun rows for all
                // points, then PenaltyRows per span in span order.
                r[i] = rows[2 * t];
                r[n + i] = rows[2 * t + 1];
            }
            int off = 2 * n + PenaltyRows * k;
            for (int t = 0; t < PenaltyRows; t++)
                r[off + t] = rows[2 * idx.Count + t];
            c[k] = constraint;
        }

        /// <summary>
        /// All residuals in the full layout. Used for the cost and the final
        /// accounting; the iteration works span by span.
        /// </summary>
        private void AllResiduals(ChainSegment[] spans, double[] r, double[] c,
            double[] dist, ref double[] scratch)
        {
            int m = MaxSpanRows();
            // scratch is regrown when assignments change the largest span. It is passed by ref so
            // the caller keeps the larger buffer.
            if (scratch.Length < m) scratch = new double[m];
            for (int k = 0; k < spans.Length; k++)
            {
                SpanResidualsCompact(k, spans[k], scratch, out double ck, dist);
                Scatter(k, scratch, ck, r, c);
            }
        }

        private static double SumSq(double[] r)
        {
            double s = 0.0;
            for (int i = 0; i < r.Length; i++) s += r[i] * r[i];
            return s;
        }

        private int MaxSpanRows()
        {
            int m = 0;
            for (int k = 0; k < _spanPoints.Length; k++)
                m = Math.Max(m, SpanRows(k));
            return m;
        }

        // ------------------------------------------------------------ boundaries

        /// <summary>
        /// Keep points with the spans they are closest to. The assignment is
        /// kept as contiguous runs, so a point only changes hands across a
        /// joint: the last point of the run before it moves forward, or the
        /// first point of the run after it moves back, when the span on the
        /// other side is nearer. Each run keeps at least one point, and at
        /// most 16 points change hands per joint.
        /// </summary>
        private void AdjustBoundaries(ChainSegment[] spans)
        {
            int n = Points.Count;
            if (spans.Length < 2 || n < 2) return;

            var own = new List<int>();
            var runStart = new List<int>();
            var runEnd = new List<int>();

            int Count(int r)
            {
                int c = runEnd[r] - runStart[r];
                // Runs on a closed chain can wrap past the last index, so a negative difference is
                // corrected by n.
                if (c < 0) c += n;
                return c + 1;
            }
            int Wrap(int i) => ((i % n) + n) % n;

            for (int i = 0; i < n; i++)
            {
                if (i > 0 && Assign[i] == Assign[i - 1]) runEnd[runEnd.Count - 1] = i;
                else
                {
                    own.Add(Assign[i]);
                    runStart.Add(i);
                    runEnd.Add(i);
                }
            }

            int runs = own.Count;
            bool wrap = Model.Closed && runs > 1;
            // On a closed chain the first and last runs belong to the same span when it crosses
            // index 0, so they are merged into one run starting near the end.
            if (wrap && own[0] == own[runs - 1])
            {
                runStart[0] = runStart[runs - 1];
                own.RemoveAt(runs - 1);
                runStart.RemoveAt(runs - 1);
                runEnd.RemoveAt(runs - 1);
                runs--;
            }

            int joints = wrap ? runs : runs - 1;
            for (int j = 0; j < joints; j++)
            {
                int a = j;
                int b = (j + 1) % runs;
                // With a single run on a closed chain, a and b coincide and there is no joint to
                // move.
                if (a == b) continue;
                int A = own[a], B = own[b];
                for (int iter = 0; iter < 16; iter++)
                {
                    bool moved = false;

                    // Count > 1 keeps every run non-empty, so no span loses all its points.
                    if (Count(a) > 1) // B is nearer to a's last point: hand it across
                    {
                        int p = Wrap(runEnd[a]);
                        if (spans[B].Distance(Points[p]) < spans[A].Distance(Points[p]))
                        {
                            Assign[p] = B;
                            runEnd[a] = Wrap(runEnd[a] - 1);
                            runStart[b] = Wrap(runStart[b] - 1);
                            moved = true;
                        }
                    }
                    if (!moved && Count(b) > 1) // A is nearer to b's first point: hand it across
                    {
                        int p = Wrap(runStart[b]);
                        if (spans[A].Distance(Points[p]) < spans[B].Distance(Points[p]))
                        {
                            Assign[p] = A;
                            runStart[b] = Wrap(runStart[b] + 1);
                            runEnd[a] = Wrap(runEnd[a] + 1);
                            moved = true;
                        }
                    }

                    // Only one point is moved per pass, so a boundary slides at most 16 points per
                    // call.
                    if (!moved) break;
                }
            }
        }

        /// <summary>Parameter indices a span's boundary actually depends on.</summary>
        private int[] SpanParams(int k)
        {
            int next = Model.Next(k);
            if (next == k)
                return new[] { 3 * k, 3 * k + 1, 3 * k + 2 };
            return new[] { 3 * k, 3 * k + 1, 3 * k + 2, 3 * next, 3 * next + 1, 3 * next + 2 };
        }

        /// <summary>Position of parameter p (0..3*joints) in the unknown vector.</summary>
        private int ParamPos(int p) => BlockBase(p / 3) + (p % 3);

        private int ConstraintPos(int k) => BlockBase(k) + 3;

        private int BlockBase(int j)
        {
            if (!Model.Closed) return 4 * j;
            int m = Model.JointCount;
            // On a closed chain joint 0 is stored last, so the unknowns start from joint 1 and
            // stay banded except for the wrap. Each block holds (x, y, theta) and then the
            // multiplier of span j.
            return j == 0 ? 4 * (m - 1) : 4 * (j - 1);
        }

        /// <summary>
        /// Levenberg-Marquardt over every joint parameter. Each span's
        /// Jacobian block is taken by finite differences over only the
        /// parameters its boundary depends on, and the normal equations are
        /// accumulated from those blocks.
        /// </summary>
        /// <returns>True if any step was accepted.</returns>
        public bool Refine()
        {
            FitContext.ThrowIfCancelled();
            // Assign can reference spans that no longer exist after an edit, so it is clamped
            // before anything reads _spanPoints.
            RebuildSpanPoints();
            int n = Points.Count, np = 3 * Model.JointCount, k = Model.SpanCount;
            int R = NumResiduals, K = NumConstraints;
            double[] x = GetParams();

            ChainSegment[] spans = Model.Spans();
            AdjustBoundaries(spans);
            // AdjustBoundaries rewrites Assign, so the per-span point lists are rebuilt from it.
            RebuildSpanPoints();
            double[] scratch = new double[MaxSpanRows()];
            var res = new double[R];
            var con = new double[K];
            var dist = new double[n];
            AllResiduals(spans, res, con, dist, ref scratch);
            double cost = SumSq(res) + ConstraintRho * SumSq(con);
            double lambda = 1e-3;

            var resT = new double[R];
            var conT = new double[K];
            var distT = new double[n];

            // Per-span column dependencies, normal-equation blocks and
            // constraint partials.
            var spanCols = new int[k][];
            var spanCross = new double[k][,];
            var spanPartial = new double[k][];
            for (int s = 0; s < k; s++)
            {
                int[] cols = SpanParams(s);
                spanCols[s] = cols;
                spanCross[s] = new double[cols.Length, cols.Length];
                spanPartial[s] = new double[cols.Length];
            }
            var g = new double[np];
            var adiag = new double[np];
            int borderSize = Model.Closed ? 4 : 0;
            var sys = new KktSystem(np + K, borderSize, ForceDenseSolver);
            KktSystem denseSys = null;
            double[] spanJac = null;
            var rowBase = new double[scratch.Length];
            var rowPert = new double[scratch.Length];

            Iterations = 0;
            bool changed = false;
            for (int iter = 0; iter < MaxIterations; iter++)
            {
                FitContext.ThrowIfCancelled();
                Iterations++;
                Array.Clear(g, 0, np);
                Array.Clear(adiag, 0, np);

                for (int s = 0; s < k; s++)
                {
                    int[] cols = spanCols[s];
                    int nc = cols.Length;
                    int nr = SpanRows(s);
                    ChainSegment span = spans[s];

                    if (spanJac == null || spanJac.Length < nr * nc)
                        spanJac = new double[nr * nc];
                    if (rowBase.Length < nr)
                    {
                        rowBase = new double[nr];
                        rowPert = new double[nr];
                    }

                    SpanResidualsCompact(s, span, rowBase, out double csBase, null);

                    for (int t = 0; t < nc; t++)
                    {
                        int p = cols[t];
                        bool isAngle = (p % 3) == 2;
                        // Angles get a smaller step than positions. A small change in theta moves
                        // points far along a long span.
                        double h = isAngle ? 1e-7 : 1e-4;
                        double orig = x[p];
                        x[p] = orig + h;
                        SetParams(x);
                        // Only span s is rebuilt with the perturbed parameter. The other spans in
                        // the spans array still hold the unperturbed geometry.
                        SpanResidualsCompact(s, Model.Span(s), rowPert, out double csj, null);
                        x[p] = orig;
                        for (int i = 0; i < nr; i++)
                            spanJac[i * nc + t] = (rowPert[i] - rowBase[i]) / h;
                        spanPartial[s][t] = (csj - csBase) / h;
                    }

                    // Restores the model to x after the last perturbation. Otherwise the next span
                    // would read a joint left shifted by h.
                    SetParams(x);

                    double[,] sc = spanCross[s];
                    Array.Clear(sc, 0, sc.Length);

                    // Gradient and the upper triangle of the span's JᵀJ block,
                    // accumulated together.
                    for (int i = 0; i < nr; i++)
                    {
                        int off = i * nc;
                        double ri = rowBase[i];
                        for (int t = 0; t < nc; t++)
                        {
                            double ait = spanJac[off + t];
                            // Entries that are exactly zero are skipped, as for points whose
                            // overrun penalty is inactive.
                            if (ait == 0.0) continue;
                            g[cols[t]] += ait * ri;
                            for (int t2 = t; t2 < nc; t2++)
                                sc[t, t2] += ait * spanJac[off + t2];
                        }
                    }
                    for (int t = 0; t < nc; t++)
                    {
                        // Only the upper triangle is accumulated; it is mirrored here. adiag
                        // collects the diagonal of the whole JᵀJ, which is used to scale lambda.
                        for (int t2 = 0; t2 < t; t2++) sc[t, t2] = sc[t2, t];
                        adiag[cols[t]] += sc[t, t];
                    }
                }

                bool accepted = false;
                bool converged = false;
                for (int attempt = 0; attempt < 10 && !accepted; attempt++)
                {
                    double[] delta = Assemble(sys, spanCols, spanCross, spanPartial, g, adiag,
                        con, lambda, k, np);
                    if (delta == null && !sys.IsDense)
                    {
                        // A sparse factorisation that pivots to zero is not
                        // conclusive: retry the identical KKT system with the
                        // dense solver before raising λ.
                        if (denseSys == null) denseSys = new KktSystem(np + K, 0, true);
                        delta = Assemble(denseSys, spanCols, spanCross, spanPartial, g, adiag,
                            con, lambda, k, np);
                    }
                    if (delta == null)
                    {
                        lambda *= 10;
                        continue;
                    }

                    // Only the joint parameters are taken from the step; the
                    // multipliers are dropped.
                    var xTry = (double[])x.Clone();
                    for (int p = 0; p < np; p++)
                        xTry[p] += delta[ParamPos(p)];
                    SetParams(xTry);

                    ChainSegment[] spansTry = Model.Spans();
                    AllResiduals(spansTry, resT, conT, distT, ref scratch);
                    double costTry = SumSq(resT) + ConstraintRho * SumSq(conT);

                    if (costTry < cost)
                    {
                        double rel = (cost - costTry) / Math.Max(cost, 1e-30);
                        x = xTry; spans = spansTry;
                        // Lambda is floored at 1e-9 so that the damping never vanishes, and the
                        // next rejection recovers from it in a few factors of ten.
                        lambda = Math.Max(lambda / 3.0, 1e-9);
                        accepted = true;
                        changed = true;
                        // Points are reassigned only after an accepted step, so the cost compared
                        // on the next iteration uses the new assignment.
                        AdjustBoundaries(spans);
                        RebuildSpanPoints();
                        AllResiduals(spans, res, con, dist, ref scratch);
                        cost = SumSq(res) + ConstraintRho * SumSq(con);
                        if (Diagnostics.Verbose)
                            Diagnostics.Write(string.Format(
                                CultureInfo.InvariantCulture,
                                "      jlm it={0} merit={1:E3} lambda={2:E1} |c|={3:E2}",
                                iter, cost, lambda, Math.Sqrt(SumSq(con))));
                        if (rel < 1e-9) converged = true;
                    }
                    else
                    {
                        lambda *= 10;
                        // A rejected trial has already written xTry into the model. It is put back
                        // before the next attempt.
                        SetParams(x);
                    }
                }
                // The loop stops when ten attempts all fail, when the relative drop falls below
                // 1e-9, or when lambda passes 1e12.
                if (!accepted || converged || lambda > 1e12) break;
            }

            SetParams(x);
            spans = Model.Spans();
            AdjustBoundaries(spans);
            RebuildSpanPoints();
            AllResiduals(spans, res, con, dist, ref scratch);
            // LastCost excludes the constraint term, unlike the merit minimised above.
            LastCost = SumSq(res);
            double maxD = 0.0, maxG = 0.0;
            for (int i = 0; i < n; i++)
            {
                // Reported distances are bounded point-to-span distances. They replace the
                // unbounded ones AllResiduals wrote.
                dist[i] = spans[Assign[i]].Distance(Points[i]);
                if (dist[i] > maxD) maxD = dist[i];
            }
            for (int i = 0; i < k; i++)
                if (Math.Abs(con[i]) > maxG) maxG = Math.Abs(con[i]);

            LastDistances = dist;
            LastMaxDistance = maxD;
            LastMaxG1DefectRad = maxG;
            return changed;
        }

        /// <summary>
        /// Assemble and solve the KKT normal system:
        /// [H + λD  Aᵀ][δ]   [-g]
        /// [A       0 ][μ] = [-c].
        /// Returns null when the system cannot be assembled or solved.
        /// </summary>
        private double[] Assemble(KktSystem sys, int[][] spanParams, double[][,] ata,
            double[][] cj, double[] g, double[] adiag, double[] c, double lambda, int K, int P)
        {
            sys.Clear();
            try
            {
                for (int k = 0; k < K; k++)
                {
                    int[] idx = spanParams[k];
                    int nc = idx.Length;
                    double[,] block = ata[k];
                    int rowC = ConstraintPos(k);
                    for (int s = 0; s < nc; s++)
                    {
                        int p = ParamPos(idx[s]);
                        // Spans sharing a joint add into the same entries, which is how the sparse
                        // JᵀJ comes out.
                        for (int t = 0; t < nc; t++) sys.Add(p, ParamPos(idx[t]), block[s, t]);
                        double coeff = cj[k][s];
                        if (coeff != 0.0) { sys.Add(rowC, p, coeff); sys.Add(p, rowC, coeff); }
                    }
                    // A small negative diagonal on the constraint row.
                    sys.Add(rowC, rowC, -1e-12);
                    sys.Rhs[rowC] = -c[k];
                }
                for (int p = 0; p < P; p++)
                {
                    int row = ParamPos(p);
                    // Marquardt scaling by each parameter's own curvature, floored at 1e-9 so that
                    // an unused parameter still gets a positive diagonal.
                    sys.Add(row, row, lambda * Math.Max(adiag[p], 1e-9) + 1e-12);
                    sys.Rhs[row] = -g[p];
                }
            }
            catch (InvalidOperationException)
            {
                return null;
            }
            return sys.Solve();
        }
    }
}
