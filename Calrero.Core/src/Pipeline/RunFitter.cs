/*
 * Fits a chain of line and arc segments to an ordered run of points, open or closed, and reports
 * per-point distances, point-to-segment assignments, seam gaps and whether the tolerance is met.
 * Fit derives the segmentation settings and calls FitAt. TryFewerSegments calls FitAt again with
 * looser segmentation tolerances and keeps a result only when it meets the tolerance with fewer
 * segments. FitAt segments the points, may rotate a closed run, and merges primitives across its
 * seam. It then refines a joint model through RefineLoop, ApplyLineRule, sign enforcement,
 * MergePass and RemoveShortSpans before building the exact chain. MinSpan is set by Fit or
 * TryFewerSegments and read by every refiner created later on the same thread, so one of them must
 * run before FitAt.
 */
using System;
using System.Collections.Generic;
using Calrero.Core.Geometry;

namespace Calrero.Core.Pipeline {
    public static class RunFitter {
        /// <summary>
        /// Shortest acceptable span length, passed to every JointRefiner and used as the cut-off in
        /// RemoveShortSpans. It is thread-static, so fits running on different threads each keep
        /// their own value.
        /// </summary>
        [System.ThreadStatic] private static double MinSpan;
        /// <summary>
        /// Invariant culture makes number formatting in messages and diagnostic lines independent
        /// of the machine's locale.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Ci = System.Globalization.CultureInfo.InvariantCulture;

        public static RunFitResult Fit(IReadOnlyList<Vec2> ptsIn, bool closed, FitOptions opt,
                                       double spacing, double noise, string runName)
        {
            int nAll = ptsIn.Count;
            double tol = opt.Tolerance;
            // With fewer than two points an empty result is returned and no fitting is attempted.
            if (nAll < 2) return new RunFitResult();

            // Without an explicit minimum segment length, the larger of twice the tolerance and
            // three point spacings is used. Example: tol 0.1 and spacing 0.5 give max(0.2, 1.5) =
            // 1.5.
            double minSeg = opt.MinSegmentLength > 0 ? opt.MinSegmentLength : Math.Max(2.0 * tol, 3.0 * spacing);
            // Points needed to cover minSeg, at least 3. With the numbers above, ceil(1.5 / 0.5) =
            // 3. The 1e-6 floor avoids dividing by a zero spacing.
            int minPts = Math.Max(3, (int)Math.Ceiling(minSeg / Math.Max(spacing, 1e-6)));
            // Capped at a quarter of the run, but never below 3. Example: 20 points cap minPts at
            // max(3, 5) = 5.
            minPts = Math.Min(minPts, Math.Max(3, nAll / 4));
            // Segmentation tolerance is four times the noise, clamped to [tol/5, 0.7·tol], so it
            // always stays below the final tolerance. Example: tol 0.1 and noise 0.01 give 0.04,
            // inside [0.02, 0.07].
            double tolSeg = MathUtil.Clamp(4.0 * noise, tol / 5.0, 0.7 * tol);
            // Example: minSeg 1.5 and spacing 0.5 give max(0.75, 1.0) = 1.0.
            MinSpan = Math.Max(minSeg * 0.5, 2.0 * spacing);

            // With int.MaxValue as the bail limit, FitAt never returns null here.
            return FitAt(ptsIn, closed, opt, spacing, runName, tolSeg, minPts, int.MaxValue);
        }

        // After Fit: if the result has more primitives than necessary, retry with a looser
        // segmentation tolerance (0.9T, then 0.7T). A worse segmentation is always discarded.
        public static RunFitResult TryFewerSegments(RunFitResult current, IReadOnlyList<Vec2> ptsIn, bool closed,
            FitOptions opt, double spacing, double noise, string runName)
        {
            int nAll = ptsIn.Count;
            double tol = opt.Tolerance;
            // The current result is returned unchanged when there is nothing to retry: no result,
            // fewer than two segments, a full circle, or fewer than 2 or more than 20000 points.
            if (current == null || current.Segments.Length < 2 || current.FullCircle || nAll < 2 || nAll > 20000) return current;

            // Repeats Fit's derivation, so tolSeg matches the first pass and MinSpan is set on
            // this thread before FitAt runs.
            double minSeg = opt.MinSegmentLength > 0 ? opt.MinSegmentLength : Math.Max(2.0 * tol, 3.0 * spacing);
            int minPts = Math.Max(3, (int)Math.Ceiling(minSeg / Math.Max(spacing, 1e-6)));
            minPts = Math.Min(minPts, Math.Max(3, nAll / 4));
            double tolSeg = MathUtil.Clamp(4.0 * noise, tol / 5.0, 0.7 * tol);
            MinSpan = Math.Max(minSeg * 0.5, 2.0 * spacing);

            RunFitResult best = current;
            double[] factors = { 0.9, 0.7 };
            foreach (double tf in factors) {
                double tInner = tf * tol;
                // Stops once the looser tolerance is no longer clearly above tolSeg. Example: tol
                // 0.1 and tolSeg 0.07 give a limit of 0.0735. Then 0.09 is tried, but 0.07 ends
                // the loop.
                if (tInner <= tolSeg * 1.05) break;
                // When the best result already meets the tolerance, FitAt bails out (returns null)
                // as soon as it reaches that many segments, because such a result could not be
                // adopted.
                int cap = best.WithinTolerance ? best.Segments.Length : int.MaxValue;
                RunFitResult r = FitAt(ptsIn, closed, opt, spacing, runName + " (coarse " + tf.ToString("0.0", Ci) + ")", tInner, minPts, cap);
                if (r == null) continue;
                // A trial is adopted only if it meets the tolerance, and it either replaces an
                // out-of-tolerance best or has strictly fewer segments.
                bool adopt = r.WithinTolerance && (!best.WithinTolerance || r.Segments.Length < best.Segments.Length);
                if (Diagnostics.Enabled) Diagnostics.Write(string.Format(Ci, "[{0}] coarse segmentation at {1:F2}: K={2} max={3:F3} -> {4}",
                    runName, tInner, r.Segments.Length, r.MaxDistance, adopt ? "adopted" : "discarded"));
                // The first adopted trial ends the loop, so the 0.7 factor runs only if 0.9 was
                // not adopted.
                if (adopt) { best = r; break; }
            }
            return best;
        }

        private static RunFitResult FitAt(IReadOnlyList<Vec2> ptsIn, bool closed, FitOptions opt, double spacing,
            string runName, double tolSeg, int minPts, int bailIfSegmentsAtLeast)
        {
            var R = new RunFitResult();
            int nAll = ptsIn.Count;
            double tol = opt.Tolerance;

            // Works on a copy, so the rotations below never change the caller's list.
            var pts = new List<Vec2>(ptsIn);
            int rotation = 0;

            List<Primitive> prims = Segmenter.Segment(pts, tolSeg, minPts, opt.MaxSegmentsPerRun, out bool segLimited);
            if (prims.Count == 0) return R;

            if (closed && prims.Count > 1) {
                // For a closed run with several primitives, the list is rotated so the point after
                // the first primitive's end becomes index 0, and then segmented again. Example:
                // 100 points with prims[0].B = 14 give rotation 15, so rotated point 0 is input
                // point 15.
                rotation = prims[0].B + 1;
                // If the first primitive ends on the last point, no rotation is needed.
                if (rotation >= nAll) rotation = 0;
                if (rotation > 0) {
                    var rot = new List<Vec2>(nAll);
                    for (int i = 0; i < nAll; i++) rot.Add(pts[(i + rotation) % nAll]);
                    pts = rot;
                    prims = Segmenter.Segment(pts, tolSeg, minPts, opt.MaxSegmentsPerRun, out segLimited);
                }
            }

            if (segLimited) {
                R.Messages.Add(new FitMessage(MessageSeverity.Warning, "W_SEGMENT_LIMIT",
                    string.Format(Ci, "{0}: the segment limit ({1}) was reached; the points are probably not a single clean contour (mixed passes, zigzag ordering). The result is a rough fit.", runName, opt.MaxSegmentsPerRun)));
            }

            FitContext.ThrowIfCancelled();

            // If one primitive over the whole run fits within 0.9·tol, it replaces the
            // segmentation. A closed run accepts it only as an arc sweeping more than π, which the
            // full-circle branch below then handles.
            if (prims.Count > 1) {
                Primitive global = Primitive.FitBest(pts, 0, nAll - 1, tol * 0.9);
                if (global.MaxDev <= tol * 0.9 && (!closed || (!global.IsLine && Math.Abs(global.Circle.Sweep) > Math.PI))) prims = new List<Primitive> { global };
            }

            Segmenter.RelaxJoints(pts, prims, Math.Max(3, minPts), minPts, 2);

            // Seam cleanup for closed runs. A last or first primitive with fewer than 2·minPts
            // points is merged into its neighbour if the combined refit stays within 1.5·tolSeg.
            // The count is checked again because the first merge can leave only two primitives.
            if (closed && prims.Count >= 3) {
                int count = prims.Count;
                if (prims[count - 1].Count < 2 * minPts) {
                    Primitive merged = Primitive.FitBest(pts, prims[count - 2].A, nAll - 1, tolSeg * 1.5);
                    if (merged.MaxDev <= tolSeg * 1.5) { prims[count - 2] = merged; prims.RemoveAt(count - 1); }
                }
                if (prims.Count >= 3 && prims[0].Count < 2 * minPts) {
                    Primitive merged = Primitive.FitBest(pts, 0, prims[1].B, tolSeg * 1.5);
                    if (merged.MaxDev <= tolSeg * 1.5) { prims[1] = merged; prims.RemoveAt(0); }
                }
            }

            // Tries to join the last and first primitives across the seam, wrapping from index
            // nAll-1 to 0. This happens when both are the same kind or either is short; the
            // combined points are last.A..nAll-1 followed by 0..first.B.
            if (closed && prims.Count >= 3) {
                Primitive first = prims[0], last = prims[prims.Count - 1];
                if (first.IsLine == last.IsLine || last.Count < 2 * minPts || first.Count < 2 * minPts) {
                    var combo = new List<Vec2>();
                    for (int i = last.A; i < nAll; i++) combo.Add(pts[i]);
                    for (int i = 0; i <= first.B; i++) combo.Add(pts[i]);
                    Primitive comboPrim = Primitive.FitBest(combo, 0, combo.Count - 1, tolSeg * 1.5);
                    if (comboPrim.MaxDev <= tolSeg * 1.5) {
                        // On success the list is rotated so last.A becomes 0. The combined
                        // primitive covers 0..len+first.B, and each middle primitive shifts by
                        // len. Example: 100 points, last.A 90 and first.B 20 give len 10 and
                        // comboEnd 30, and a middle span 21..50 becomes 31..60.
                        int off = last.A;
                        int len = nAll - last.A;
                        var rot = new List<Vec2>(nAll);
                        for (int i = 0; i < nAll; i++) rot.Add(pts[(i + off) % nAll]);
                        pts = rot;
                        // Rotation accumulates, so Unrotate can still map results back to the
                        // input order.
                        rotation = (rotation + off) % nAll;
                        int comboEnd = len + first.B;
                        var newPrims = new List<Primitive> { Primitive.Fit(pts, 0, comboEnd, comboPrim.IsLine) };
                        for (int i = 1; i < prims.Count - 1; i++)
                            newPrims.Add(Primitive.Fit(pts, prims[i].A + len, prims[i].B + len, prims[i].IsLine));
                        prims = newPrims;
                    }
                }
            }

            if (Diagnostics.Enabled) {
                Diagnostics.Write(string.Format(Ci, "[{0}] n={1} closed={2} tolSeg={3:F3} minPts={4} rotation={5} prims={6}",
                    runName, nAll, closed, tolSeg, minPts, rotation, prims.Count));
                foreach (var p in prims)
                    Diagnostics.Write(string.Format(Ci, "    prim [{0}..{1}] {2} R={3:F1} sign={4} maxDev={5:F3} rms={6:F3}",
                        p.A, p.B, p.IsLine ? "line" : "arc", p.Radius, p.IsLine ? 0 : Math.Sign(p.Kappa), p.MaxDev, p.Rms));
            }

            // This and the later bail checks only matter when TryFewerSegments passes a finite
            // cap; null tells it the trial cannot win.
            if (prims.Count >= bailIfSegmentsAtLeast) return null;

            // Turns are measured on the primitives before joint refinement, and their point
            // indices are reported in input order.
            R.UnresolvedTurns = FindUnresolvedTurns(pts, prims, closed, opt, minPts, rotation);
            if (Diagnostics.Enabled)
                foreach (var ut in R.UnresolvedTurns)
                    Diagnostics.Write(string.Format(Ci, "    unresolved turn of {0:F1} deg at {1} (points {2}..{3})", ut.TurnRad * 180 / Math.PI, ut.Vertex, ut.From, ut.To));

            // A closed run that reduced to one arc becomes a full circle: one segment starting at
            // the projection of point 0, with length 2πR. Every assignment stays 0.
            if (closed && prims.Count == 1 && !prims[0].IsLine) {
                CircleFit c = prims[0].Circle;
                Vec2 start = c.Project(pts[0]);
                Vec2 t0 = c.TangentAt(start);
                R.Segments = new[] { new ChainSegment(start, t0, c.Kappa, MathUtil.Tau * c.Radius) };
                R.FullCircle = true;
                var dist = new double[nAll];
                var assign = new int[nAll];
                double mx = 0;
                for (int i = 0; i < nAll; i++) { dist[i] = c.Distance(pts[i]); if (dist[i] > mx) mx = dist[i]; }
                R.Distances = Unrotate(dist, rotation);
                R.Assign = Unrotate(assign, rotation);
                R.MaxDistance = mx;
                R.WithinTolerance = mx <= tol;
                R.AboveLineRadius = new[] { c.Radius > opt.LineRadius };
                // A line deviation is computed only when the radius exceeds LineRadius; otherwise
                // it is NaN.
                R.LineDeviation = new[] { R.AboveLineRadius[0] ? LineFit.Fit(pts, 0, nAll - 1).MaxDev : double.NaN };
                return R;
            }

            // With the side rule on, the required curvature sign follows the summed arc sweeps.
            // Example: sweeps +1.2 and -0.3 sum to 0.9, giving +1. A zero sum also gives +1. With
            // no arcs the sign stays 0 and nothing is enforced.
            int forcedSign = 0;
            if (opt.SideRule != SideRule.Off) {
                double sum = 0; bool any = false;
                foreach (var p in prims) if (!p.IsLine) { sum += p.Circle.Sweep; any = true; }
                if (any) forcedSign = sum >= 0 ? +1 : -1;
            }

            var jm = JointModel.FromPrimitives(pts, prims, closed);
            var assign2 = AssignFromPrimitives(prims, nAll);

            // The first refinement runs with sign 0, without any curvature-sign constraint.
            RefineLoop(pts, ref jm, ref assign2, 0, opt, out JointRefiner jr);
            if (jm.SpanCount >= bailIfSegmentsAtLeast) return null;

            ApplyLineRule(pts, ref jm, ref assign2, 0, opt, ref jr);
            int actualSign = 0;
            // Sign enforcement runs on clones, so the unconstrained model is kept if enforcement
            // fails in non-strict mode. Strict mode keeps the constrained model even when it
            // misses the tolerance, and adds an error.
            if (forcedSign != 0 && HasWrongSign(jm, forcedSign)) {
                var jm2 = jm.Clone();
                var as2 = (int[])assign2.Clone();
                if (EnforceSign(pts, ref jm2, ref as2, forcedSign, opt, out JointRefiner jr2, jr.Weights)) {
                    jm = jm2; assign2 = as2; jr = jr2; actualSign = forcedSign;
                    if (Diagnostics.Enabled) Diagnostics.Write("    no-inflection solution adopted");
                } else if (opt.SideRule == SideRule.Strict) {
                    jm = jm2; assign2 = as2; jr = jr2; actualSign = forcedSign;
                    R.Messages.Add(new FitMessage(MessageSeverity.Error, "E_SIDE_INFEASIBLE",
                        runName + ": tolerance cannot be met without a curvature sign change (SideRule=Strict)."));
                } else {
                    R.InflectionAllowed = true;
                    R.Messages.Add(new FitMessage(MessageSeverity.Warning, "W_INFLECTION",
                        runName + ": the scan bends both ways; a curvature sign change was allowed to meet the tolerance."));
                }
            }

            // Merging and short-span removal use actualSign, which is non-zero only when a
            // constrained model was adopted.
            MergePass(pts, ref jm, ref assign2, actualSign, opt, ref jr);
            RemoveShortSpans(pts, ref jm, ref assign2, actualSign, opt, ref jr);
            if (jm.SpanCount >= bailIfSegmentsAtLeast) return null;

            FitContext.ThrowIfCancelled();

            ChainModel cm = jm.ToChainModel();
            // This refiner runs with MaxIterations 0; its LastMaxDistance is the baseline that the
            // polished chain must match.
            var cr = new ChainRefiner(pts, cm, (int[])assign2.Clone()) { SignClamp = actualSign, MaxIterations = 0 };
            cr.Refine();

            ChainModel baseModel = cm;
            ChainRefiner baseRefiner = cr;
            ChainModel polishModel = jm.ToChainModel();
            {
                // The polish is bounded by cost: records² × 2·nAll must stay at most 3e9, with at
                // most 150 segments. Example: 20 segments give 43 records, and 1849 × 20000 for
                // 10000 points is about 3.7e7. Otherwise the polish refiner gets 0 iterations.
                long recordsEst = 2L * polishModel.Count + 3;
                bool doPolish = recordsEst * recordsEst * (2L * nAll) <= 3_000_000_000L && polishModel.Count <= 150;
                var pr = new ChainRefiner(pts, polishModel, (int[])assign2.Clone()) { SignClamp = actualSign, MaxIterations = doPolish ? 30 : 0 };
                pr.Refine();
                // The polished chain is kept only if it is no worse than the seed, within 1e-9;
                // otherwise both the model and the refiner revert to the seed.
                if (pr.LastMaxDistance <= cr.LastMaxDistance + 1e-9) { cr = pr; }
                else {
                    if (Diagnostics.Enabled) Diagnostics.Write(string.Format(Ci, "    chain polish discarded (max {0:F3} > seed {1:F3})", pr.LastMaxDistance, cr.LastMaxDistance));
                    polishModel = baseModel; cr = baseRefiner;
                }
            }

            if (Diagnostics.Enabled)
                Diagnostics.Write(string.Format(Ci, "    exact chain: K={0} iters={1} max={2:F3} (joint model max {3:F3}, g1 defect {4:E2} rad)",
                    polishModel.Count, cr.Iterations, cr.LastMaxDistance, jr.LastMaxDistance, jr.LastMaxG1DefectRad));

            var segs = polishModel.Evaluate();
            int k = segs.Length;
            // For closed runs this records the gap and the tangent-angle mismatch between the end
            // of the last segment and the chain start.
            if (closed && k > 0) {
                Vec2 sEnd = segs[k - 1].End;
                Vec2 sStart = polishModel.P0;
                R.SeamGap = Vec2.Distance(sEnd, sStart);
                R.SeamDefectRad = Math.Abs(MathUtil.SignedAngle(segs[k - 1].EndTangent, segs[0].T));
            }

            double maxDist = cr.LastMaxDistance;
            R.Segments = segs;
            // Distances and assignments are mapped back to the order of the input points.
            R.Distances = Unrotate(cr.LastDistances, rotation);
            R.Assign = Unrotate(cr.Assign, rotation);
            R.MaxDistance = maxDist;
            R.WithinTolerance = maxDist <= tol;

            // Arcs whose radius exceeds LineRadius are flagged and counted. Their LineDeviation is
            // the largest deviation of a line fitted through their assigned points. Other
            // segments, and flagged ones with fewer than two points, keep NaN.
            R.AboveLineRadius = new bool[k];
            for (int s = 0; s < k; s++) {
                if (!segs[s].IsLine && segs[s].Radius > opt.LineRadius) { R.AboveLineRadius[s] = true; R.ArcsAboveLineRadius++; }
            }
            R.LineDeviation = new double[k];
            for (int s = 0; s < k; s++) {
                R.LineDeviation[s] = double.NaN;
                if (!R.AboveLineRadius[s]) continue;
                var vecs = new List<Vec2>();
                for (int i = 0; i < nAll; i++) if (cr.Assign[i] == s) vecs.Add(pts[i]);
                if (vecs.Count >= 2) R.LineDeviation[s] = LineFit.Fit(vecs, 0, vecs.Count - 1).MaxDev;
            }

            if (!R.WithinTolerance)
                R.Messages.Add(new FitMessage(MessageSeverity.Warning, "W_TOLERANCE",
                    string.Format(Ci, "{0}: max deviation {1:F3} exceeds tolerance {2:F3}.", runName, maxDist, tol)));

            return R;
        }

        /// <summary>
        /// Each joint gets the signed angle from the end tangent of one primitive to the start
        /// tangent of the next. A joint is marked when its angle is at least CornerAngleDeg. It is
        /// also marked when a short primitive's two neighbouring turns share a sign, sum to at
        /// least the threshold and each reach a third of it. Runs of marked joints linked by short
        /// primitives form one reported turn.
        /// </summary>
        private static List<UnresolvedTurn> FindUnresolvedTurns(IReadOnlyList<Vec2> pts, List<Primitive> prims,
            bool closed, FitOptions opt, int minPts, int rotation)
        {
            var result = new List<UnresolvedTurn>();
            int n = prims.Count;
            int nAll = pts.Count;
            // A closed run also has a joint between its last and first primitives.
            int njoints = closed ? n : n - 1;
            // No turns are reported for an open run without joints, or for a closed run with fewer
            // than three primitives.
            if (njoints < 1 || (closed && n < 3)) return result;

            double thr = opt.CornerAngleDeg * Math.PI / 180.0;
            var turns = new double[njoints];
            for (int j = 0; j < njoints; j++) {
                Primitive a = prims[j], b = prims[(j + 1) % n];
                Vec2 ta = a.TangentAt(a.Project(pts[a.B]));
                Vec2 tb = b.TangentAt(b.Project(pts[b.A]));
                turns[j] = MathUtil.SignedAngle(ta, tb);
            }

            var marked = new bool[njoints];
            for (int j = 0; j < njoints; j++) marked[j] = Math.Abs(turns[j]) >= thr;
            for (int i = 0; i < n; i++) {
                if (prims[i].Count < 2 * minPts) {
                    // Joint j lies between primitives j and j+1. A short primitive i therefore has
                    // joints i-1 and i, and in an open run the first primitive has no left joint
                    // and the last has no right joint.
                    int left = closed ? (i - 1 + n) % n : i - 1;
                    int right = i;
                    if (left >= 0 && right < njoints) {
                        double l = turns[left], r = turns[right];
                        // Example with a 30° threshold: turns of 12° and 20° in the same direction
                        // sum to 32°, and each is at least 10°, so both joints are marked.
                        if (Math.Sign(l) == Math.Sign(r) && Math.Abs(l) + Math.Abs(r) >= thr
                            && Math.Abs(l) >= thr / 3.0 && Math.Abs(r) >= thr / 3.0) {
                            marked[left] = true; marked[right] = true;
                        }
                    }
                }
            }

            // A closed run starts scanning at its first unmarked joint, so no group is split
            // across the wrap. If every joint is marked, nothing is reported.
            int start = 0;
            if (closed) {
                while (start < njoints && marked[start]) start++;
                if (start >= njoints) return result;
            }

            int t = 0;
            while (t < njoints) {
                int idx = (start + t) % njoints;
                if (!marked[idx]) { t++; continue; }
                int last = idx;
                int len = 1;
                // A group grows while the next joint is marked and the primitive between them is
                // short.
                while (len < njoints) {
                    if (!closed && t + len >= njoints) break;
                    int nxt = (start + t + len) % njoints;
                    int afterLast = (last + 1) % n;
                    if (!marked[nxt] || prims[afterLast].Count >= 2 * minPts) break;
                    last = nxt; len++;
                }
                t += len;

                // In an open run, a group at either end is dropped when the end primitive is short
                // and its turn is below 60°.
                if (!closed) {
                    double minEndTurn = Math.PI / 3.0;
                    if ((idx == 0 && prims[0].Count < 2 * minPts && Math.Abs(turns[0]) < minEndTurn)
                        || (last == njoints - 1 && prims[n - 1].Count < 2 * minPts && Math.Abs(turns[njoints - 1]) < minEndTurn)) continue;
                }

                Primitive pi = prims[idx], pj = prims[(last + 1) % n];
                Vec2 hi = pi.Project(pts[pi.B]);
                Vec2 ti = pi.TangentAt(hi);
                Vec2 hj = pj.Project(pts[pj.A]);
                Vec2 tj = pj.TangentAt(hj);
                // The total turn runs from the tangent before the group to the one after it. The
                // vertex is where the two tangent lines cross, or the midpoint of the two contact
                // points when they are nearly parallel (|cross| ≤ 1e-9).
                double total = MathUtil.SignedAngle(ti, tj);
                if (Math.Abs(total) < thr) continue;
                double cross = ti.Cross(tj);
                Vec2 v = Math.Abs(cross) > 1e-9 ? hi + ti * ((hj - hi).Cross(tj) / cross) : (hi + hj) * 0.5;
                result.Add(new UnresolvedTurn {
                    From = (pi.B + rotation) % nAll,
                    To = (pj.A + rotation) % nAll,
                    TurnRad = total,
                    Vertex = v
                });
            }
            return result;
        }

        /// <summary>
        /// Rotated index i came from input index (i + rotation) % n. Example: n = 5 and rotation 2
        /// put arr[0] into o[2].
        /// </summary>
        private static T[] Unrotate<T>(T[] arr, int rotation) {
            if (rotation == 0) return arr;
            int n = arr.Length;
            var o = new T[n];
            for (int i = 0; i < n; i++) o[(i + rotation) % n] = arr[i];
            return o;
        }

        /// <summary>
        /// Points outside every primitive keep span 0, and where ranges overlap the later primitive
        /// wins.
        /// </summary>
        private static int[] AssignFromPrimitives(List<Primitive> prims, int n) {
            var a = new int[n];
            for (int pi = 0; pi < prims.Count; pi++)
                for (int i = prims[pi].A; i <= prims[pi].B && i < n; i++) a[i] = pi;
            return a;
        }

        private static void Log(string tag, JointRefiner r, JointModel m) {
            if (!Diagnostics.Enabled) return;
            Diagnostics.Write(string.Format(Ci, "    refine {0}: K={1} iters={2} cost={3:E3} max={4:F3} g1={5:E2}",
                tag, m.SpanCount, r.Iterations, r.LastCost, r.LastMaxDistance, r.LastMaxG1DefectRad));
        }

        /// <summary>
        /// Up to 60 rounds. It returns true once the max distance is within tol. Near misses (under
        /// 2·tol) get up to three mild reweighting passes. Otherwise the span holding the worst
        /// point is split, and if the split is refused, strong reweighting follows until the shared
        /// counter reaches 6. Splitting stops at MaxSegmentsPerRun.
        /// </summary>
        private static bool RefineLoop(IReadOnlyList<Vec2> pts, ref JointModel jm, ref int[] assign, int sign,
                                       FitOptions opt, out JointRefiner jr, double[] weights = null)
        {
            double tol = opt.Tolerance;
            jr = new JointRefiner(pts, jm, assign) { Sign = sign, Weights = weights, MinSpanLength = MinSpan };
            jr.Refine();
            Log("initial", jr, jm);

            int irlsCount = 0;
            for (int guard = 0; guard < 60; guard++) {
                FitContext.ThrowIfCancelled();
                if (jr.LastMaxDistance <= tol) return true;

                if (irlsCount < 3 && jr.LastMaxDistance < 2.0 * tol) {
                    var w = new double[pts.Count];
                    var dist = jr.LastDistances;
                    for (int i = 0; i < w.Length; i++) {
                        // Points below 0.7·tol keep weight 1, and the weight is capped at 10.
                        // Example: distance 1.2·tol gives ex 0.5 and weight 1 + 20·0.25 = 6.
                        double ex = Math.Max(0.0, (dist[i] - 0.7 * tol) / tol);
                        w[i] = Math.Min(10.0, 1.0 + 20.0 * ex * ex);
                    }
                    jr.Weights = w;
                    jr.Refine();
                    Log("irls " + irlsCount, jr, jm);
                    irlsCount++;
                    continue;
                }

                if (jm.SpanCount >= opt.MaxSegmentsPerRun) break;

                var d = jr.LastDistances;
                int worstPt = 0;
                // Takes the point with the largest distance; its span comes from the refiner's
                // assignment.
                for (int i = 1; i < d.Length; i++) if (d[i] > d[worstPt]) worstPt = i;
                int k = jr.Assign[worstPt];

                if (!SplitSpan(jm, ref assign, k, worstPt, pts)) {
                    if (irlsCount >= 6) break;
                    var w = new double[pts.Count];
                    for (int i = 0; i < w.Length; i++) {
                        // Example: distance 1.5·tol gives ex 1.0 and 1 + 60 = 61, capped to 50.
                        double ex = Math.Max(0.0, (d[i] - 0.5 * tol) / tol);
                        w[i] = Math.Min(50.0, 1.0 + 60.0 * ex * ex);
                    }
                    jr.Weights = w;
                    jr.Refine();
                    Log("irls-strong " + irlsCount, jr, jm);
                    irlsCount++;
                    continue;
                }

                if (Diagnostics.Enabled) Diagnostics.Write(string.Format(Ci, "    split span {0} at point {1} (dist {2:F3}) -> K={3}", k, worstPt, d[worstPt], jm.SpanCount));
                // A fresh refiner is built because the span count changed, and the current weights
                // carry over.
                jr = new JointRefiner(pts, jm, assign) { Sign = sign, Weights = jr.Weights, MinSpanLength = MinSpan };
                jr.Refine();
                Log("after split", jr, jm);
            }
            return jr.LastMaxDistance <= tol;
        }

        private static bool HasWrongSign(JointModel jm, int sign) {
            for (int s = 0; s < jm.SpanCount; s++) {
                if (jm.IsLine[s]) continue;
                ChainSegment seg = jm.Span(s);
                // Arcs with zero curvature have no sign and never count as wrong.
                if (seg.Kappa != 0 && Math.Sign(seg.Kappa) != sign) return true;
            }
            return false;
        }

        /// <summary>
        /// Runs up to four rounds. Each round turns every wrong-sign arc into a line and reruns
        /// RefineLoop, and returns false as soon as that misses the tolerance. The jr != null check
        /// forces at least one refinement even when nothing is wrong at first.
        /// </summary>
        private static bool EnforceSign(IReadOnlyList<Vec2> pts, ref JointModel jm, ref int[] assign, int sign,
                                        FitOptions opt, out JointRefiner jr, double[] weights)
        {
            jr = null;
            for (int round = 0; round < 4; round++) {
                FitContext.ThrowIfCancelled();
                var wrong = new List<int>();
                for (int s = 0; s < jm.SpanCount; s++) {
                    if (jm.IsLine[s]) continue;
                    ChainSegment seg = jm.Span(s);
                    if (seg.Kappa != 0 && Math.Sign(seg.Kappa) != sign) wrong.Add(s);
                }
                if (wrong.Count == 0 && jr != null) return jr.LastMaxDistance <= opt.Tolerance;
                foreach (int s in wrong) jm.IsLine[s] = true;
                if (Diagnostics.Enabled) Diagnostics.Write(string.Format(Ci, "    enforce sign: {0} wrong-sign arc(s) -> lines", wrong.Count));
                if (!RefineLoop(pts, ref jm, ref assign, sign, opt, out jr, weights)) return false;
            }
            return jr != null && jr.LastMaxDistance <= opt.Tolerance && !HasWrongSign(jm, sign);
        }

        private static bool SplitSpan(JointModel jm, ref int[] assign, int k, int worst, IReadOnlyList<Vec2> pts) {
            int first = -1, last = -1;
            for (int i = 0; i < assign.Length; i++) {
                if (assign[i] == k) { if (first < 0) first = i; last = i; }
            }
            // A span whose first and last points are fewer than three indices apart is not split.
            if (first < 0 || last - first < 3) return false;

            int mid = worst;
            // A worst point within one index of either end is replaced by the span's middle index.
            if (mid <= first + 1 || mid >= last - 1) mid = (first + last) / 2;

            ChainSegment seg = jm.Span(k);
            double s = seg.ParamAlongSigned(pts[mid]);
            // The split parameter is clamped to 10–90% of the span length. Example: L 10 and s 0.5
            // give 1.
            double lo = seg.L * 0.1, hi = seg.L * 0.9;
            if (s < lo) s = lo;
            if (s > hi) s = hi;
            if (!(s > 0 && s < seg.L)) return false;

            jm.SplitSpan(k, s);

            var newAssign = new int[assign.Length];
            // Points before mid stay in span k, the rest move to k+1, and every later span index
            // rises by one.
            for (int i = 0; i < assign.Length; i++) {
                int a = assign[i];
                if (a < k) newAssign[i] = a;
                else if (a > k) newAssign[i] = a + 1;
                else newAssign[i] = (i < mid) ? k : k + 1;
            }
            assign = newAssign;
            return true;
        }

        /// <summary>
        /// Arcs with zero curvature or a radius above LineRadius are first frozen to lines all
        /// together. If that misses the tolerance, they are tried one at a time, and each accepted
        /// freeze carries into the next attempt.
        /// </summary>
        private static void ApplyLineRule(IReadOnlyList<Vec2> pts, ref JointModel jm, ref int[] assign, int sign,
                                          FitOptions opt, ref JointRefiner jr)
        {
            var oversized = new List<int>();
            for (int s = 0; s < jm.SpanCount; s++) {
                if (jm.IsLine[s]) continue;
                ChainSegment seg = jm.Span(s);
                if (seg.Kappa == 0 || seg.Radius > opt.LineRadius) oversized.Add(s);
            }
            if (oversized.Count == 0) return;

            if (TryFreeze(pts, ref jm, ref assign, sign, opt, ref jr, oversized)) return;

            foreach (int s in oversized) {
                TryFreeze(pts, ref jm, ref assign, sign, opt, ref jr, new List<int> { s });
            }
        }

        private static bool TryFreeze(IReadOnlyList<Vec2> pts, ref JointModel jm, ref int[] assign, int sign,
                                      FitOptions opt, ref JointRefiner jr, List<int> which)
        {
            // The trial runs on clones, and jm, assign and jr change only when it meets the
            // tolerance.
            var trial = jm.Clone();
            foreach (int s in which) trial.IsLine[s] = true;
            var trialAssign = (int[])assign.Clone();
            var tr = new JointRefiner(pts, trial, trialAssign) { Sign = sign, Weights = jr.Weights, MinSpanLength = MinSpan };
            tr.Refine();
            if (Diagnostics.Enabled) Diagnostics.Write(string.Format(Ci, "    line rule freeze [{0}] -> max {1:F3} {2}",
                string.Join(",", which), tr.LastMaxDistance, tr.LastMaxDistance <= opt.Tolerance ? "accepted" : "rejected"));
            if (tr.LastMaxDistance <= opt.Tolerance) { jm = trial; assign = trialAssign; jr = tr; return true; }
            return false;
        }

        private static void RemoveShortSpans(IReadOnlyList<Vec2> pts, ref JointModel jm, ref int[] assign, int sign,
                                             FitOptions opt, ref JointRefiner jr)
        {
            // At most 50 removals. Each takes the span with the shortest chord between its joints
            // that is below MinSpan, and tries removing either end joint. A removal is accepted
            // within tolerance or when it is at most 5% worse than the current max distance;
            // otherwise the method stops.
            for (int guard = 0; guard < 50; guard++) {
                FitContext.ThrowIfCancelled();
                int nspans = jm.SpanCount;
                if (nspans < 2 || (jm.Closed && nspans < 3)) return;

                int shortest = -1;
                double worstLen = double.MaxValue;
                for (int s = 0; s < nspans; s++) {
                    var len = Vec2.Distance(jm.J[s], jm.J[jm.Next(s)]);
                    if (len < MinSpan && len < worstLen) {
                        worstLen = len;
                        shortest = s;
                    }
                }
                if (shortest < 0) return;

                JointModel bestM = null;
                int[] bestA = null;
                JointRefiner bestR = null;
                foreach (int end in new[] { 0, 1 }) {
                    int joint = (end == 0) ? shortest : jm.Next(shortest);
                    // Joint 0 is never removed, and in an open run neither is the last joint.
                    if (joint <= 0 || (!jm.Closed && joint >= jm.JointCount - 1)) continue;

                    var cand = jm.Clone();
                    var candAssign = (int[])assign.Clone();
                    int j = joint;
                    int loSpan = j - 1, hiSpan = j;
                    // Joint removal is told whether both neighbouring spans are lines.
                    bool bothLines = cand.IsLine[loSpan] && cand.IsLine[hiSpan];
                    cand.RemoveJoint(j, bothLines);
                    // Points of the higher span join the lower one, and every higher index drops
                    // by one.
                    for (int i = 0; i < candAssign.Length; i++) {
                        if (candAssign[i] == hiSpan) candAssign[i] = loSpan;
                        else if (candAssign[i] > hiSpan) candAssign[i]--;
                    }
                    var rr = new JointRefiner(pts, cand, candAssign) { Sign = sign, Weights = jr.Weights, MinSpanLength = MinSpan };
                    rr.Refine();
                    if (bestR == null || rr.LastMaxDistance < bestR.LastMaxDistance) { bestM = cand; bestA = candAssign; bestR = rr; }
                }
                if (bestR == null) return;

                if (Diagnostics.Enabled) Diagnostics.Write(string.Format(Ci, "    short span {0} (len {1:F2}) removed -> max {2:F3} {3}",
                    shortest, worstLen, bestR.LastMaxDistance, bestR.LastMaxDistance <= opt.Tolerance || bestR.LastMaxDistance <= jr.LastMaxDistance * 1.05 ? "accepted" : "rejected"));
                if (bestR.LastMaxDistance <= opt.Tolerance || bestR.LastMaxDistance <= jr.LastMaxDistance * 1.05) { jm = bestM; assign = bestA; jr = bestR; }
                else return;
            }
        }

        /// <summary>
        /// Repeatedly groups the points by span and fits one primitive to each pair of neighbouring
        /// spans within 0.85·tol, rejecting arcs of the wrong sign. The lowest-scoring joint is
        /// removed and fully refined, and the merge is accepted only within tol. The loop ends when
        /// no candidate remains or after 500 iterations.
        /// </summary>
        private static void MergePass(IReadOnlyList<Vec2> pts, ref JointModel jm, ref int[] assign, int sign,
                                      FitOptions opt, ref JointRefiner jr)
        {
            double tol = opt.Tolerance;
            var failed = new HashSet<int>();
            int guard = 0;
            while (guard++ < 500) {
                FitContext.ThrowIfCancelled();
                int n = jm.SpanCount;
                if (n < 2 || (jm.Closed && n < 3)) break;

                var cands = new List<KeyValuePair<double, int>>();
                var prims = new Dictionary<int, Primitive>();
                var chunks = new List<Vec2>[n];
                for (int k = 0; k < n; k++) chunks[k] = new List<Vec2>();
                for (int i = 0; i < pts.Count; i++) {
                    int a = assign[i];
                    if (a >= 0 && a < n) chunks[a].Add(pts[i]);
                }

                for (int c = 1; c < (jm.Closed ? jm.JointCount : jm.JointCount - 1); c++) {
                    if (failed.Contains(c)) continue;
                    int ks = jm.Closed ? (c - 1 + n) % n : c - 1;
                    int ke = jm.Closed ? c % n : c;
                    var comb = new List<Vec2>(chunks[ks].Count + chunks[ke].Count);
                    comb.AddRange(chunks[ks]);
                    comb.AddRange(chunks[ke]);
                    if (comb.Count < 3) continue;
                    Primitive p = Primitive.FitBest(comb, 0, comb.Count - 1, tol * 0.85);
                    if (p.MaxDev > tol * 0.85) continue;
                    if (!p.IsLine && sign != 0 && Math.Sign(p.Kappa) != sign) continue;
                    // Score is MaxDev/tol + 0.1·Rms/tol. Example: MaxDev 0.05, Rms 0.02 and tol
                    // 0.1 give 0.52, and the lowest score is tried first.
                    cands.Add(new KeyValuePair<double, int>(p.MaxDev / tol + 0.1 * p.Rms / tol, c));
                    prims[c] = p;
                }

                if (cands.Count == 0) break;
                cands.Sort((a, b) => a.Key.CompareTo(b.Key));

                int joint = cands[0].Value;
                Primitive mp = prims[joint];
                var trial = jm.Clone();
                var trialA = (int[])assign.Clone();
                int j = joint;
                int loK = j - 1, hiK = j;
                trial.RemoveJoint(j, mp.IsLine);
                for (int i = 0; i < trialA.Length; i++) {
                    if (trialA[i] == hiK) trialA[i] = loK;
                    else if (trialA[i] > hiK) trialA[i]--;
                }
                var rr = new JointRefiner(pts, trial, trialA) { Sign = sign, Weights = jr.Weights, MinSpanLength = MinSpan };
                rr.Refine();
                if (Diagnostics.Enabled) Diagnostics.Write(string.Format(Ci, "    merge joint {0} ({1}, fitDev {2:F3}) -> max {3:F3} {4}",
                    joint, mp.IsLine ? "line" : "arc", mp.MaxDev, rr.LastMaxDistance, rr.LastMaxDistance <= tol ? "accepted" : "rejected"));
                // An accepted merge shifts the joint indices, so the failed set is cleared. A
                // rejected joint is skipped until the model next changes.
                if (rr.LastMaxDistance <= tol) { jm = trial; assign = trialA; jr = rr; failed.Clear(); }
                else failed.Add(joint);
            }
        }
    }
}
