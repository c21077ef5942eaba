using System;
using System.Collections.Generic;
using System.Globalization;
using Calrero.Core.Geometry;

namespace Calrero.Core.Pipeline
{
    /// <summary>
    /// An ordered chain of representatives with a parameter for each of its
    /// raw points. RawIndices and S are parallel and sorted by S; S is the
    /// arc-length parameter along the chain's nodes, wrapped at Length for
    /// closed chains.
    /// </summary>
    public sealed class OrderedChain
    {
        public int[] RawIndices;
        public double[] S;
        /// <summary>Whether the chain closes on itself.</summary>
        public bool Closed;
        /// <summary>Total parameter length: document arc length for open
        /// chains, including the closing gap for closed ones. EndGap is the
        /// distance between the first and the last node.</summary>
        public double Length, EndGap;

        /// <summary>Ordered node positions (the representatives on the
        /// chain's path).</summary>
        public Vec2[] Nodes;
        /// <summary>Document-space distance from the chain start to each node
        /// (monotone ascending). Parallel to Nodes.</summary>
        public double[] NodeS;
    }

    /// <summary>Orderer output: ordered chains plus the bookkeeping that every
    /// dropped raw point must land in. <see cref="Unassigned"/> and
    /// <see cref="Isolated"/> list raw point indices.</summary>
    public sealed class OrderingResult
    {
        public List<OrderedChain> Chains = new List<OrderedChain>();
        public List<int> Unassigned = new List<int>();
        public List<int> Isolated = new List<int>();
        public int BridgedGaps;
    }

    /// <summary>
    /// Ordering stage.
    ///
    /// kNN graph over the representatives -> minimum spanning forest ->
    /// longest path of each tree -> short-gap bridging between path ends ->
    /// chain building with per-point parameters from the local tangent.
    /// Representatives off every path are spliced onto a nearby chain or
    /// handed back for another pass; chains with too few points are dropped.
    /// </summary>
    public sealed class Orderer
    {
        public int K { get; set; } = 8;
        /// <summary>Largest gap (document units) bridged between path ends
        /// and allowed as a closing gap; the neighbour search radius is the
        /// larger of this and 10x the sample spacing.</summary>
        public double MaxGap { get; set; } = 100.0;
        /// <summary>Points within this document distance of a chain are
        /// assigned to it rather than reported unassigned.</summary>
        public double AssignDistance { get; set; } = 10.0;
        /// <summary>Minimum raw points for a chain to be kept, and the
        /// smallest pool worth another ordering pass.</summary>
        public int MinChainPoints { get; set; } = 4;
        /// <summary>Sample spacing (document units) that scales the grid cell
        /// and the distance gates.</summary>
        public double Spacing { get; set; } = 1.0;
        public ClosedMode ClosedMode { get; set; }

        #region Orchestration

        private IReadOnlyList<Vec2> _raw;

        /// <summary>
        /// Order the representatives in up to six passes: each pass re-orders
        /// the representatives the previous one left over, stopping when a
        /// pass makes no progress or too few remain. Representatives still
        /// left over are reported unassigned.
        /// </summary>
        public OrderingResult Order(IReadOnlyList<Vec2> raw, List<Representative> reps)
        {
            _raw = raw;
            var result = new OrderingResult();
            var pool = reps;
            // A pool smaller than MinChainPoints could only build chains that are dropped, so it
            // is reported unassigned without another pass.
            for (int pass = 0; pool.Count >= MinChainPoints && pass < 6; pass++)
            {
                var leftover = new List<Representative>();
                OrderPass(pool, result, leftover);
                // A pass that leaves every representative over would leave them over again on the
                // same input, so stopping here avoids five identical passes.
                if (leftover.Count == pool.Count) break; // no further progress
                pool = leftover;
            }
            foreach (var rep in pool)
                result.Unassigned.AddRange(rep.RawIndices);
            return result;
        }

        private void OrderPass(List<Representative> reps, OrderingResult result,
                               List<Representative> leftover)
        {
            int n = reps.Count;
            Vec2[] pos = new Vec2[n];
            for (int i = 0; i < n; i++) pos[i] = reps[i].Position;

            double d = Spacing;
            var grid = new SpatialGrid(pos, Math.Max(d * 2.0, 1e-6));

            System.Diagnostics.Stopwatch sw = Diagnostics.Enabled ? System.Diagnostics.Stopwatch.StartNew() : null;
            var edges = new List<Edge>(n * K);
            var nb = new List<int>();
            var dist = new List<double>();
            // The search radius is never below 10x the spacing, even when MaxGap is smaller; with
            // spacing 20 and MaxGap 100 it is 200.
            double searchRadius = Math.Max(MaxGap, d * 10.0);
            var isolated = new bool[n];
            for (int i = 0; i < n; i++)
            {
                if ((i & 1023) == 0) FitContext.ThrowIfCancelled();
                grid.KNearest(pos[i], K, searchRadius, i, nb, dist);
                // The isolation gate uses only the nearest neighbour, so a point with one close
                // neighbour is kept even if its other neighbours are distant.
                if (nb.Count == 0 || dist[0] > Math.Max(d * 6.0, AssignDistance))
                {
                    // No neighbour close enough: leave it isolated rather
                    // than stitching a distant chain to it.
                    isolated[i] = true;
                    continue;
                }
                for (int k = 0; k < nb.Count; k++)
                {
                    // Each edge is stored with its smaller index first; a pair found from both
                    // ends appears twice, and Kruskal discards the second copy.
                    int a = Math.Min(i, nb[k]), b = Math.Max(i, nb[k]);
                    edges.Add(new Edge { A = a, B = b, D = dist[k] });
                }
            }
            for (int i = 0; i < n; i++)
                if (isolated[i]) result.Isolated.AddRange(reps[i].RawIndices);

            if (sw != null)
                Diagnostics.Write("    order: knn done (" + sw.ElapsedMilliseconds + " ms), cell " + grid.CellSize.ToString("F2", CultureInfo.InvariantCulture) + ", " + edges.Count + " edges");

            // Kruskal minimum spanning forest, kept as tree adjacency.
            edges.Sort(delegate(Edge x, Edge y) { return x.D.CompareTo(y.D); });
            var dsu = new UnionFind(n);
            var adj = new List<int>[n];
            var adjW = new List<double>[n];
            for (int i = 0; i < n; i++) { adj[i] = new List<int>(); adjW[i] = new List<double>(); }
            foreach (var e in edges)
            {
                // Union returns false when both ends are already in one tree, so every edge kept
                // joins two trees and the adjacency stays acyclic. An isolated representative can
                // still be another's neighbour; its edges are skipped so it joins no tree.
                if (isolated[e.A] || isolated[e.B] || !dsu.Union(e.A, e.B)) continue;
                adj[e.A].Add(e.B); adjW[e.A].Add(e.D);
                adj[e.B].Add(e.A); adjW[e.B].Add(e.D);
            }

            // Decompose each tree component into its longest path.
            var comp = new int[n];
            var components = new List<List<int>>();
            for (int i = 0; i < n; i++) comp[i] = -1;
            for (int i = 0; i < n; i++)
            {
                // Isolated representatives have no edges, so they would otherwise form single-node
                // components here.
                if (comp[i] >= 0 || isolated[i]) continue;
                // This Find has no effect on the traversal below, which walks the adjacency lists.
                dsu.Find(i);
                var members = new List<int>();
                var stack = new Stack<int>();
                stack.Push(i); comp[i] = components.Count;
                while (stack.Count > 0)
                {
                    int u = stack.Pop();
                    members.Add(u);
                    List<int> neigh = adj[u];
                    for (int k = 0; k < neigh.Count; k++)
                    {
                        int v = neigh[k];
                        if (comp[v] < 0) { comp[v] = components.Count; stack.Push(v); }
                    }
                }
                components.Add(members);
            }
            var rawPaths = new List<List<int>>();
            var onPath = new bool[n];
            foreach (var members in components)
            {
                // A one-member component cannot hold a path; it is never on a path and becomes an
                // orphan below.
                if (members.Count < 2) continue;
                // Branches off the diameter are not on the path; their representatives become
                // orphans to splice or leave over.
                var path = DiameterPath(members[0], adj, adjW, n);
                foreach (int v in path) onPath[v] = true;
                rawPaths.Add(path);
            }

            if (sw != null)
                Diagnostics.Write("    order: n=" + n + " edges=" + edges.Count + " components=" + components.Count + " paths=" + rawPaths.Count + " (" + sw.ElapsedMilliseconds + " ms)");
            FitContext.ThrowIfCancelled();

            // Bridge small gaps endpoint-to-endpoint.
            int bridged = BridgePaths(rawPaths, pos, MaxGap);
            result.BridgedGaps += bridged;

            if (sw != null)
                Diagnostics.Write("    order: " + bridged + " gap(s) bridged -> " + rawPaths.Count + " paths (" + sw.ElapsedMilliseconds + " ms)");
            // Build chains, assign points, splice the orphans.
            var covered = new bool[n];
            foreach (var rp in rawPaths)
            {
                if (rp.Count < 2) continue;
                // Nodes hold representative positions only, so nodeS is measured between
                // representatives, not raw samples.
                var cp = new Vec2[rp.Count];
                for (int i = 0; i < rp.Count; i++) { cp[i] = pos[rp[i]]; covered[rp[i]] = true; }

                // Node arc lengths along the chain (document space).
                var nodeS = new double[rp.Count];
                for (int i = 1; i < rp.Count; i++)
                    nodeS[i] = nodeS[i - 1] + Vec2.Distance(cp[i], cp[i - 1]);

                // Closure must be asymmetric: a bridged cross-stroke end gap is
                // short too, so require end gap <= the larger of MaxGap and 3x
                // the sample spacing, body long vs gap, and a few points.
                double gap = Vec2.Distance(cp[0], cp[cp.Length - 1]);
                double body = nodeS[nodeS.Length - 1];
                bool closed;
                if (ClosedMode == ClosedMode.Closed)
                    closed = true;
                else if (ClosedMode == ClosedMode.Open)
                    closed = false;
                else
                    // Auto: the end gap must be small in absolute terms (the gate
                    // scales with spacing) AND not comparable to the body, and the
                    // chain must have enough points to be a genuine closed contour.
                    closed = gap <= Math.Max(MaxGap, d * 3.0)
                             && body > 8.0 * gap
                             && rp.Count >= 8;
                // A closed chain's length includes the closing gap so that parameters wrap once
                // around the full loop.
                double length = closed ? body + gap : body;
                var ch = new OrderedChain { Nodes = cp, NodeS = nodeS, Closed = closed, Length = length, EndGap = gap };

                // Assign every raw point of each node to this chain, with
                // parameter from projecting onto the node's local tangent.
                var rawIdx = new List<int>();
                var ss = new List<double>();
                for (int ni = 0; ni < rp.Count; ni++)
                {
                    Vec2 tangent = LocalDirection(cp, ni, closed);
                    foreach (int rawIndex in reps[rp[ni]].RawIndices)
                    {
                        // Raw points are offset from their node's parameter along the local
                        // tangent, so samples within one representative spread out along the
                        // chain.
                        double s = nodeS[ni] + tangent.Dot(_raw[rawIndex] - cp[ni]);
                        rawIdx.Add(rawIndex);
                        ss.Add(WrapS(s, length, closed));
                    }
                }
                ch.RawIndices = rawIdx.ToArray();
                ch.S = ss.ToArray();
                result.Chains.Add(ch);
            }

            // Re-home representatives left outside every raw path.
            var orphan = new List<int>();
            for (int i = 0; i < n; i++) if (!covered[i] && !isolated[i]) orphan.Add(i);

            // Spliced orphans never touch a chain's Nodes: they ride in the
            // points set only, so splicing cannot deform the skeleton.
            if (orphan.Count > 0 && result.Chains.Count > 0)
            {
                // The node lists are flattened with parallel chain and node indices so that one
                // grid query can find the nearest node across all chains.
                var cnodes = new List<Vec2>();
                var cChain = new List<int>();
                var cNode = new List<int>();
                for (int ci = 0; ci < result.Chains.Count; ci++)
                {
                    var ch = result.Chains[ci];
                    for (int ni = 0; ni < ch.Nodes.Length; ni++)
                    {
                        cnodes.Add(ch.Nodes[ni]);
                        cChain.Add(ci);
                        cNode.Add(ni);
                    }
                }
                var chainGrid = new SpatialGrid(cnodes, Math.Max(d * 2.0, 1e-6));

                // onto[chainIndex] = raw points to splice onto that chain
                var onto = new Dictionary<int, List<KeyValuePair<int, double>>>();
                foreach (int orphanRep in orphan)
                {
                    double bestD;
                    // The search radius is four spacings wider than AssignDistance because the
                    // node is only a candidate; the distance to the segment projection is the real
                    // gate.
                    int bestNode = chainGrid.Nearest(pos[orphanRep], AssignDistance + d * 4.0, -1, out bestD);
                    bool spliced = false;
                    if (bestNode >= 0)
                    {
                        int ci = cChain[bestNode];
                        int ni = cNode[bestNode];
                        OrderedChain ch = result.Chains[ci];
                        double s, pathDist;
                        if (ProjectOnPath(ch, ni, pos[orphanRep], out s, out pathDist)
                            && pathDist <= AssignDistance)
                        {
                            List<KeyValuePair<int, double>> list;
                            if (!onto.TryGetValue(ci, out list))
                            {
                                list = new List<KeyValuePair<int, double>>();
                                onto[ci] = list;
                            }
                            Vec2 tangent = LocalDirection(ch.Nodes, ni, ch.Closed);
                            foreach (int rawIndex in reps[orphanRep].RawIndices)
                            {
                                double sq = s + tangent.Dot(_raw[rawIndex] - pos[orphanRep]);
                                list.Add(new KeyValuePair<int, double>(rawIndex, WrapS(sq, ch.Length, ch.Closed)));
                            }
                            spliced = true;
                        }
                    }
                    // Orphans that find no chain near enough go back into the pool for the next
                    // pass.
                    if (!spliced) leftover.Add(reps[orphanRep]);
                }
                // Splices are collected first and applied per chain afterwards, so the chain
                // arrays are rebuilt once.
                foreach (var kv in onto)
                {
                    OrderedChain ch = result.Chains[kv.Key];
                    var rawIdx = new List<int>(ch.RawIndices);
                    var ss = new List<double>(ch.S);
                    foreach (var entry in kv.Value) { rawIdx.Add(entry.Key); ss.Add(entry.Value); }
                    ch.RawIndices = rawIdx.ToArray();
                    ch.S = ss.ToArray();
                }
            }
            else foreach (int orphanRep in orphan) leftover.Add(reps[orphanRep]);

            if (sw != null)
                Diagnostics.Write("    order: chains built, " + leftover.Count + " leftover rep(s) (" + sw.ElapsedMilliseconds + " ms)");
            // Sort chain points by parameter; drop degenerate chains.
            FitContext.ThrowIfCancelled();
            foreach (var ch in result.Chains)
            {
                if (ch.RawIndices == null) continue;
                // Spliced points were appended unsorted, so each chain's points are sorted by S here.
                int m = ch.RawIndices.Length;
                var order = new int[m];
                for (int i = 0; i < m; i++) order[i] = i;
                var sKey = (double[])ch.S.Clone();
                // Sorting the parameter copy reorders the index permutation with it, keeping
                // RawIndices parallel to S.
                Array.Sort(sKey, order);
                var newRaw = new int[m];
                for (int i = 0; i < m; i++) newRaw[i] = ch.RawIndices[order[i]];
                ch.RawIndices = newRaw;
                ch.S = sKey;
            }
            // Points of dropped short chains are reported unassigned rather than fed to another
            // pass.
            foreach (var ch in result.Chains)
                if (ch.RawIndices != null && ch.RawIndices.Length < MinChainPoints)
                    result.Unassigned.AddRange(ch.RawIndices);
            result.Chains.RemoveAll(c => c.RawIndices == null || c.RawIndices.Length < MinChainPoints);
        }

        #endregion

        #region Path bridging

        /// <summary>
        /// Join endpoint-endpoint pairs of different paths, shortest distance
        /// first and below <paramref name="maxGap"/>, while both ends are still
        /// free. Returns the number of bridges.
        /// </summary>
        private static int BridgePaths(List<List<int>> paths, Vec2[] pos, double maxGap)
        {
            int m = paths.Count;
            if (m < 2 || !(maxGap > 0.0)) return 0;
            var ep = new Vec2[2 * m];
            for (int i = 0; i < m; i++)
            {
                ep[2 * i] = pos[paths[i][0]];
                ep[2 * i + 1] = pos[paths[i][paths[i].Count - 1]];
            }
            var grid = new SpatialGrid(ep, Math.Max(maxGap, 1e-6));
            var qa = new List<int>(); var qb = new List<int>(); var qd = new List<double>();
            var buf = new List<int>();
            for (int a = 0; a < 2 * m; a++)
            {
                buf.Clear();
                grid.Query(ep[a], maxGap, buf);
                foreach (int b in buf)
                {
                    // Endpoint ids are 2*path and 2*path+1, so shifting right by one gives the
                    // path, and b<=a keeps each pair once.
                    if (b <= a || (b >> 1) == (a >> 1)) continue; // endpoints of one path
                    double dist = Vec2.Distance(ep[a], ep[b]);
                    if (dist >= maxGap) continue;
                    qa.Add(a); qb.Add(b); qd.Add(dist);
                }
            }
            if (qa.Count == 0) return 0;

            var order = new int[qa.Count];
            for (int i = 0; i < order.Length; i++) order[i] = i;
            // Bridges are tried greedily from the shortest gap, and each endpoint can be used
            // once.
            Array.Sort(qd.ToArray(), order);

            // path routes with reversal-tracking end ids.
            var route = new List<int>[m];
            int[] headEp = new int[m], tailEp = new int[m], pathOf = new int[2 * m];
            bool[] endFree = new bool[2 * m];
            for (int i = 0; i < m; i++)
            {
                route[i] = paths[i];
                headEp[i] = 2 * i; tailEp[i] = 2 * i + 1;
                pathOf[2 * i] = i; pathOf[2 * i + 1] = i;
                endFree[2 * i] = endFree[2 * i + 1] = true;
            }
            int bridged = 0;
            for (int t = 0; t < order.Length; t++)
            {
                if ((t & 4095) == 0) FitContext.ThrowIfCancelled();
                int na = qa[order[t]], nb = qb[order[t]];
                if (!endFree[na] || !endFree[nb]) continue;
                int pa = pathOf[na], pb = pathOf[nb];
                if (pa == pb) continue;
                // A path is reversed when needed so that it is joined tail to head; headEp and
                // tailEp are swapped too so later bridges see its true ends.
                if (na == headEp[pa])
                {
                    route[pa].Reverse();
                    int s = headEp[pa]; headEp[pa] = tailEp[pa]; tailEp[pa] = s;
                }
                if (nb == tailEp[pb])
                {
                    route[pb].Reverse();
                    int s = headEp[pb]; headEp[pb] = tailEp[pb]; tailEp[pb] = s;
                }
                route[pa].AddRange(route[pb]);
                endFree[na] = false; endFree[nb] = false;
                // The merged path takes pb's tail, and that endpoint is re-mapped to pa so later
                // bridges extend the merged route.
                tailEp[pa] = tailEp[pb];
                pathOf[tailEp[pb]] = pa;
                // The absorbed route is nulled so that only merged paths are written back to the
                // list.
                route[pb] = null;
                bridged++;
            }
            paths.Clear();
            for (int p = 0; p < m; p++) if (route[p] != null) paths.Add(route[p]);
            return bridged;
        }

        #endregion

        #region Chain geometry helpers

        private static double WrapS(double s, double length, bool closed)
        {
            // Open chains keep parameters as given, so a point can fall below zero or past Length
            // near the ends.
            if (!closed || length <= 0.0) return s;
            // The C# remainder keeps the dividend's sign, so negative values need the extra shift:
            // -3 with length 50 gives 47.
            s %= length;
            if (s < 0.0) s += length;
            return s;
        }

        /// <summary>Unit tangent at node i of a polyline; circular (wrapping)
        /// neighbors for closed chains, clamped one-sided at open ends.</summary>
        private static Vec2 LocalDirection(Vec2[] nodes, int i, bool closed)
        {
            int n = nodes.Length;
            int a = i - 1, b = i + 1;
            if (closed) { a = (a + n) % n; b %= n; }
            else
            {
                if (a < 0) a = 0;
                if (b >= n) b = n - 1;
            }
            Vec2 dir = nodes[b] - nodes[a];
            // A zero-length neighbour span falls back to the x axis so that the tangent is never
            // NaN.
            if (dir.LengthSquared < 1e-18) return new Vec2(1, 0);
            return dir.Normalized();
        }

        /// <summary>Nearest projection of p onto the two polyline segments
        /// around node ni, returning its parameter and distance.</summary>
        private static bool ProjectOnPath(OrderedChain ch, int ni, Vec2 p,
                                          out double s, out double dist)
        {
            Vec2[] nodes = ch.Nodes;
            int n = nodes.Length;
            s = 0; dist = double.MaxValue;
            for (int back = -1; back <= 0; back++) // segments ni-1->ni and ni->ni+1
            {
                int a = ni + back, b = ni + back + 1;
                if (ch.Closed) { a = (a + n) % n; b %= n; }
                else if (a < 0 || b >= n) continue;
                Vec2 seg = nodes[b] - nodes[a];
                double len2 = seg.LengthSquared;
                if (len2 < 1e-18) continue;
                double tt = MathUtil.Clamp((p - nodes[a]).Dot(seg) / len2, 0.0, 1.0);
                Vec2 proj = nodes[a] + seg * tt;
                double dd = Vec2.Distance(p, proj);
                if (dd < dist)
                {
                    dist = dd;
                    // The parameter is the start node's arc length plus the distance along the
                    // segment; on a closed chain the closing segment starts at the last node.
                    s = ch.NodeS[a] + tt * Math.Sqrt(len2);
                }
            }
            return dist < double.MaxValue;
        }

        #endregion

        #region Tree geometry

        /// <summary>Longest edge-weight path in a tree: farthest node from an
        /// arbitrary start, then farthest from that - its path is the diameter.</summary>
        private static List<int> DiameterPath(int start, List<int>[] adj, List<double>[] adjW, int n)
        {
            int[] parent;
            int a = Farthest(start, adj, adjW, n, out parent);
            // The second search starts from one end of the diameter, so its parent array traces
            // back to that start.
            int b = Farthest(a, adj, adjW, n, out parent);
            var path = new List<int>();
            for (int v = b; v != -1; v = parent[v]) path.Add(v);
            path.Reverse();
            return path;
        }

        private static int Farthest(int start, List<int>[] adj, List<double>[] adjW,
                                    int n, out int[] parent)
        {
            parent = new int[n];
            var dist = new double[n];
            var seen = new bool[n];
            for (int i = 0; i < n; i++) { parent[i] = -1; dist[i] = -1; }
            var stk = new Stack<int>();
            stk.Push(start); dist[start] = 0; seen[start] = true;
            int best = start; double bestD = 0;
            while (stk.Count > 0)
            {
                int u = stk.Pop();
                // Distances only grow along tree edges, so the first time each node is set is
                // final; a tree has no second route to it.
                if (dist[u] > bestD) { bestD = dist[u]; best = u; }
                List<int> adjU = adj[u];
                List<double> adjWU = adjW[u];
                for (int k = 0; k < adjU.Count; k++)
                {
                    int v = adjU[k];
                    if (seen[v]) continue;
                    seen[v] = true; parent[v] = u;
                    dist[v] = dist[u] + adjWU[k];
                    stk.Push(v);
                }
            }
            return best;
        }

        #endregion

        #region nested types

        private sealed class Edge { public int A, B; public double D; }

        private sealed class UnionFind
        {
            private readonly int[] _p, _r;
            public UnionFind(int n)
            {
                _p = new int[n]; _r = new int[n];
                for (int i = 0; i < n; i++) _p[i] = i;
            }
            public int Find(int x)
            {
                // path halving, iterative
                while (_p[x] != x) { _p[x] = _p[_p[x]]; x = _p[x]; }
                return x;
            }
            public bool Union(int a, int b)
            {
                a = Find(a); b = Find(b);
                if (a == b) return false;
                if (_r[a] < _r[b]) { int t = a; a = b; b = t; }
                _p[b] = a;
                // Rank grows only when two equal-rank roots merge, which keeps the trees shallow
                // together with the path halving in Find.
                if (_r[a] == _r[b]) _r[a]++;
                return true;
            }
        }

        #endregion
    }
}
