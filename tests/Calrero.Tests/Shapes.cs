using System;
using System.Collections.Generic;
using Calrero.Core.Geometry;

namespace Calrero.Tests
{
    /// <summary>Scanned-looking test shapes, made in code.</summary>
    internal static class Shapes
    {
        /// <summary>
        /// A 200 x 100 rectangle with R20 corners at three corners and a sharp one at the origin,
        /// sampled every <paramref name="spacing"/>, with uniform noise of ±<paramref name="noise"/>, shuffled.
        /// </summary>
        public static List<Vec2> RoundedRectangle(double spacing = 1.0, double noise = 0.2, int seed = 1)
        {
            const double w = 200, h = 100, r = 20;
            var pts = new List<Vec2>();
            void Line(Vec2 a, Vec2 b)
            {
                int n = (int)Math.Round(Vec2.Distance(a, b) / spacing);
                for (int i = 0; i < n; i++) pts.Add(a + (b - a) * ((double)i / n));
            }
            void Arc(Vec2 c, double from)
            {
                int n = (int)Math.Round(r * Math.PI / 2 / spacing);
                for (int i = 0; i < n; i++) pts.Add(c + Vec2.FromAngle(from + Math.PI / 2 * i / n) * r);
            }
            Line(new Vec2(0, 0), new Vec2(w - r, 0));
            Arc(new Vec2(w - r, r), -Math.PI / 2);
            Line(new Vec2(w, r), new Vec2(w, h - r));
            Arc(new Vec2(w - r, h - r), 0);
            Line(new Vec2(w - r, h), new Vec2(r, h));
            Arc(new Vec2(r, h - r), Math.PI / 2);
            Line(new Vec2(0, h - r), new Vec2(0, 0));
            return Scramble(pts, noise, seed);
        }

        /// <summary>Adds uniform noise and shuffles, as a scanner's unordered output.</summary>
        public static List<Vec2> Scramble(List<Vec2> pts, double noise, int seed)
        {
            var rnd = new Random(seed);
            var res = new List<Vec2>(pts.Count);
            foreach (var p in pts) res.Add(p + new Vec2((rnd.NextDouble() * 2 - 1) * noise, (rnd.NextDouble() * 2 - 1) * noise));
            for (int i = res.Count - 1; i > 0; i--)
            {
                int j = rnd.Next(i + 1);
                (res[i], res[j]) = (res[j], res[i]);
            }
            return res;
        }
    }
}
