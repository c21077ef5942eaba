using System;

namespace Calrero.Core.Geometry
{
    public static class MathUtil
    {
        public const double Tau = 2.0 * Math.PI;

        /// <summary>Signed angle from a to b, radians in (-π, π]; positive = counter-clockwise.</summary>
        public static double SignedAngle(Vec2 a, Vec2 b) => WrapAngle(Math.Atan2(a.Cross(b), a.Dot(b)));

        /// <summary>Wraps an angle into (-π, π].</summary>
        public static double WrapAngle(double a)
        {
            a = Math.IEEERemainder(a, Tau);
            // IEEERemainder gives [-π, π]; -π is folded onto +π.
            return a <= -Math.PI ? a + Tau : a;
        }

        public static double Clamp(double v, double lo, double hi) => v < lo ? lo : v > hi ? hi : v;

        public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;

        /// <summary>Median of the values (the mean of the middle two for an even count); the array is not changed.</summary>
        public static double Median(double[] values)
        {
            if (values.Length == 0) return double.NaN;
            var sorted = (double[])values.Clone();
            Array.Sort(sorted);
            int mid = sorted.Length / 2;
            return sorted.Length % 2 == 1 ? sorted[mid] : 0.5 * (sorted[mid - 1] + sorted[mid]);
        }
    }
}
