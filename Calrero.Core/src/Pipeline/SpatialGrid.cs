/*
 * Groups a point list into a uniform grid over its bounding box, then answers radius, nearest and
 * k-nearest queries by scanning only nearby cells. The constructor sizes the grid, doubling the
 * cell width until there are at most four million cells. It then stores point indices grouped by
 * cell in compressed form. Coordinates map to cells with clamping, so positions outside the box
 * fall into border cells. Nearest and KNearest grow square rings outward from the query's cell and
 * stop once the next ring cannot hold anything closer. Cells are computed once from the list the
 * grid keeps by reference, so later changes to that list leave the grid stale.
 */
using System;
using System.Collections.Generic;
using Calrero.Core.Geometry;

namespace Calrero.Core.Pipeline
{
    /// <summary>
    /// Uniform spatial hash over a point set, stored cell by cell (CSR), for
    /// radius, nearest-neighbour and k-nearest queries.
    /// </summary>
    public sealed class SpatialGrid
    {
        readonly IReadOnlyList<Vec2> _pts;
        /// <summary>
        /// Cell width, at least 1e-9 so the divisions stay finite; the constructor doubles it as
        /// needed.
        /// </summary>
        readonly double _cell;              // widened if the grid would get too large
        readonly double _minX, _minY;
        readonly int _nx, _ny;
        /// <summary>
        /// Has one entry more than there are cells and holds prefix sums of per-cell counts, so
        /// cell c owns _items[_cellStart[c]] up to _cellStart[c+1]-1.
        /// </summary>
        readonly int[] _cellStart;          // CSR: item range per cell
        readonly int[] _items;              // point indices sorted by cell

        public int Count => _pts.Count;
        public double CellSize => _cell;
        public int CellsX => _nx;
        public int CellsY => _ny;

        public SpatialGrid(IReadOnlyList<Vec2> pts, double cellSize)
        {
            _pts = pts;
            _cell = Math.Max(cellSize, 1e-9);
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            for (int i = 0; i < pts.Count; i++)
            {
                var p = pts[i];
                if (p.X < minX) minX = p.X;
                if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.Y > maxY) maxY = p.Y;
            }
            // With no points the bounds would keep their sentinels; a zero box gives a single 1×1
            // grid instead.
            if (pts.Count == 0) { minX = minY = maxX = maxY = 0; }
            _minX = minX; _minY = minY;
            // One is added so the maximum coordinate gets its own cell: a width of 10 with cell 4
            // gives floor(2.5)+1 = 3 columns.
            long nx = (long)Math.Floor((maxX - minX) / _cell) + 1;
            long ny = (long)Math.Floor((maxY - minY) / _cell) + 1;
            // Each doubling roughly quarters the cell count, and the long arithmetic keeps nx*ny
            // from overflowing before the check.
            while (nx * ny > 4_000_000) { _cell *= 2; nx = (long)Math.Floor((maxX - minX) / _cell) + 1; ny = (long)Math.Floor((maxY - minY) / _cell) + 1; }
            _nx = (int)nx; _ny = (int)ny;

            // CSR build
            var counts = new int[_nx * _ny + 1];
            var cell = new int[pts.Count];
            for (int i = 0; i < pts.Count; i++)
            {
                int c = CellIndex(pts[i]);
                cell[i] = c;
                // Counts are stored shifted by one, so the prefix sum below turns counts[c] into
                // the start offset of cell c.
                counts[c + 1]++;
            }
            for (int c = 0; c < _nx * _ny; c++) counts[c + 1] += counts[c];
            _cellStart = counts;
            _items = new int[pts.Count];
            // Holds the next free slot per cell; because i ascends, each cell's indices end up in
            // ascending order.
            var fill = new int[_nx * _ny];
            for (int i = 0; i < pts.Count; i++)
            {
                int c = cell[i];
                _items[_cellStart[c] + fill[c]] = i;
                fill[c]++;
            }
        }

        /// <summary>
        /// Clamping maps any coordinate, including those outside the box, onto a valid column.
        /// </summary>
        int CellX(double x) => MathUtil.Clamp((int)Math.Floor((x - _minX) / _cell), 0, _nx - 1);
        int CellY(double y) => MathUtil.Clamp((int)Math.Floor((y - _minY) / _cell), 0, _ny - 1);
        int CellIndex(Vec2 p) => CellY(p.Y) * _nx + CellX(p.X);

        /// <summary>Indices of all points within radius r of c.</summary>
        public void Query(Vec2 c, double radius, List<int> result)
        {
            double r2 = radius * radius;
            // Covers the square around the circle, and the exact distance test discards its
            // corners. Results are appended, so the caller clears the list.
            int cx0 = CellX(c.X - radius), cx1 = CellX(c.X + radius);
            int cy0 = CellY(c.Y - radius), cy1 = CellY(c.Y + radius);
            for (int cy = cy0; cy <= cy1; cy++)
                for (int cx = cx0; cx <= cx1; cx++)
                {
                    int cell = cy * _nx + cx;
                    for (int k = _cellStart[cell]; k < _cellStart[cell + 1]; k++)
                    {
                        int i = _items[k];
                        if (Vec2.DistanceSquared(_pts[i], c) <= r2) result.Add(i);
                    }
                }
        }

        /// <summary>Nearest neighbour of c, excluding index <paramref name="exclude"/>; -1 if none within maxDist.</summary>
        public int Nearest(Vec2 c, double maxDist, int exclude, out double dist)
        {
            int best = -1;
            // Starting at maxDist squared with a strict comparison keeps only points strictly
            // closer than maxDist; on equal distances the first one scanned wins.
            double bestD2 = maxDist * maxDist;
            int cx = CellX(c.X), cy = CellY(c.Y);
            // These rings cover maxDist from anywhere in the centre cell: maxDist 2.5 with cell 1
            // gives rings 0 to 4.
            int rings = (int)Math.Ceiling(maxDist / _cell) + 1;
            for (int ring = 0; ring <= rings; ring++)
            {
                // ring = 0 is the center cell; ring = 1 is the 8 cells around it; ring = 2 is next layer; etc.
                if (best >= 0)
                {
                    // Points in this ring are at least (ring-1) cell widths away, so once that
                    // exceeds the best distance no later ring can do better. For rings 0 and 1 the
                    // bound is zero and never stops the search.
                    double ringInner = (ring - 1) * _cell;
                    if (ringInner > 0 && ringInner * ringInner > bestD2) break;
                }
                int x0 = cx - ring, x1 = cx + ring, y0 = cy - ring, y1 = cy + ring;
                if (x1 < 0 || y1 < 0 || x0 >= _nx || y0 >= _ny) break;
                for (int yy = Math.Max(y0, 0); yy <= Math.Min(y1, _ny - 1); yy++)
                {
                    bool edge = yy == y0 || yy == y1;
                    for (int xx = Math.Max(x0, 0); xx <= Math.Min(x1, _nx - 1); xx++)
                    {
                        // Rows strictly inside the ring contribute only their two end columns, so
                        // each cell is scanned once across all rings.
                        if (!edge && xx != x0 && xx != x1) continue;
                        int cell = yy * _nx + xx;
                        for (int k = _cellStart[cell]; k < _cellStart[cell + 1]; k++)
                        {
                            int i = _items[k];
                            if (i == exclude) continue;
                            double d2 = Vec2.DistanceSquared(_pts[i], c);
                            if (d2 < bestD2) { bestD2 = d2; best = i; }
                        }
                    }
                }
            }
            // dist is +∞ when nothing qualified.
            dist = best >= 0 ? Math.Sqrt(bestD2) : double.PositiveInfinity;
            return best;
        }

        /// <summary>
        /// The k nearest neighbours of c within maxDist, excluding one index.
        /// Ring search, terminating once k points are found and the next ring
        /// is provably farther. Results sorted by ascending distance.
        /// </summary>
        public void KNearest(Vec2 c, int k, double maxDist, int exclude,
                             List<int> idx, List<double> dist)
        {
            idx.Clear(); dist.Clear();
            var found = new List<int>();
            var fd = new List<double>();
            int cx = CellX(c.X), cy = CellY(c.Y);
            int rings = (int)Math.Ceiling(maxDist / _cell) + 1;
            double maxD2 = maxDist * maxDist;
            for (int ring = 0; ring <= rings; ring++)
            {
                // The stopping test needs at least k candidates; until then every ring in range is
                // scanned.
                if (found.Count >= k)
                {
                    // k-th best candidate distance
                    double worst = KthSmallest(fd, k);
                    double ringInner = (ring - 1) * _cell;
                    if (ringInner > 0 && ringInner * ringInner > worst) break;
                }
                int x0 = cx - ring, x1 = cx + ring, y0 = cy - ring, y1 = cy + ring;
                if (x1 < 0 || y1 < 0 || x0 >= _nx || y0 >= _ny) break;
                for (int yy = Math.Max(y0, 0); yy <= Math.Min(y1, _ny - 1); yy++)
                {
                    bool edge = yy == y0 || yy == y1;
                    for (int xx = Math.Max(x0, 0); xx <= Math.Min(x1, _nx - 1); xx++)
                    {
                        if (!edge && xx != x0 && xx != x1) continue;
                        int cell = yy * _nx + xx;
                        for (int p = _cellStart[cell]; p < _cellStart[cell + 1]; p++)
                        {
                            int i = _items[p];
                            if (i == exclude) continue;
                            double d2 = Vec2.DistanceSquared(_pts[i], c);
                            // Unlike Nearest, points exactly at maxDist are kept.
                            if (d2 > maxD2) continue;
                            found.Add(i); fd.Add(d2);
                        }
                    }
                }
            }
            // sort by distance, take k
            var order = new int[found.Count];
            for (int i = 0; i < order.Length; i++) order[i] = i;
            var darr = fd.ToArray();
            // Sorts the squared distances and reorders the candidate positions with them, so
            // order[i] names the i-th nearest candidate.
            Array.Sort(darr, order);
            // Fewer than k results come back when fewer points lie within maxDist.
            for (int i = 0; i < Math.Min(k, order.Length); i++)
            {
                idx.Add(found[order[i]]);
                dist.Add(Math.Sqrt(darr[i]));
            }
        }

        static double KthSmallest(List<double> values, int k)
        {
            // Sorts a copy, leaving the caller's list in collection order.
            var a = values.ToArray(); Array.Sort(a); return a[Math.Min(k, a.Length) - 1];
        }
    }
}
