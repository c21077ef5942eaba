/*
 * Prepares a raw point list for fitting in three independent steps. The first drops each point
 * lying within a tolerance of an earlier kept point. The second estimates the typical spacing as
 * the median nearest-neighbour distance. The third merges the points in each occupied grid cell
 * into their centroid. Results are given as indices into the original list, so callers can map
 * back to the source points.
 */
using System;
using System.Collections.Generic;
using Calrero.Core.Geometry;

namespace Calrero.Core.Pipeline
{
    /// <summary>
    /// Pre-processing: dedupe coincident points and thin ultra-dense
    /// runs to the dominant spacing, while remembering the mapping back to source indices.
    /// </summary>
    public static class Preprocess
    {
        /// <summary>Remove points closer than eps; returns indices kept and the indices of the duplicates.</summary>
        public static int[] RemoveDuplicates(IReadOnlyList<Vec2> pts, double eps, out int[] duplicates)
        {
            var kept = new List<int>(pts.Count);
            var dupes = new List<int>();
            if (pts.Count == 0) { duplicates = dupes.ToArray(); return kept.ToArray(); }
            // Cells are four times eps, with a floor of 1e-6 so that an eps of zero still gives a
            // usable cell size.
            var grid = new SpatialGrid(pts, Math.Max(eps, 1e-6) * 4);
            var isKept = new bool[pts.Count];
            var cands = new List<int>();
            for (int i = 0; i < pts.Count; i++)
            {
                cands.Clear();
                grid.Query(pts[i], eps, cands);
                bool isDupe = false;
                foreach (var c in cands)
                {
                    // Only earlier points that were themselves kept count, so the first point of a
                    // cluster wins and a point is never judged against another dropped duplicate.
                    if (c < i && isKept[c]) { isDupe = true; break; }
                }
                if (isDupe) dupes.Add(i);
                else
                {
                    kept.Add(i);
                    isKept[i] = true;
                }
            }
            duplicates = dupes.ToArray();
            return kept.ToArray();
        }

        /// <summary>Estimate dominant inter-point spacing via nearest-neighbour median.</summary>
        public static double EstimateSpacing(IReadOnlyList<Vec2> pts, out double[] nnDist)
        {
            int n = pts.Count;
            nnDist = new double[n];
            // With fewer than two points there is no neighbour, so the spacing defaults to 1.0 and
            // every nnDist entry stays zero.
            if (n < 2) return 1.0;
            // diagonal extent
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var p in pts) { if (p.X < minX) minX = p.X; if (p.X > maxX) maxX = p.X; if (p.Y < minY) minY = p.Y; if (p.Y > maxY) maxY = p.Y; }
            double diag = Math.Max(Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY)), 1e-6);
            // The cell size aims at about one point per cell: a diagonal of 100 with 400 points
            // gives cells of 5.
            double cell = Math.Max(diag / Math.Sqrt(n), 1e-6);
            var grid = new SpatialGrid(pts, cell);
            for (int i = 0; i < n; i++)
            {
                grid.Nearest(pts[i], diag, i, out double d);
                nnDist[i] = d;
            }
            var sorted = new List<double>(n);
            // Infinite distances are left out so they cannot pull the median; if all are infinite,
            // the 1.0 default is returned.
            foreach (var d in nnDist) if (!double.IsInfinity(d)) sorted.Add(d);
            if (sorted.Count == 0) return 1.0;
            return MathUtil.Median(sorted.ToArray());
        }

        /// <summary>Merge points sharing a grid cell of size cellSize (representative = centroid).</summary>
        public static List<Representative> Thin(IReadOnlyList<Vec2> pts, IReadOnlyList<int> indices, double cellSize)
        {
            var buckets = new Dictionary<long, Representative>();
            double inv = 1.0 / Math.Max(cellSize, 1e-9);
            var reps = new List<Representative>();
            foreach (var idx in indices)
            {
                var p = pts[idx];
                long ix = (long)Math.Floor(p.X * inv), iy = (long)Math.Floor(p.Y * inv);
                // The column index fills the high 32 bits and the masked row index the low 32, so
                // a negative row does not sign-extend over the column; cellSize 0.5 and point
                // (1.2, -0.3) give ix 2 and iy -1.
                long key = (ix << 32) ^ (iy & 0xffffffff);
                if (!buckets.TryGetValue(key, out var r))
                {
                    r = new Representative();
                    buckets[key] = r;
                    reps.Add(r);
                }
                r.RawIndices.Add(idx);
            }
            // Centroids are computed only after every point is bucketed, and representatives keep
            // the order in which their cells first appeared.
            foreach (var r in reps)
            {
                double sx = 0, sy = 0;
                foreach (var i in r.RawIndices) { sx += pts[i].X; sy += pts[i].Y; }
                r.Position = new Vec2(sx / r.RawIndices.Count, sy / r.RawIndices.Count);
            }
            return reps;
        }
    }
}
