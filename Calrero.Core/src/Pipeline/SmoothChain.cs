using System;
using Calrero.Core.Geometry;

namespace Calrero.Core.Pipeline
{
    /// <summary>
    /// A smoothed polyline resampled at uniform arc-length, with the arc-length of
    /// each sample.
    /// </summary>
    public sealed class SmoothChain
    {
        /// <summary>Index into <see cref="Samples"/>, wrapping for a closed chain and clamping for an open one.</summary>
        public int Idx(int i)
        {
            int n = Samples.Length;
            if (Closed)
            {
                // The C# remainder keeps the sign of the dividend, so negative indices need the
                // added n.
                i %= n;
                if (i < 0) i += n;
                return i;
            }
            return i < 0 ? 0 : (i >= n ? n - 1 : i);
        }

        /// <summary>Unit direction of a central difference at sample <paramref name="i"/>.</summary>
        public Vec2 Direction(int i, int half)
        {
            Vec2 d = Samples[Idx(i - half)];
            Vec2 f = Samples[Idx(i + half)] - d;
            // If the two samples coincide, the nearer neighbours are tried, and failing that +X is
            // returned so the result is always a unit vector.
            if (f.LengthSquared < 1e-18)
            {
                f = Samples[Idx(i + 1)] - Samples[Idx(i - 1)];
                if (f.LengthSquared < 1e-18) return new Vec2(1, 0);
            }
            return f.Normalized();
        }

        public Vec2[] Samples;
        public double[] S;
        public bool Closed;
        public double Length;
        public double Step;
        public int Count => Samples.Length;
    }
}
