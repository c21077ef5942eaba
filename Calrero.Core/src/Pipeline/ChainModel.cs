using System;
using System.Collections.Generic;
using Calrero.Core.Geometry;

namespace Calrero.Core.Pipeline
{
    /// <summary>
    /// The parameterised chain of line and circular-arc segments being fitted.
    /// </summary>
    /// <remarks>
    /// Carrying heading and curvature as fitted parameters — rather than re-deriving
    /// the tangent at each segment start from a global pass — is what holds tangent
    /// continuity: every segment starts where its predecessor ended, with the
    /// predecessor's end tangent.
    /// </remarks>
    public sealed class ChainModel
    {
        public Vec2 P0;
        public double Phi0;            // heading of segment 0
        public double[] Kappa;         // signed curvature per segment (0 for Line)
        public double[] L;             // arc-length per segment
        public bool[] IsLine;
        public bool Closed;

        public int Count => L.Length;

        public ChainModel Clone() => new ChainModel
        {
            P0 = P0,
            Phi0 = Phi0,
            Closed = Closed,
            Kappa = (double[])Kappa.Clone(),
            L = (double[])L.Clone(),
            IsLine = (bool[])IsLine.Clone()
        };

        public ChainSegment[] Evaluate()
        {
            ChainSegment[] segs = new ChainSegment[Count];
            Vec2 p = P0;
            Vec2 t = Vec2.FromAngle(Phi0);
            for (int i = 0; i < Count; i++)
            {
                double k = IsLine[i] ? 0.0 : Kappa[i];
                // Each segment starts at its predecessor's end with the predecessor's end tangent,
                // so any change to a parameter moves every later segment.
                segs[i] = new ChainSegment(p, t, k, L[i]);
                p = segs[i].End;
                t = segs[i].EndTangent;
            }
            return segs;
        }

        /// <summary>
        /// Re-evaluate segments starting at <paramref name="from"/>, reusing the segments
        /// before it unchanged.
        /// </summary>
        public void EvaluateFrom(ChainSegment[] segs, int from)
        {
            Vec2 p;
            Vec2 t;
            if (from == 0)
            {
                p = P0;
                t = Vec2.FromAngle(Phi0);
            }
            else
            {
                // The segments before from must already match the current parameters, since the
                // walk resumes from their end.
                p = segs[from - 1].End;
                t = segs[from - 1].EndTangent;
            }
            for (int i = from; i < Count; i++)
            {
                double k = IsLine[i] ? 0.0 : Kappa[i];
                segs[i] = new ChainSegment(p, t, k, L[i]);
                p = segs[i].End;
                t = segs[i].EndTangent;
            }
        }

        /// <summary>
        /// Seed the chain constructively: walking the drawing, each segment inherits the
        /// tangent its predecessor ended with, and its curvature is chosen by a
        /// tangent-constrained circle fit to the segment's own points.
        /// Every tangent is therefore exact and inherited, not estimated independently per
        /// boundary as in <see cref="FromPrimitives"/>.
        /// </summary>
        public static ChainModel FromPrimitivesConstructive(IReadOnlyList<Vec2> pts,
            List<Primitive> prims, bool closed, int signClamp)
        {
            int n = prims.Count;
            ChainModel m = new ChainModel
            {
                Closed = closed,
                Kappa = new double[n],
                L = new double[n],
                IsLine = new bool[n]
            };

            // The chain starts where the first sample projects onto the first primitive, not at
            // the raw sample.
            Vec2 p = prims[0].Project(pts[prims[0].A]);
            Vec2 t = prims[0].TangentAt(p);
            m.P0 = p;
            m.Phi0 = t.Angle;

            Vec2 cp = p;
            Vec2 ct = t;
            for (int i = 0; i < n; i++)
            {
                Primitive pr = prims[i];
                m.IsLine[i] = pr.IsLine;
                double k = 0;
                if (!pr.IsLine)
                {
                    k = TangentConstrainedCurvature(pts, pr.A, pr.B, cp, ct);
                    // The sign clamp turns a curve of the wrong sign into zero curvature, but
                    // IsLine stays false.
                    if (signClamp > 0 && k < 0) k = 0;
                    if (signClamp < 0 && k > 0) k = 0;
                }
                m.Kappa[i] = k;
                // A unit length is used only so End can be evaluated; the real length is set
                // below.
                ChainSegment provisional = new ChainSegment(cp, ct, k, 1.0);
                // Param extent along the segment: from its start to the last sample,
                // and — on the closing segment — on to the chain's start instead when
                // that lies further than half the way to the sample.
                double len = ParamAlong(provisional, pts[pr.B]);
                if (closed && i == n - 1)
                {
                    double back = ParamAlong(provisional, p);
                    // Closing the loop at the chain's start can beat stopping at the last sample,
                    // which lies just short of it.
                    if (back > len * 0.5) len = back;
                }
                // The negated comparison also catches NaN.
                if (!(len > 0.001))
                    len = Math.Max(Vec2.Distance(cp, pts[pr.B]), 0.001);
                m.L[i] = len;
                provisional.L = len;
                cp = provisional.End;
                ct = provisional.EndTangent;
            }
            return m;
        }

        static double ParamAlong(ChainSegment seg, Vec2 q)
        {
            if (seg.Kappa == 0) return seg.T.Dot(q - seg.P);
            Vec2 ctr = seg.Center;
            double sweep = MathUtil.SignedAngle(seg.P - ctr, q - ctr);
            double forwardSweep = seg.Kappa > 0 ? sweep : -sweep;
            // Wrapping puts the result in [0, 2π/|κ|), so a point just behind the start reads as
            // almost a full circle.
            if (forwardSweep < 0) forwardSweep += MathUtil.Tau;
            return forwardSweep / Math.Abs(seg.Kappa);
        }

        /// <summary>
        /// Curvature of the circle through point <c>p</c> with tangent <c>t</c> there that
        /// best fits the points <paramref name="a"/>..<paramref name="b"/>.
        /// 
        /// With normal <c>n = rot90(t)</c> and <c>rel = q - p</c>, a point lies on the circle
        /// when <c>kappa·|rel|² = 2·(rel·n)</c>. The least-squares solution of that linear
        /// equation is the warm start:
        /// <code>
        ///   kappa = sum(2·(rel·n)·|rel|²) / sum(|rel|⁴)
        /// </code>
        /// It is then refined by up to four Newton steps, with finite-difference derivatives,
        /// on the geometric cost <c>sum(|q - c_q| - r)²</c>. A step larger than the current
        /// curvature is cut to half of it, and a step is kept only if it lowers the cost.
        /// </summary>
        public static double TangentConstrainedCurvature(IReadOnlyList<Vec2> pts,
            int a, int b, Vec2 p, Vec2 t)
        {
            Vec2 normal = t.Perp;
            double A = 0, B = 0;
            for (int i = a; i <= b; i++)
            {
                Vec2 rel = pts[i] - p;
                double tc = t.Dot(rel);
                double nn = normal.Dot(rel);
                double rr = tc * tc + nn * nn;
                A += 2 * nn * rr;
                B += rr * rr;
            }
            // B is zero only when every point coincides with p, and then zero curvature (a line)
            // is returned.
            if (B <= 0) return 0;
            double k = A / B;

            // Near-zero curvature skips refinement, since GeomCost divides by kappa.
            for (int iter = 0; iter < 4 && Math.Abs(k) > 1e-12; iter++)
            {
                double cur = GeomCost(pts, a, b, p, normal, k);
                // The difference step is scaled to the curvature, with a floor that stops h from
                // becoming zero.
                double h = Math.Max(Math.Abs(k) * 0.0001, 1e-12);
                double kp = GeomCost(pts, a, b, p, normal, k + h);
                double km = GeomCost(pts, a, b, p, normal, k - h);
                double d1 = (kp - km) / (2 * h);
                double d2 = (kp - 2 * cur + km) / (h * h);
                // A non-positive second derivative means the cost is not locally convex, so a
                // Newton step could go uphill.
                if (d2 <= 0) break;
                double dk = -d1 / d2;
                if (Math.Abs(dk) > Math.Abs(k)) dk = Math.Sign(dk) * Math.Abs(k) * 0.5;
                double kn = k + dk;
                if (!(GeomCost(pts, a, b, p, normal, kn) < cur)) break;
                k = kn;
            }

            return k;
        }

        /// <summary>
        /// Sum of squares of <c>|q - c_q| - r</c>, the circle-fit residual being minimised. A
        /// circle through <paramref name="p"/> with the given tangent is fully determined by its
        /// signed curvature, so this is scalar in <paramref name="kappa"/>.
        /// </summary>
        static double GeomCost(IReadOnlyList<Vec2> pts, int a, int b,
            Vec2 p, Vec2 nrm, double kappa)
        {
            // The centre sits 1/kappa along the normal, so the sign of kappa decides which side of
            // the tangent the circle lies on.
            Vec2 cq = p + nrm * (1.0 / kappa);
            double r = 1.0 / Math.Abs(kappa);
            double s = 0;
            for (int i = a; i <= b; i++)
            {
                // Distance to the circle centre minus the circle radius, i.e. how far the point
                // sits in front of or behind that circle's boundary.
                double e = (pts[i] - cq).Length - r;
                s += e * e;
            }
            return s;
        }

        /// <summary>
        /// Seed the chain from the primitives directly: each joint is the midpoint of the
        /// neighbouring primitives' projected ends, the last coinciding with the first when
        /// closed, and each segment keeps its primitive's curvature.
        /// </summary>
        public static ChainModel FromPrimitives(IReadOnlyList<Vec2> pts,
            List<Primitive> prims, bool closed)
        {
            int n = prims.Count;
            ChainModel m = new ChainModel
            {
                Closed = closed,
                Kappa = new double[n],
                L = new double[n],
                IsLine = new bool[n]
            };

            Vec2[] joints = new Vec2[n + 1];
            joints[0] = prims[0].Project(pts[prims[0].A]);
            for (int i = 1; i < n; i++)
            {
                Vec2 outgoing = prims[i - 1].Project(pts[prims[i - 1].B]);
                Vec2 incoming = prims[i].Project(pts[prims[i].A]);
                // Averaging splits the gap or overlap between neighbouring primitives evenly at
                // each joint.
                joints[i] = (outgoing + incoming) * 0.5;
            }
            joints[n] = closed ? joints[0] : prims[n - 1].Project(pts[prims[n - 1].B]);

            m.P0 = joints[0];
            m.Phi0 = prims[0].TangentAt(joints[0]).Angle;
            for (int i = 0; i < n; i++)
            {
                m.IsLine[i] = prims[i].IsLine;
                m.Kappa[i] = prims[i].Kappa;
                double len = prims[i].ArcLengthBetween(
                    prims[i].Project(joints[i]), prims[i].Project(joints[i + 1]));
                // The negated comparison catches NaN as well as zero and negative lengths.
                if (!(len > 0)) len = Math.Max(Vec2.Distance(joints[i], joints[i + 1]), 0.001);
                m.L[i] = len;
            }
            return m;
        }
    }
}
