/*
 * Maps a deviation relative to the tolerance (1.0 means exactly at the limit) to colours for the
 * preview. Bucket picks one of five discrete classes for whiskers and the legend, while
 * DeviationColor gives a continuous ramp over the same colours, and fixed colours are provided for
 * the other preview elements.
 */
using System;
using System.Drawing;

namespace Calrero
{
    /// <summary>
    /// Colour scale of the deviation preview: relative to the tolerance (1.0 = the tolerance
    /// limit). Legend bucket = the five whisker classes.
    /// </summary>
    public static class Palette
    {
        // whisker / bucket limits (relative to tolerance)
        private static readonly double[] BucketLimits = { 0.25, 0.50, 0.80, 1.00, double.MaxValue };

        public static readonly Color[] BucketColors =
        {
            Color.FromArgb(30, 110, 255),   // < 25 %
            Color.FromArgb(40, 190, 90),    // 25-50 %
            Color.FromArgb(250, 210, 0),    // 50-80 %
            Color.FromArgb(255, 120, 0),    // 80-100 %
            Color.FromArgb(230, 0, 0)       // over
        };

        public static readonly string[] BucketLabels =
        {
            "< 25 %", "25-50 %", "50-80 %", "80-100 %", "over"
        };

        public const int BucketCount = 5;

        /// <summary>
        /// Returns the first bucket whose limit exceeds the value. For example, 0.6 gives bucket 2
        /// and exactly 1.0 gives 4. A NaN value fails every comparison and also ends in bucket 4.
        /// </summary>
        public static int Bucket(double relative)
        {
            for (int i = 0; i < BucketCount; i++)
                if (relative < BucketLimits[i]) return i;
            return BucketCount - 1;
        }

        /// <summary>Smooth ramp over relative deviation for the inline label / vector colour.</summary>
        public static Color DeviationColor(double t)
        {
            if (double.IsNaN(t)) return Color.Gray;
            if (t > 1.0) return Over;
            // The ramp blends the first four bucket colours with stops at 0, 0.5, 0.8 and 1.0. For
            // example, t = 0.65 gives f = (0.65 - 0.5) / 0.3 = 0.5, halfway between green and
            // yellow, which is (145, 200, 45). Values at or below 0 get the first colour, exactly
            // 1.0 gives orange, and anything above 1.0 gives Over.
            double[] l = { 0.0, 0.5, 0.8, 1.0 };
            Color[] c = { BucketColors[0], BucketColors[1], BucketColors[2], BucketColors[3] };
            if (t <= 0) return c[0];
            for (int i = 1; i < l.Length; i++)
            {
                if (t <= l[i])
                {
                    double f = (t - l[i - 1]) / (l[i] - l[i - 1]);
                    return Lerp(c[i - 1], c[i], f);
                }
            }
            return c[c.Length - 1];
        }

        /// <summary>
        /// Interpolates each channel separately and rounds it; alpha is not blended, so the result
        /// is opaque.
        /// </summary>
        private static Color Lerp(Color a, Color b, double f)
        {
            return Color.FromArgb(
                (int)Math.Round(a.R + (b.R - a.R) * f),
                (int)Math.Round(a.G + (b.G - a.G) * f),
                (int)Math.Round(a.B + (b.B - a.B) * f));
        }

        public static readonly Color Line = Color.FromArgb(0, 90, 220);
        public static readonly Color Arc = Color.FromArgb(0, 160, 60);
        public static readonly Color ArcCcw = Color.FromArgb(0, 160, 60);
        public static readonly Color ArcCw = Color.FromArgb(150, 60, 200);
        public static readonly Color Connector = Color.FromArgb(200, 120, 0);
        public static readonly Color Corner = Color.Red;
        public static readonly Color Over = Color.FromArgb(230, 0, 0);
        public static readonly Color Excluded = Color.Orange;
        public static readonly Color Outlier = Color.Magenta;
        public static readonly Color Chain = Color.Gray;
        public static readonly Color Selected = Color.Gold;
        public static readonly Color CombCcw = Color.FromArgb(0, 170, 90);
        public static readonly Color CombCw = Color.FromArgb(170, 70, 210);
    }
}
