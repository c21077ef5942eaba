using System;
using System.Collections.Generic;

namespace Calrero.Core.Geometry
{
    /// <summary>
    /// Algebraic circle fit + geometric refinement (Levenberg-Marquardt) over an
    /// index range of points, with error statistics.
    /// </summary>
    public sealed class CircleFit
    {
        public bool Ok;
        public Vec2 Center;
        public double Radius;
        public double MaxDev;      // max |dist(p, circle)| over the fitted points
        public double Rms;

        /// <summary>
        /// Largest radius accepted from the algebraic fit; a larger result is
        /// treated as degenerate (Ok = false).
        /// </summary>
        public const double MaxUsableRadius = 1e9;

        public int First;          // point index range [First..Last] the fit covers
        public int Last;
        public double Sweep;       // total angular sweep, rad, signed (+CCW)

        /// <summary>
        /// The sign comes from Sweep, and a zero sweep counts as counter-clockwise.
        /// </summary>
        public double Kappa => Sweep >= 0 ? 1.0 / Radius : -1.0 / Radius;
        public int Count => Last - First + 1;

        public double Distance(Vec2 p) => Math.Abs((p - Center).Length - Radius);
        public double SignedDistance(Vec2 p) { var sg = Radius - (p - Center).Length; return Sweep >= 0 ? sg : -sg; } // CCW: inside positive; CW: outside positive

        /// <summary>Nearest point on the circle.</summary>
        public Vec2 Project(Vec2 p)
        {
            var v = p - Center;
            double len = v.Length;
            // A point at the centre is equally near every point of the circle, so +X is picked.
            if (len <= 1e-12) return Center + new Vec2(Radius, 0);
            return Center + v * (Radius / len);
        }

        /// <summary>Unit tangent at the nearest point (CCW = +90° of radial).</summary>
        public Vec2 TangentAt(Vec2 p)
        {
            var q = (p - Center).Normalized();
            var t = q.Perp;
            return Sweep >= 0 ? t : new Vec2(-t.X, -t.Y);
        }

        /// <summary>
        /// Fit a circle to points[First..Last]: algebraic fit then geometric
        /// refinement. Returns Ok=false for degenerate input (collinear/too few).
        /// </summary>
        public static CircleFit Fit(IReadOnlyList<Vec2> pts, int first, int last)
        {
            int n = last - first + 1;
            var f = new CircleFit { First = first, Last = last, Ok = false };
            // Ok = false leaves MaxDev and Rms at 0, so callers must test Ok before trusting them.
            if (n < 3) return f;

            // centroid of the set — the algebraic fit works in centroid-centred coordinates.
            double mx = 0, my = 0;
            for (int i = first; i <= last; i++) { mx += pts[i].X; my += pts[i].Y; }
            mx /= n; my /= n;

            // moments in centroid-centred coordinates u = x − mx, v = y − my, z = u² + v²
            double suu = 0, svv = 0, suv = 0, suz = 0, svz = 0, szz = 0;
            for (int i = first; i <= last; i++)
            {
                double u = pts[i].X - mx, v = pts[i].Y - my;
                double zz = u * u + v * v;
                suv += u * v;
                suu += u * u; svv += v * v;
                suz += u * zz; svz += v * zz; szz += zz * zz;
            }
            suu /= n; svv /= n; suv /= n; suz /= n; svz /= n; szz /= n; // normalise by n

            double mz = suu + svv;
            double cov = suu * svv - suv * suv;
            double varZ = szz - mz * mz;
            // characteristic polynomial P(x) = a0 + a1·x + a2·x² + a3·x³
            double a3 = 4.0 * mz;
            double a2 = -3.0 * mz * mz - szz;
            double a1 = varZ * mz + 4.0 * cov * mz - suz * suz - svz * svz;
            double a0 = suz * (suz * svv - svz * suv) + svz * (svz * suu - suz * suv) - varZ * cov;
            double a22 = a2 + a2;
            double a33 = a3 + a3 + a3;

            // Newton iteration from x = 0 towards the root of P, stopping when |P| stops decreasing.
            double x = 0;
            double y = a0;
            for (int iter = 0; iter < 99; iter++)
            {
                double dy = a1 + x * (a22 + a33 * x);            // P'(x)
                // A flat derivative gives no Newton step.
                if (dy == 0) break;
                double xNew = x - y / dy;                         // Newton update
                if (xNew == x || double.IsNaN(xNew) || double.IsInfinity(xNew)) break;
                double yNew = a0 + xNew * (a1 + xNew * (a2 + xNew * a3));
                if (Math.Abs(yNew) >= Math.Abs(y)) break;        // no improvement — stop
                x = xNew; y = yNew;
            }

            double det = x * x - x * mz + cov;
            // The centre formulas below divide by det.
            if (det == 0 || double.IsNaN(det)) return f;         // degenerate — undefined
            double A = (suz * (svv - x) - svz * suv) / det / 2.0;
            double B = (svz * (suu - x) - suz * suv) / det / 2.0;
            // centre is centroid-relative; convert back to world coords below
            double r = Math.Sqrt(A * A + B * B + mz);
            // Nearly collinear points give an enormous radius. Rejecting radii above 1e9 lets
            // callers fall back to a line.
            if (double.IsNaN(r) || double.IsInfinity(r) || r > MaxUsableRadius) return f;

            f.Center = new Vec2(A + mx, B + my);
            f.Radius = r;
            f.Ok = true;
            // Refinement starts from the algebraic circle. Stats are computed afterwards, so they
            // describe the refined circle.
            f.RefineGeometric(pts, 8);
            f.ComputeStats(pts);
            return f;
        }

        /// <summary>
        /// Geometric circle fit (Levenberg-Marquardt on signed radial distance):
        /// refines centre and radius to minimise the sum of squared residuals over
        /// points[First..Last].
        /// </summary>
        public void RefineGeometric(IReadOnlyList<Vec2> pts, int iterations)
        {
            // Between 1e7 and 1e9, the algebraic circle is kept unrefined.
            if (!Ok || Radius > 1e7) return; // no meaningful refinement for huge circles

            double lambda = 1e-3;
            double oldCost = Cost(pts, Center, Radius);

            for (int iter = 0; iter < iterations; iter++)
            {
                // Build Jacobian: accumulate JᵀJ (3×3) and g = Jᵀr per point.
                double n00 = 0, n01 = 0, n02 = 0;
                double n11 = 0, n12 = 0;
                double n22 = 0;
                double g0 = 0, g1 = 0, g2 = 0;
                for (int i = First; i <= Last; i++)
                {
                    var q = pts[i] - Center;
                    double len = q.Length;
                    // A point at the centre has no radial direction. It is left out of the normal
                    // equations but still counted by Cost.
                    if (len < 1e-12) continue;
                    // These are the partial derivatives of the residual len − Radius: towards the
                    // centre coordinates (ux, uy) and the radius (ur = −1).
                    double ux = -q.X / len, uy = -q.Y / len;
                    double ur = -1.0;
                    double e = len - Radius;
                    n00 += ux * ux; n01 += ux * uy; n02 += ux * ur;
                    n11 += uy * uy; n12 += uy * ur;
                    n22 += ur * ur;
                    g0 += ux * e; g1 += uy * e; g2 += ur * e;
                }

                bool accepted = false;
                for (int t = 0; t < 6 && !accepted; t++)
                {
                    // Only the diagonal is damped, scaled by 1 + λ, so a larger λ gives shorter,
                    // steadier steps.
                    double d00 = n00 * (1 + lambda), d11 = n11 * (1 + lambda), d22 = n22 * (1 + lambda);
                    // Solves JᵀJ with the damped diagonal times δ = −Jᵀr, giving the changes to
                    // the centre and radius.
                    var delta = Solve3(d00, n01, n02, d11, n12, d22, -g0, -g1, -g2);
                    // A singular system or a non-positive radius raises λ tenfold and retries, at
                    // most 6 times per iteration.
                    if (delta == null) { lambda *= 10.0; continue; }
                    var cand = new Vec2(Center.X + delta[0], Center.Y + delta[1]);
                    double candR = Radius + delta[2];
                    if (candR <= 0) { lambda *= 10.0; continue; }
                    double candCost = Cost(pts, cand, candR);
                    if (candCost < oldCost)
                    {
                        Center = cand; Radius = candR;
                        // A relative drop under 1e-14 counts as converged: the step is kept and
                        // refinement ends.
                        bool tiny = (oldCost - candCost) < 1e-14 * Math.Max(1.0, oldCost);
                        oldCost = candCost;
                        // Success relaxes the damping, floored at 1e-12.
                        lambda = Math.Max(lambda / 3.0, 1e-12);
                        accepted = true;
                        if (tiny) { return; }
                    }
                    else
                    {
                        lambda *= 10.0;
                    }
                }
                // If no try lowered the cost, the last accepted circle stays.
                if (!accepted) return;
            }
        }

        /// <summary>Sum of squared signed radial residuals over points[First..Last].</summary>
        private double Cost(IReadOnlyList<Vec2> pts, Vec2 c, double r)
        {
            double sum = 0;
            for (int i = First; i <= Last; i++)
            {
                double e = (pts[i] - c).Length - r;
                sum += e * e;
            }
            return sum;
        }

        /// <summary>Solve a symmetric 3×3 linear system via its adjugate; null if singular.</summary>
        private static double[] Solve3(double a, double b, double c, double d, double e, double f,
                                       double r0, double r1, double r2)
        {
            double det = a * (d * f - e * e) - b * (b * f - e * c) + c * (b * e - d * c);
            // The threshold is near the smallest doubles, so anything larger is inverted however
            // ill-conditioned.
            if (Math.Abs(det) < 1e-300) return null;
            double i00 = (d * f - e * e) / det, i01 = (c * e - b * f) / det, i02 = (b * e - c * d) / det;
            double i11 = (a * f - c * c) / det, i12 = (b * c - a * e) / det, i22 = (a * d - b * b) / det;
            return new[] {
                i00 * r0 + i01 * r1 + i02 * r2,
                i01 * r0 + i11 * r1 + i12 * r2,
                i02 * r0 + i12 * r1 + i22 * r2
            };
        }

        /// <summary>Compute MaxDev, Rms, Sweep for points[First..Last].</summary>
        public void ComputeStats(IReadOnlyList<Vec2> pts)
        {
            // MaxDev/Rms: radial distance of each point from the circle
            double maxDev = 0, sumSq = 0;
            for (int i = First; i <= Last; i++)
            {
                double e = Math.Abs((pts[i] - Center).Length - Radius);
                if (e > maxDev) maxDev = e;
                sumSq += e * e;
            }
            MaxDev = maxDev;
            Rms = Math.Sqrt(sumSq / Count);

            // Sweep: sum of signed angles between consecutive points
            double sweep = 0;
            // Summing per-step angles lets the total exceed a half or a full turn, which one
            // first-to-last angle could not show. The sign gives the travel direction.
            var prev = pts[First] - Center;
            for (int i = First + 1; i <= Last; i++)
            {
                var cur = pts[i] - Center;
                sweep += MathUtil.SignedAngle(prev, cur);
                prev = cur;
            }
            Sweep = sweep;
        }
    }
}
