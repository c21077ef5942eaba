using System;
using System.Globalization;

namespace Calrero.Core.Geometry
{
    /// <summary>
    /// One segment of a G1 chain: a line (κ = 0) or a circular arc starting at P
    /// with unit tangent T, signed curvature Kappa and length L. Each segment
    /// starts where the previous one ended.
    /// </summary>
    public struct ChainSegment
    {
        public Vec2 P;
        public Vec2 T;
        public double Kappa;
        public double L;

        public const double StraightEps = 1e-9;   // |κs| below this ⇒ straight/series form (avoids 1/κ blowup)

        public ChainSegment(Vec2 p, Vec2 t, double kappa, double l)
        {
            P = p; T = t; Kappa = kappa; L = l;
        }

        /// <summary>A straight (line) segment: zero curvature.</summary>
        public bool IsLine => Kappa == 0;
        /// <summary>Arc radius 1/|κ| — +∞ for a line.</summary>
        public double Radius => Kappa != 0 ? 1.0 / System.Math.Abs(Kappa) : double.PositiveInfinity;
        /// <summary>
        /// Signed turning angle κ·L over this segment, radians: positive =
        /// left/CCW, negative = right/CW, zero = line.
        /// </summary>
        public double Sweep => Kappa * L;
        /// <summary>Unit normal: T rotated +90° (towards the centre for κ &gt; 0).</summary>
        public Vec2 Normal => T.Perp;
        /// <summary>Arc centre (valid only when Kappa != 0): P + (1/κ)·T⊥.</summary>
        public Vec2 Center => P + T.Perp * (1.0 / Kappa);
        /// <summary>End point of this segment.</summary>
        public Vec2 End => PointAt(L);
        /// <summary>Unit tangent at this segment's end — becomes the next segment's start tangent.</summary>
        public Vec2 EndTangent => TangentAt(L);

        /// <summary>Point at arc length s from P; a second-order series is used when |κs| is tiny.</summary>
        public Vec2 PointAt(double s)
        {
            double phi = Kappa * s;
            if (System.Math.Abs(phi) < StraightEps)
                return P + T * s + T.Perp * (0.5 * Kappa * s * s);
            // For κ > 0 the arc turns towards T.Perp, that is, to the left.
            return P + T * (System.Math.Sin(phi) / Kappa) + T.Perp * ((1.0 - System.Math.Cos(phi)) / Kappa);
        }

        /// <summary>Unit tangent at arc length s: T rotated by κs.</summary>
        public Vec2 TangentAt(double s)
        {
            double phi = Kappa * s;
            if (System.Math.Abs(phi) < StraightEps) return T;
            return T.Rotate(phi);
        }

        /// <summary>
        /// Distance to a point over the BOUNDED segment; also returns arc
        /// parameter s (0..L) and SIGNED distance (positive on the T.Perp side).
        /// </summary>
        public double Distance(Vec2 q, out double s, out double signed)
        {
            if (System.Math.Abs(Kappa) < 1e-12)
            {
                var v = q - P;
                double along = T.Dot(v);
                // signed is set before clamping. Past either end it stays the perpendicular offset
                // to the infinite line, while the return value is the endpoint distance.
                signed = T.Cross(v);
                if (along < 0) { s = 0; return Vec2.Distance(q, P); }
                if (along > L) { s = L; return Vec2.Distance(q, End); }
                s = along;
                return System.Math.Abs(signed);
            }
            double r = 1.0 / System.Math.Abs(Kappa);
            Vec2 c = Center;
            var vc = q - c;
            double dc = vc.Length;
            // For κ > 0 the centre lies on the T.Perp side, so a point inside the circle gets a
            // positive value, matching the straight case.
            signed = Kappa > 0 ? -(dc - r) : (dc - r);   // same side convention as the straight case
            // angular coordinate of q around the centre, w.r.t. start point
            double ang = MathUtil.SignedAngle(P - c, vc);
            // The angle is measured in travel direction and wrapped into [0, 2π).
            double t = Kappa > 0 ? ang : -ang;
            if (t < 0) t += MathUtil.Tau;
            double sweep = System.Math.Abs(Kappa * L);
            // If |κL| is 2π or more, every direction counts as inside the arc.
            if (t <= sweep) { s = t * r; return System.Math.Abs(dc - r); }
            // beyond the end: distance to the nearer endpoint
            double pastEnd = t - sweep;
            double fromStart = MathUtil.Tau - t;
            // Both endpoints lie on the circle, so the smaller angular gap also picks the nearer
            // endpoint.
            if (fromStart <= pastEnd) { s = 0; return Vec2.Distance(q, P); }
            s = L; return Vec2.Distance(q, End);
        }

        public double Distance(Vec2 q) { double s, sg; return Distance(q, out s, out sg); }

        /// <summary>
        /// The signed radial (or perpendicular) distance when q projects strictly
        /// inside the segment, else the unsigned distance to the nearer endpoint.
        /// </summary>
        public double Residual(Vec2 q, out double s)
        {
            double d = Distance(q, out s, out double signed);
            // The unsigned endpoint distance is also returned at exactly s = 0 or s = L.
            return s > 0 && s < L ? signed : d;
        }

        /// <summary>Unbounded signed distance (positive on the T.Perp side).</summary>
        public double SignedDistanceUnbounded(Vec2 q)
        {
            if (System.Math.Abs(Kappa) < 1e-12) return T.Cross(q - P);
            double r = 1.0 / System.Math.Abs(Kappa);
            double dc = (q - Center).Length;
            double sg = dc - r;
            return Kappa > 0 ? -sg : sg;
        }

        /// <summary>
        /// Coordinate of q along this segment in travel direction: the projection
        /// on T for a line; for an arc, the travel-direction angle from P wrapped
        /// to [0, 2π) divided by |κ|.
        /// </summary>
        public double ParamAlong(Vec2 q)
        {
            if (System.Math.Abs(Kappa) < 1e-12) return T.Dot(q - P);
            Vec2 c = Center;
            // κ>0: travel CCW; κ<0: travel CW, so the clockwise angle is measured.
            double ang = MathUtil.SignedAngle(P - c, q - c);
            double sg = Kappa > 0 ? ang : -ang;
            // A point just before P wraps to nearly 2π/|κ|, beyond the end. ParamAlongSigned keeps
            // such a point negative.
            if (sg < 0) sg += MathUtil.Tau;
            return sg / System.Math.Abs(Kappa);
        }

        /// <summary>
        /// Like ParamAlong, but without wrapping: the signed travel-direction angle
        /// from P divided by |κ|, so positions just before the start come out negative.
        /// </summary>
        public double ParamAlongSigned(Vec2 q)
        {
            if (System.Math.Abs(Kappa) < 1e-12) return T.Dot(q - P);
            Vec2 c = Center;
            double ang = MathUtil.SignedAngle(P - c, q - c);
            double sg = Kappa > 0 ? ang : -ang;
            return sg / System.Math.Abs(Kappa);
        }

        /// <summary>
        /// InvariantCulture keeps '.' as the decimal separator whatever the locale.
        /// </summary>
        public override string ToString()
            => Kappa == 0
               ? string.Format(CultureInfo.InvariantCulture, "Line P={0} T={1} L={2:F2}", P, T, L)
               : string.Format(CultureInfo.InvariantCulture, "Arc P={0} T={1} R={2:F2} sweep={3:F2}deg L={4:F2}",
                   P, T, Radius, Sweep * 180.0 / System.Math.PI, L);
    }
}
