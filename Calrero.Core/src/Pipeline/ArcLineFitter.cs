/*
 * Fits a chain of straight lines and circular arcs to unordered 2-D points. Fit wraps FitCore in a
 * FitContext that carries cancellation and progress. FitCore removes duplicates, thins the points,
 * orders them into chains, and for each chain smooths it and detects turns; it then either reports
 * the turns alone or hands the chain to FitChain. FitChain cuts the chain into runs at corner
 * zones, fits the runs and refits them where turns were missed, and replaces arcs below the
 * minimum radius. It then decides for each corner between a sharp vertex, a fillet and a
 * connector, and measures every point against the joined segments. Per-point results are written
 * back by raw input index.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Calrero.Core.Geometry;
using static Calrero.Core.Geometry.MathUtil;

namespace Calrero.Core.Pipeline
{
    /// <summary>
    /// Declares no fields. Working state lives in locals and in the RunInfo, CornerEval and
    /// SmallArcReport objects made during a call. Progress and cancellation are reached through
    /// FitContext.
    /// </summary>
    public static class ArcLineFitter
    {
        /// <summary>
        /// Overload with no cancellation and no progress callback; the stage defaults to a full
        /// fit.
        /// </summary>
        public static FitResult Fit(IReadOnlyList<Vec2> points, FitOptions opt, FitStage stage = FitStage.Full)
        {
            return Fit(points, opt, stage, CancellationToken.None, null);
        }

        public static FitResult Fit(IReadOnlyList<Vec2> points, FitOptions opt, FitStage stage, CancellationToken cancel, Action<FitProgress> progress)
        {
            // Begin must come before FitCore, whose ThrowIfCancelled, SetRange and Report calls go
            // through the context. The finally block runs End even when FitCore throws, including
            // when it throws on cancellation.
            FitContext.Begin(cancel, progress);
            try { return FitCore(points, opt, stage); }
            finally { FitContext.End(); }
        }

        private static FitResult FitCore(IReadOnlyList<Vec2> points, FitOptions opt, FitStage stage)
        {
            // The options are checked before the stopwatch starts or any part of the result is
            // built.
            opt.Validate();
            var sw = Stopwatch.StartNew();
            // InputCount is the raw count, duplicates included. The per-input arrays below use the
            // same length, so callers can index them by raw input index.
            var result = new FitResult { InputCount = points.Count };

            // initialise per-point diagnostics
            var inputStatus = new PointStatus[points.Count];
            var inputDev = new double[points.Count];
            var inputFoot = new Vec2[points.Count];
            var inputCurve = new int[points.Count];
            // Every input point starts as Unassigned, with NaN deviation and curve -1. Points that
            // never reach a chain keep these values, and their entries in InputFoot stay at the
            // element default.
            for (int i = 0; i < points.Count; i++) { inputStatus[i] = PointStatus.Unassigned; inputDev[i] = double.NaN; inputCurve[i] = -1; }
            result.InputStatus = inputStatus; result.InputDeviation = inputDev; result.InputFoot = inputFoot; result.InputCurve = inputCurve;

            // Early exit. The result holds only InputCount, the initialised per-point arrays and
            // the error; DroppedPoints and ElapsedMs are not set on this path.
            if (points.Count < 3)
            {
                result.Messages.Add(new FitMessage(MessageSeverity.Error, "E_TOO_FEW_POINTS", "At least 3 points are required."));
                return result;
            }

            double tol = opt.Tolerance;
            // Progress is split into fixed bands: 0 to 3% for duplicate removal, 3 to 12% for
            // ordering, and 12 to 100% shared among the chains in proportion to their point
            // counts.
            FitContext.SetRange(0, 0.03);
            FitContext.Report("Removing duplicates");

            // uniq holds the raw indices of the points kept. removedDuplicates holds the raw
            // indices dropped, and those are marked Duplicate in the per-input status.
            int[] uniq = Preprocess.RemoveDuplicates(points, opt.DuplicateDistance, out var removedDuplicates);
            result.DuplicatePoints = removedDuplicates;
            foreach (int d in removedDuplicates) inputStatus[d] = PointStatus.Duplicate;
            // Checked again because duplicate removal can bring a valid input below three points.
            if (uniq.Length < 3)
            {
                result.Messages.Add(new FitMessage(MessageSeverity.Error, "E_TOO_FEW_POINTS", "Fewer than 3 distinct points."));
                return result;
            }
            FitContext.ThrowIfCancelled();

            var distinct = new List<Vec2>(uniq.Length);
            foreach (int ui in uniq) distinct.Add(points[ui]);
            // EstimatedSpacing is reported from all distinct points. The spacing that drives
            // ordering and smoothing is estimated again below, on the thinned representatives.
            result.EstimatedSpacing = Preprocess.EstimateSpacing(distinct, out _);
            // The thinning step is a quarter of the tolerance with a floor of 1.0 in input units.
            // A tolerance of 0.2 gives 1.0, and a tolerance of 8 gives 2.0.
            double chainStep = Math.Max(tol / 4.0, 1.0);
            // Thin receives the full point list plus the kept indices. The representatives it
            // returns are what Orderer chains, while the raw points are passed alongside.
            var reps = Preprocess.Thin(points, uniq, chainStep);
            var repPts = new List<Vec2>(reps.Count);
            foreach (var r in reps) repPts.Add(r.Position);
            double chainSpacing = Preprocess.EstimateSpacing(repPts, out _);
            FitContext.ThrowIfCancelled();

            FitContext.SetRange(0.03, 0.12);
            FitContext.Report("Ordering points");

            // AssignDistance lets a raw point attach to a chain up to three representative
            // spacings away, and never less than one tolerance. With chainSpacing 1.2 and tol 0.5
            // it is 3.6.
            var orderer = new Orderer
            {
                K = 8,
                MaxGap = opt.MaxGap,
                AssignDistance = Math.Max(tol, 3.0 * chainSpacing),
                MinChainPoints = 4,
                ClosedMode = opt.Closed,
                Spacing = chainSpacing
            };
            var ordering = orderer.Order(points, reps);

            // dropped collects the raw indices left out of every chain. Isolated points get their
            // own status. Unassigned points are added to dropped but keep the status Unassigned.
            var dropped = new List<int>(ordering.Isolated);
            foreach (int ii in ordering.Isolated) inputStatus[ii] = PointStatus.Isolated;
            // The isolated-point message is only Info when the options ask for outliers to be
            // ignored; otherwise it is a Warning.
            if (ordering.Isolated.Count > 0)
                result.Messages.Add(new FitMessage(opt.IgnoreOutliers ? MessageSeverity.Info : MessageSeverity.Warning,
                    "W_ISOLATED", ordering.Isolated.Count + " isolated point(s) ignored."));
            if (ordering.Unassigned.Count > 0)
            {
                dropped.AddRange(ordering.Unassigned);
                result.Messages.Add(new FitMessage(MessageSeverity.Warning, "W_UNASSIGNED",
                    ordering.Unassigned.Count + " point(s) could not be attached to any chain and were ignored."));
            }
            if (ordering.BridgedGaps > 0)
                result.Messages.Add(new FitMessage(MessageSeverity.Info, "I_GAPS",
                    ordering.BridgedGaps + " gap(s) bridged (MaxGap " + opt.MaxGap.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + ")."));

            // With no chain there is nothing to fit. Unlike the earlier exits, this one sets
            // DroppedPoints and ElapsedMs.
            if (ordering.Chains.Count == 0)
            {
                result.Messages.Add(new FitMessage(MessageSeverity.Error, "E_NO_CHAIN", "No chain could be built from the points."));
                result.DroppedPoints = dropped.ToArray();
                result.ElapsedMs = sw.Elapsed.TotalMilliseconds;
                return result;
            }

            if (ordering.Chains.Count > 1)
                result.Messages.Add(new FitMessage(MessageSeverity.Info, "I_CONTOURS", ordering.Chains.Count + " separate contours found."));

            // Total chain points drive the per-chain progress bands. long keeps the sum safe for
            // very large inputs.
            long totalChainPoints = 0;
            foreach (var c in ordering.Chains) totalChainPoints += c.RawIndices.Length;
            long doneChainPoints = 0;
            double noiseSum = 0;
            int noiseCount = 0;

            for (int ci = 0; ci < ordering.Chains.Count; ci++)
            {
                FitContext.ThrowIfCancelled();
                var chain = ordering.Chains[ci];
                {
                    // Each chain gets a share of the 12 to 100% band in proportion to its points.
                    // With chains of 300 and 100 points, the first runs from 0.12 to 0.12 +
                    // 0.88·300/400 = 0.78, and the second from 0.78 to 1.0.
                    double lo = totalChainPoints > 0 ? 0.12 + 0.88 * ((double)doneChainPoints / totalChainPoints) : 0.12;
                    double hi = totalChainPoints > 0 ? 0.12 + 0.88 * ((double)(doneChainPoints + chain.RawIndices.Length) / totalChainPoints) : 1.0;
                    FitContext.SetRange(lo, hi, ci + 1, ordering.Chains.Count);
                }
                FitContext.Report(ordering.Chains.Count > 1 ? "Fitting contour " + (ci + 1) + "/" + ordering.Chains.Count : "Fitting");
                // PointOrder and PointS are the chain's own arrays. Every per-point array of the
                // curve is indexed by position in chain order, not by raw index.
                var curve = new FittedCurve { Closed = chain.Closed, PointOrder = chain.RawIndices, PointS = chain.S };

                // Smoothing samples no finer than the thinning step, and uses a bandwidth of one
                // and a half chain spacings, also floored at that step.
                double looseStep = Math.Max(chainSpacing, chainStep);
                double looseBw = Math.Max(1.5 * chainSpacing, chainStep);
                var smooth = ChainSmoother.Smooth(points, chain, looseStep, looseBw);
                curve.OrderedChain = smooth.Samples;
                // Turn events come back in the chain's arc-length coordinate (SStart, SEnd).
                // FitChain and BuildZones compare them with chain.S.
                var events = CornerDetector.Detect(smooth, opt, chainSpacing);

                if (stage == FitStage.CornersOnly)
                {
                    // report the corner detection on its own, per contour
                    foreach (var ev in events)
                        curve.Corners.Add(new CornerInfo { Vertex = ev.ApproxVertex, AngleDeg = ev.TurnDeg, EstimatedRadius = ev.EstimatedRadius, Intersected = ev.Sharp });
                    // The per-point arrays are still sized to the chain, so the write-back loop
                    // below can read them. Status stays at the enum's default value.
                    int mp = chain.RawIndices.Length;
                    curve.Deviation = new double[mp];
                    curve.Foot = new Vec2[mp];
                    curve.NearestSegment = new int[mp];
                    curve.Status = new PointStatus[mp];
                    for (int i = 0; i < mp; i++) { curve.Deviation[i] = double.NaN; curve.NearestSegment[i] = -1; }
                    result.Curves.Add(curve);
                }
                else
                {
                    // one noise estimate per chain
                    double noise = EstimateNoise(points, chain);
                    noiseSum += noise; noiseCount++;

                    FitChain(points, chain, smooth, events, opt, chainSpacing, noise, curve, dropped);
                    result.Curves.Add(curve);
                }

                // Maps each chain position back to its raw input index. It relies on the branch
                // above having filled Status, Deviation and Foot with one entry per chain point.
                for (int li = 0; li < chain.RawIndices.Length; li++)
                {
                    int raw = chain.RawIndices[li];
                    inputCurve[raw] = ci;
                    inputStatus[raw] = curve.Status[li];
                    inputDev[raw] = curve.Deviation[li];
                    inputFoot[raw] = curve.Foot[li];
                }
                doneChainPoints += chain.RawIndices.Length;
            }

            // Plain mean of the per-chain noise estimates, each computed in EstimateNoise.
            result.EstimatedNoise = noiseCount > 0 ? noiseSum / noiseCount : 0.0;
            result.DroppedPoints = dropped.ToArray();
            result.ElapsedMs = sw.Elapsed.TotalMilliseconds;
            // Progress ends at exactly 100%, with the contour counter at its last value.
            FitContext.SetRange(1.0, 1.0, ordering.Chains.Count, ordering.Chains.Count);
            FitContext.Report("Done", 1);
            return result;
        }

        /// <summary>
        /// Noise is the median RMS residual of straight-line fits over non-overlapping windows of 7
        /// consecutive chain points. A trailing window shorter than 7 is ignored. Chains under 14
        /// points, which would give fewer than two windows, report 0. For example, 20 points give
        /// windows 0–6 and 7–13, and points 14–19 are left out.
        /// </summary>
        private static double EstimateNoise(IReadOnlyList<Vec2> points, OrderedChain chain)
        {
            int m = chain.RawIndices.Length;
            if (m < 14) return 0.0;
            var sample = new List<Vec2>(m);
            foreach (int raw in chain.RawIndices) sample.Add(points[raw]);
            var rms = new List<double>();
            const int w = 7;
            for (int i = 0; i + w - 1 < m; i += w)
                rms.Add(LineFit.Fit(sample, i, i + w - 1).Rms);
            return Median(rms.ToArray());
        }

        // ---------------------------------------------------------------
        //  Fit one ordered chain: zones at the corners, runs between them
        // ---------------------------------------------------------------
        private static void FitChain(IReadOnlyList<Vec2> points, OrderedChain chain, SmoothChain smooth,
                                     List<TurnEvent> events, FitOptions opt, double spacing,
                                     double noise, FittedCurve curve, List<int> dropped)
        {
            int m = chain.RawIndices.Length;
            double tol = opt.Tolerance;
            // With no OutlierDistance set, a point counts as an outlier beyond three tolerances
            // from the smoothed chain; a tolerance of 0.1 gives 0.3.
            double outlierDist = opt.OutlierDistance > 0 ? opt.OutlierDistance : 3.0 * tol;

            // isOutlier is fixed after the scan below. excluded is rebuilt from it on every refit
            // pass, and afterwards also marks zone points and unfitted points.
            var excluded = new bool[m];    // in a zone or an outlier
            var isOutlier = new bool[m];
            var fitDev = new double[m];
            for (int i = 0; i < m; i++) fitDev[i] = double.NaN;

            int outliers = 0;
            for (int li = 0; li < m; li++)
            {
                // The distance is taken to the smoothed polyline near the point's own arc length,
                // not to any fitted segment, so outliers are settled before any run is fitted.
                double d = DistanceToSmooth(points[chain.RawIndices[li]], chain.S[li], smooth);
                if (d > outlierDist)
                {
                    excluded[li] = true;
                    isOutlier[li] = true;
                    outliers++;
                }
            }
            // Both branches exclude the outliers. IgnoreOutliers only changes the message code and
            // its severity.
            if (outliers > 0)
            {
                if (opt.IgnoreOutliers)
                    curve.Messages.Add(new FitMessage(MessageSeverity.Info, "I_OUTLIERS",
                        outliers + " point(s) farther than " + outlierDist.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)
                        + " from the chain ignored."));
                else
                    curve.Messages.Add(new FitMessage(MessageSeverity.Warning, "W_OUTLIERS",
                        outliers + " outlier point(s) excluded from the tolerance guarantee."));
            }

            // Only sharp events become corner zones. The other detected turns are left for the run
            // fitter to follow with arcs.
            var sharp = new List<TurnEvent>();
            foreach (var ev in events) if (ev.Sharp) sharp.Add(ev);

            // A run can report turns it could not follow (UnresolvedTurns). Each such turn is
            // made a sharp corner and the chain is fitted again, so that each part stops at
            // its own vertex there.
            var runCache = new Dictionary<(int, int, int, bool), RunFitResult>();
            // These hold the latest pass's zones, split points and runs. zoneOf values and splitAt
            // entries are indexed by a corner's position in sharp, which is why corners are later
            // looked up with sharp.IndexOf.
            int[] zoneOf;
            List<int> splitAt;
            List<RunInfo> runs;
            // At most three fitting passes (reFits 0, 1 and 2). The third pass is fitted and kept,
            // but its unresolved turns are not acted on.
            for (int reFits = 0; ; reFits++)
            {
                // Sorting can renumber the corners, so each pass resets excluded to the outliers
                // and rebuilds the zones and runs from scratch.
                sharp.Sort((a, b) => a.SStart.CompareTo(b.SStart));
                for (int i = 0; i < m; i++) excluded[i] = isOutlier[i];
                zoneOf = BuildZones(points, chain, sharp, excluded, out splitAt);
                runs = BuildRuns(chain, sharp, zoneOf, splitAt, excluded, isOutlier);
                // Runs whose first point, last point, point count and closedness match an earlier
                // pass reuse that fit through the cache. Only runs changed by a new corner are
                // fitted again.
                FitRuns(points, chain, runs, opt, spacing, noise, runCache);
                if (Diagnostics.Verbose)
                {
                    for (int zi = 0; zi < sharp.Count; zi++)
                    {
                        var members = ZoneMembers(chain, zoneOf, zi);
                        Diagnostics.Write("      zone " + zi + " at " + sharp[zi].ApproxVertex + ": " + members.Count + " pts"
                            + (members.Count > 0 ? " [" + members[0] + ".." + members[members.Count - 1] + "]" : "") + " split " + splitAt[zi]);
                    }
                    for (int ri = 0; ri < runs.Count; ri++)
                        Diagnostics.Write("      run " + ri + ": " + runs[ri].Local.Count + " pts [" + runs[ri].Local[0] + ".." + runs[ri].Local[runs[ri].Local.Count - 1] + "]"
                            + (runs[ri].CornerAfter != null ? " corner after at " + runs[ri].CornerAfter.ApproxVertex : ""));
                }
                if (reFits >= 2) break;
                int unresolved = 0;
                foreach (var run in runs)
                    if (run.Fit != null)
                        foreach (var u in run.Fit.UnresolvedTurns)
                        {
                            // The turn bounds are indices into run.Local; any pair outside it is
                            // skipped.
                            if (u.From < 0 || u.From >= run.Local.Count || u.To < 0 || u.To >= run.Local.Count) continue;
                            double s0 = chain.S[run.Local[u.From]];
                            double s1 = chain.S[run.Local[u.To]];
                            // On a closed chain of length 100, a turn from s 98 to s 2 becomes
                            // 98..102, which BuildZones reads across the seam. On an open chain
                            // the two bounds are swapped instead.
                            if (s1 < s0) { if (chain.Closed) s1 += chain.Length; else { double sw = s0; s0 = s1; s1 = sw; } }
                            // K1 and K2 are -1 and the radius is 0 for these corners, which come
                            // from the fit rather than from detection. ApproxVertex comes from the
                            // run fitter.
                            sharp.Add(new TurnEvent { K1 = -1, K2 = -1, Turn = u.TurnRad, EstimatedRadius = 0, Sharp = true,
                                ApproxVertex = u.Vertex, SStart = s0, SEnd = s1 });
                            unresolved++;
                        }
                // The loop also ends when a pass finds no new turns, so a clean chain is fitted
                // once.
                if (unresolved == 0) break;
                if (Diagnostics.Enabled) Diagnostics.Write("    " + unresolved + " unresolved turn(s) made sharp corners; fitting the chain again");
            }

            // Reduces segment counts only after the corner set has settled, so the refit passes
            // are not disturbed by merged segments.
            FewerSegments(points, chain, runs, opt, spacing, noise);

            // Counts the new corners made from small arcs, summed over both SharpenAll passes.
            // Enlarged circles and dissolved runs add nothing here.
            int sharpenedTotal = 0;
            var smallRep = new SmallArcReport();
            var absorbedZones = new HashSet<int>();   // zones already refitted inside a run
            // Replaces runs with whatever SharpenSmallArcs puts out for each run. A run may come
            // back unchanged, be cut into pieces, come back with no segments, or vanish when its
            // points join a corner zone. zBefore is the corner ending the previous run; on a
            // closed chain with more than one run, the first run looks back to the last.
            void SharpenAll()
            {
                var fresh = new List<RunInfo>();
                for (int i = 0; i < runs.Count; i++)
                {
                    RunInfo rPrev = i > 0 ? runs[i - 1] : (chain.Closed && runs.Count > 1 ? runs[runs.Count - 1] : null);
                    int zBefore = rPrev != null && rPrev.CornerAfter != null ? sharp.IndexOf(rPrev.CornerAfter) : -1;
                    sharpenedTotal += SharpenSmallArcs(runs[i], zBefore, points, chain, opt, spacing, sharp, zoneOf, fresh, absorbedZones, smallRep);
                }
                runs = fresh;
            }
            SharpenAll();
            FitContext.Report("Joining corners", 0.98);

            // runs left without segments: their points stay unfitted
            var kept2 = new List<RunInfo>();
            // unfitted marks chain positions whose run ended with no segments. They stay excluded
            // and are reported as Unfitted in the final status pass.
            var unfitted = new bool[m];
            foreach (var run in runs)
            {
                if (run.Segs != null && run.Segs.Length > 0) kept2.Add(run);
                else if (run.Local.Count > 0)
                {
                    foreach (int li2 in run.Local)
                    {
                        excluded[li2] = true;
                        unfitted[li2] = true;
                    }
                }
            }
            runs = kept2;

            // ---- corners that neither a vertex nor a fillet fits: give the zone points back to the runs ----
            bool replanned = false;
            {
                // A run can take back points from the corners at both of its ends. The set makes
                // sure it is refitted only once, after all corners have been scanned.
                var refit = new HashSet<RunInfo>();
                {
                    // inRun marks chain positions already in some run, so a zone point is never
                    // handed to two runs.
                    var inRun = new bool[m];
                    foreach (var r2 in runs) foreach (int li2 in r2.Local) inRun[li2] = true;
                    for (int ri = 0; ri < runs.Count; ri++)
                    {
                        var run = runs[ri];
                        if (run.CornerAfter == null) continue;
                        // The run after the last one is the first one on a closed chain. On an
                        // open chain the last run's corner has no partner and is skipped.
                        int nextIdx = ri + 1 < runs.Count ? ri + 1 : (chain.Closed ? 0 : -1);
                        if (nextIdx < 0) continue;
                        var nextRun = runs[nextIdx];
                        if (run.Segs.Length == 0 || nextRun.Segs.Length == 0) continue;
                        var ev = run.CornerAfter;
                        int zIdx = sharp.IndexOf(ev);
                        // Zones that took points or corners from small arcs are left to the
                        // decision loop below.
                        if (absorbedZones.Contains(zIdx)) continue;

                        var evl = EvaluateCorner(run, nextRun, ev, zIdx, points, chain, zoneOf, isOutlier, opt, spacing);
                        // SharpDev and FilletDev stay at double.MaxValue when the join or the
                        // fillet failed, so a failed attempt never passes this test.
                        if (Math.Min(evl.SharpDev, evl.FilletDev) <= tol) continue;

                        // Neither the sharp vertex nor the fillet fits. The zone points before
                        // the split rejoin this run, the rest the next one; both are refitted below.
                        var members = ZoneMembers(chain, zoneOf, zIdx);
                        if (members.Count == 0) continue;
                        // split is the position within members of the point nearest the vertex.
                        // The bounds check covers corners appended to sharp after the zones were
                        // built, which have no splitAt entry. Example: members 40–47 with splitAt
                        // 43 give split 3, so 40–42 go to this run and 43–47 to the next.
                        int split = zIdx >= 0 && zIdx < splitAt.Count ? members.IndexOf(splitAt[zIdx]) : -1;
                        if (split < 0) split = members.Count / 2;
                        var giveBack = new List<int>();
                        var middle = new List<int>();
                        for (int k = 0; k < members.Count; k++)
                        {
                            int li2 = members[k];
                            if (isOutlier[li2] || inRun[li2]) continue;
                            if (k < split) giveBack.Add(li2); else middle.Add(li2);
                        }
                        if (giveBack.Count == 0 && middle.Count == 0) continue;
                        foreach (int li2 in giveBack) inRun[li2] = true;
                        foreach (int li2 in middle) inRun[li2] = true;
                        // Points given back are appended after this run's points and inserted
                        // before the next run's, which keeps chain order inside each run.
                        run.Local.AddRange(giveBack);
                        nextRun.Local.InsertRange(0, middle);
                        refit.Add(run);
                        refit.Add(nextRun);
                        if (Diagnostics.Enabled)
                            Diagnostics.Write(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                "    corner at {0}: neither sharp ({1:F3}) nor fillet ({2:F3}) fits; {3} zone point(s) given back to the runs",
                                ev.ApproxVertex, evl.SharpDev, evl.FilletDev, giveBack.Count + middle.Count));
                    }
                    foreach (var run in refit)
                    {
                        var pts2 = new List<Vec2>(run.Local.Count);
                        foreach (int li2 in run.Local) pts2.Add(points[chain.RawIndices[li2]]);
                        // A run left with fewer than two points keeps its earlier fit and
                        // segments.
                        if (pts2.Count >= 2)
                        {
                            run.Fit = RunFitter.Fit(pts2, run.Closed, opt, spacing, noise, "run (corner refit)");
                            run.Fit = RunFitter.TryFewerSegments(run.Fit, pts2, run.Closed, opt, spacing, noise, "run (corner refit)");
                            run.Segs = (ChainSegment[])run.Fit.Segments.Clone();
                        }
                    }
                    if (refit.Count > 0)
                    {
                        // Runs whose refit produced no segments are dropped; their points are not
                        // marked unfitted here.
                        runs.RemoveAll(rr => rr.Segs == null || rr.Segs.Length == 0);
                        replanned = true;
                    }
                }

                // ---- corners that still fit neither way: merge the two runs and drop the corner
                // when the merged run fits ----
                for (int ri = 0, steps = 0; ri < runs.Count && steps < 64; ri++, steps++)
                {
                    // After every merge the scan restarts from the first run (ri = -1 below).
                    // steps counts every visit, restarts included, which caps the whole loop at
                    // 64.
                    var run = runs[ri];
                    if (run.CornerAfter == null || run.Segs.Length == 0) continue;
                    int nextIdx = ri + 1 < runs.Count ? ri + 1 : (chain.Closed ? 0 : -1);
                    if (nextIdx < 0) continue;
                    var nextRun = runs[nextIdx];
                    if (nextRun.Segs.Length == 0) continue;
                    var evd = run.CornerAfter;
                    int zIdxd = sharp.IndexOf(evd);
                    if (absorbedZones.Contains(zIdxd)) continue;
                    var ed = EvaluateCorner(run, nextRun, evd, zIdxd, points, chain, zoneOf, isOutlier, opt, spacing);
                    if (Math.Min(ed.SharpDev, ed.FilletDev) <= tol) continue;

                    // neither line corner fits the points: remove it and refit the two runs as one
                    var merge = new RunInfo { Closed = nextRun == run, CornerAfter = nextRun == run ? null : nextRun.CornerAfter };
                    var localSet = new HashSet<int>(run.Local);
                    foreach (int li2 in nextRun.Local) localSet.Add(li2);
                    merge.Local.AddRange(run.Local);
                    // The zone's non-outlier points that are not already in either run go between
                    // the two runs, keeping the order run, zone, next run.
                    foreach (int li2 in ZoneMembers(chain, zoneOf, zIdxd))
                        if (!isOutlier[li2] && !localSet.Contains(li2)) merge.Local.Add(li2);
                    if (nextRun != run) merge.Local.AddRange(nextRun.Local);
                    var mPts = new List<Vec2>(merge.Local.Count);
                    foreach (int li2 in merge.Local) mPts.Add(points[chain.RawIndices[li2]]);
                    // Merges of fewer than three points are not tried, and the corner stays.
                    if (mPts.Count < 3) continue;
                    var mFit = RunFitter.Fit(mPts, merge.Closed, opt, spacing, noise, "run (merged at corner)");
                    if (Diagnostics.Enabled)
                        Diagnostics.Write(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "    corner at {0}: still neither sharp ({1:F3}) nor fillet ({2:F3}); merged run max {3:F3} K={4} unresolved {5} -> {6}",
                            evd.ApproxVertex, ed.SharpDev, ed.FilletDev, mFit.MaxDistance, mFit.Segments.Length, mFit.UnresolvedTurns.Count,
                            mFit.WithinTolerance ? "corner dropped" : "corner kept"));
                    // The corner is dropped only when the merged fit has segments and meets the
                    // tolerance; otherwise both runs and the corner stay as they were.
                    if (!mFit.WithinTolerance || mFit.Segments.Length == 0) continue;
                    mFit = RunFitter.TryFewerSegments(mFit, mPts, merge.Closed, opt, spacing, noise, "run (merged at corner)");
                    merge.Fit = mFit;
                    merge.Segs = (ChainSegment[])mFit.Segments.Clone();
                    curve.Messages.Add(new FitMessage(MessageSeverity.Info, "I_CORNER_DROPPED",
                        "Corner at " + evd.ApproxVertex + ": the points fit a tangent-continuous curve without a corner; no corner was made."));
                    runs[ri] = merge;
                    // When the next run had wrapped to index 0, removing it shifts the merged run
                    // down by one. The restart from the first run makes that shift harmless.
                    if (nextRun != run) runs.RemoveAt(nextIdx);
                    replanned = true;
                    ri = -1;
                }
            }

            if (replanned)
            {
                // Merges and given-back points can produce new small arcs, so they are checked
                // again. Any run this pass empties is marked unfitted and then dropped.
                SharpenAll();
                // runs this pass left without segments: their points stay unfitted too
                foreach (var run in runs)
                    if (run.Segs == null || run.Segs.Length == 0)
                        foreach (int li2 in run.Local) { excluded[li2] = true; unfitted[li2] = true; }
                runs.RemoveAll(rr => rr.Segs == null || rr.Segs.Length == 0);
            }

            if (sharpenedTotal > 0)
                curve.Messages.Add(new FitMessage(MessageSeverity.Info, "I_MIN_RADIUS",
                    sharpenedTotal + " fitted arc(s) below the minimum radius replaced by a sharp corner or an arc of the minimum radius."));
            if (smallRep.Circles.Count > 0)
                curve.Messages.Add(new FitMessage(MessageSeverity.Warning, "W_MIN_RADIUS_CIRCLE",
                    smallRep.Circles.Count + " full circle(s) of radius "
                    + string.Join(", ", smallRep.Circles.ConvertAll(x => x.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)))
                    + " enlarged to the minimum radius " + opt.MinRadius.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)
                    + "; their points are off by the difference."));
            if (smallRep.FreeEndArcs > 0)
                curve.Messages.Add(new FitMessage(MessageSeverity.Warning, "W_MIN_RADIUS_END",
                    smallRep.FreeEndArcs + " arc(s) below the minimum radius removed at the free end of the contour; the neighbouring segment was extended over them and the end points are reported."));
            if (smallRep.DroppedRuns > 0)
                curve.Messages.Add(new FitMessage(MessageSeverity.Warning, "W_MIN_RADIUS_UNFITTED",
                    smallRep.DroppedPoints + " point(s) in " + smallRep.DroppedRuns + " part(s) made only of arcs below the minimum radius: nothing admissible fits them, they are left unfitted."));
            // Each run's own fit messages follow the chain-level messages in run order.
            foreach (var run in runs) if (run.Fit != null) curve.Messages.AddRange(run.Fit.Messages);

            // For each corner between two runs that both have segments, choose a sharp vertex, a
            // fillet or a straight connector, then replace the run's last segment and the next
            // run's first segment with the trimmed or joined versions.
            for (int ri = 0; ri < runs.Count; ri++)
            {
                var run = runs[ri];
                if (run.CornerAfter == null) continue;
                int nextIdx = ri + 1 < runs.Count ? ri + 1 : (chain.Closed ? 0 : -1);
                if (nextIdx < 0) continue;
                var nextRun = runs[nextIdx];
                if (run.Segs.Length == 0 || nextRun.Segs.Length == 0) continue;

                var ev = run.CornerAfter;
                var lastSeg = run.Segs[run.Segs.Length - 1];
                var firstSeg = nextRun.Segs[0];

                int zIdx = sharp.IndexOf(ev);
                var cornerEval = EvaluateCorner(run, nextRun, ev, zIdx, points, chain, zoneOf, isOutlier, opt, spacing);
                double sharpDev = cornerEval.SharpDev;
                // sharpMax is the largest fillet that stays within one tolerance of a vertex of
                // this turn. A fitted fillet larger than that cannot be replaced by a sharp corner
                // within tolerance.
                double sharpMax = SharpRadius(opt, Math.Abs(ev.Turn));

                bool sharpOk = cornerEval.SharpOk && sharpDev <= tol;
                bool filletOk = cornerEval.FilletOk && cornerEval.FilletDev <= tol;
                string decision;
                bool forced = false;      // sharp corner forced by the minimum radius
                bool made = false;        // minimum-radius fillet fitted here
                // filletGood needs a fitted fillet whose radius is at least the minimum radius,
                // with a relative slack of 1e-9 against rounding.
                bool filletGood = cornerEval.FilletOk && cornerEval.Fillet.Radius >= opt.MinRadius * (1.0 - 1e-9);
                // CornerAngleDeg is converted to radians; 30 degrees gives about 0.5236.
                bool turnBigEnough = Math.Abs(ev.Turn) >= opt.CornerAngleDeg * Math.PI / 180.0;
                // Order of preference: a fillet that fits and is too large to be a vertex; a sharp
                // vertex on a big enough turn that fits; any admissible fillet that fits. Failing
                // those, on a big turn, the sharp vertex when it deviates no more than the fillet.
                // Then any admissible fillet even off tolerance, then a sharp vertex on a big turn
                // even off tolerance (forced). Last, the fallback block below.
                if (filletGood && filletOk && cornerEval.Fillet.Radius > sharpMax) decision = "fillet";      // needs no corner at all
                else if (turnBigEnough && sharpOk) decision = "sharp";
                else if (filletGood && filletOk) decision = "fillet";
                else if (turnBigEnough && filletGood && cornerEval.SharpOk && cornerEval.SharpDev <= cornerEval.FilletDev) decision = "sharp";
                else if (filletGood) decision = "fillet";
                else if (turnBigEnough && cornerEval.SharpOk)
                { decision = "sharp"; forced = !sharpOk; }
                else
                {
                    // Fallback: build a fillet of exactly the minimum radius, and accept it only
                    // if the trims stay local. Otherwise use a sharp vertex if one could be
                    // joined, and a connector if nothing else works.
                    ChainSegment filletTrim, fillet, filletTrimNext;
                    double filletDevS;
                    // TryBuild fixes the radius at MinRadius. FilletIsLocal then rejects the
                    // result if trimming either neighbour changes its length by more than its
                    // limit.
                    if (opt.MinRadius > 0 && CornerFillet.TryBuild(lastSeg, firstSeg, cornerEval.Pts, ev.ApproxVertex, opt.MinRadius, out filletTrim, out fillet, out filletTrimNext, out filletDevS)
                        && FilletIsLocal(lastSeg, firstSeg, filletTrim, filletTrimNext, ev, opt, spacing))
                    {
                        decision = "fillet";
                        made = true;
                        cornerEval.LF = filletTrim; cornerEval.Fillet = fillet; cornerEval.FF = filletTrimNext;
                        cornerEval.FilletDev = filletDevS; cornerEval.FilletOk = true;
                    }
                    else if (cornerEval.SharpOk) { decision = "sharp"; forced = !sharpOk; }
                    else decision = "connector";
                }
                // The decision is logged only when diagnostics are on; the chosen geometry is the
                // same either way.
                if (Diagnostics.Enabled)
                    Diagnostics.Write(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "    corner at {0} turn {1:F1} rEst {2:F1}: {3} pts, sharp {4} dev {5:F3}, fillet {6} R {7:F2} dev {8:F3} -> {9}",
                        ev.ApproxVertex, ev.TurnDeg, ev.EstimatedRadius, cornerEval.Pts.Count, cornerEval.SharpOk, cornerEval.SharpDev, cornerEval.FilletOk,
                        cornerEval.FilletOk ? cornerEval.Fillet.Radius : 0, cornerEval.FilletDev, decision));
                if (Diagnostics.Verbose)
                {
                    Diagnostics.Write("      last  " + lastSeg + " -> " + (decision == "sharp" ? cornerEval.LS : cornerEval.LF));
                    Diagnostics.Write("      first " + firstSeg + " -> " + (decision == "sharp" ? cornerEval.FS : cornerEval.FF));
                }

                if (decision == "sharp")
                {
                    // LS and FS are the neighbours extended or trimmed to meet at
                    // cornerEval.Vertex. They replace the run's last segment and the next run's
                    // first segment in place.
                    run.Segs[run.Segs.Length - 1] = cornerEval.LS;
                    nextRun.Segs[0] = cornerEval.FS;
                    run.Corner = new CornerInfo
                    {
                        AngleDeg = ev.TurnDeg,
                        EstimatedRadius = ev.EstimatedRadius,
                        Vertex = cornerEval.Vertex,
                        Intersected = true,
                        SegmentBefore = -1   // set when the cumulative segment list is built
                    };
                    // forced is set only on paths where the vertex was chosen although its
                    // deviation exceeds the tolerance.
                    if (forced)
                    {
                        int outside = 0;
                        // A corner point counts as outside when it is farther than the tolerance
                        // from both joined segments.
                        foreach (var p in cornerEval.Pts) if (Math.Min(cornerEval.LS.Distance(p), cornerEval.FS.Distance(p)) > tol) outside++;
                        curve.Messages.Add(new FitMessage(MessageSeverity.Warning, "W_SHARP_FORCED",
                            "Corner at " + ev.ApproxVertex + ": sharp corner forced by the minimum radius" +
                            (cornerEval.FilletOk ? " (a fillet of radius " + cornerEval.Fillet.Radius.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " would fit the points)" : "")
                            + "; " + outside + " point(s) up to " + sharpDev.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + " off."));
                    }
                }
                else if (decision == "fillet")
                {
                    run.Segs[run.Segs.Length - 1] = cornerEval.LF;
                    nextRun.Segs[0] = cornerEval.FF;
                    run.Fillet = cornerEval.Fillet;
                    // made is true only on the minimum-radius fallback. The message is a Warning
                    // when that fillet misses the tolerance and Info otherwise.
                    if (made)
                    {
                        // an arc below the minimum radius, at a free end or across a vertex with
                        // a tangent jump, was made into an arc of the minimum radius
                        int outside = 0;
                        foreach (var p in cornerEval.Pts) if (Math.Min(Math.Min(cornerEval.LF.Distance(p), cornerEval.FF.Distance(p)), cornerEval.Fillet.Distance(p)) > tol) outside++;
                        curve.Messages.Add(new FitMessage(cornerEval.FilletDev > tol ? MessageSeverity.Warning : MessageSeverity.Info,
                            cornerEval.FilletDev > tol ? "W_MIN_RADIUS_ARC" : "I_MIN_RADIUS_ARC",
                            "Turn at " + ev.ApproxVertex + " (" + ev.TurnDeg.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)
                            + " deg): an arc of the minimum radius " + cornerEval.Fillet.Radius.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)
                            + " replaces a smaller one" + (cornerEval.FilletDev > tol ? "; " + outside + " point(s) up to " + cornerEval.FilletDev.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + " off" : "") + "."));
                    }
                    else if (cornerEval.SharpOk && !sharpOk && cornerEval.Fillet.Radius <= sharpMax)
                    {
                        // a sharp vertex would not have fitted the points: say so
                        int outside = 0;
                        // This message is given only when a vertex could be joined but missed the
                        // tolerance, and the fillet is small enough that a vertex would otherwise
                        // have been an option.
                        foreach (var p in cornerEval.Pts) if (Math.Min(cornerEval.LS.Distance(p), cornerEval.FS.Distance(p)) > tol) outside++;
                        curve.Messages.Add(new FitMessage(MessageSeverity.Info, "I_FILLET",
                            "Corner at " + ev.ApproxVertex + ": a sharp vertex would leave " + outside + " point(s) up to " + sharpDev.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)
                            + " off; a tangent fillet of radius " + cornerEval.Fillet.Radius.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " was fitted instead."));
                    }
                }
                else
                {
                    // rare: neither a corner nor a fillet fits
                    run.Connector = new ChainSegment(lastSeg.End, (firstSeg.P - lastSeg.End).Normalized(), 0.0,
                        Vec2.Distance(lastSeg.End, firstSeg.P));
                    // The connector stored above is a straight segment (curvature 0) from the end
                    // of the run's last segment to the start of the next run's first. Both
                    // neighbours keep their unjoined geometry.
                    curve.Messages.Add(new FitMessage(MessageSeverity.Warning, "W_CORNER_JOIN",
                        "Corner at " + ev.ApproxVertex + " could not be intersected; a connecting line was inserted."));
                }
            }

            // cumulative segment list and corner indices
            int segCount = 0;
            // cornerJoints holds the indices j whose joint to segment j+1 is a deliberate break in
            // tangent. JointDefects skips them.
            var cornerJoints = new HashSet<int>();
            var segList = new List<ChainSegment>();
            // Segments are listed run by run: the run's segments, then its fillet, then its
            // connector. The same order goes into curve.Segments and segList, so a nearest-segment
            // index from segList also indexes curve.Segments.
            for (int ri = 0; ri < runs.Count; ri++)
            {
                var run = runs[ri];
                for (int k = 0; k < run.Segs.Length; k++)
                {
                    var fs = ToFitted(run.Segs[k], ri);
                    // The bounds checks cover fits whose flag arrays are shorter than the segment
                    // list. Missing entries default to false and NaN.
                    fs.ArcAboveLineRadius = run.Fit != null && k < run.Fit.AboveLineRadius.Length && run.Fit.AboveLineRadius[k];
                    fs.LineDeviation = run.Fit != null && k < run.Fit.LineDeviation.Length ? run.Fit.LineDeviation[k] : double.NaN;
                    curve.Segments.Add(fs);
                    segList.Add(run.Segs[k]);
                    segCount++;
                }
                if (run.Fillet.HasValue)
                {
                    var fs = ToFitted(run.Fillet.Value, ri);
                    fs.IsFillet = true;
                    curve.Segments.Add(fs);
                    segList.Add(run.Fillet.Value);
                    segCount++;
                }
                if (run.Corner != null && run.Segs.Length > 0)
                {
                    // For a sharp corner, the joint after the run's last segment is the vertex.
                    // Its index is the count so far minus one.
                    run.Corner.SegmentBefore = segCount - 1;
                    cornerJoints.Add(segCount - 1);
                    curve.Corners.Add(run.Corner);
                }
                if (run.Connector.HasValue)
                {
                    var fs = ToFitted(run.Connector.Value, ri);
                    fs.IsConnector = true;
                    curve.Segments.Add(fs);
                    segList.Add(run.Connector.Value);
                    // The joints on both sides of a connector are excluded from the joint-defect
                    // check: the index before it is the run's last segment, and this one is the
                    // connector itself.
                    cornerJoints.Add(segCount - 1);
                    cornerJoints.Add(segCount);
                    segCount++;
                }
            }

            // export the fitted geometry and the deviation
            var foot = new Vec2[m];
            var nearestSeg = new int[m];
            var stArr = new PointStatus[m];
            // Every chain point is measured, outliers and unfitted points included, so their
            // Deviation and Foot hold real distances even though they are excluded from the
            // statistics below.
            ClosestPoints(points, chain.RawIndices, segList, fitDev, foot, nearestSeg);

            double maxDev = 0, ssq = 0;
            int fitted = 0, overTol = 0;
            // Status order: outlier first, then unfitted, then NaN (no segments at all), then over
            // tolerance or fitted. Only the last two feed the maximum, the RMS and the counts.
            for (int li = 0; li < m; li++)
            {
                excluded[li] = isOutlier[li] || unfitted[li];
                if (isOutlier[li])
                {
                    stArr[li] = PointStatus.Outlier;
                    continue;
                }
                if (unfitted[li])
                {
                    stArr[li] = PointStatus.Unfitted;
                    continue;
                }
                double d = fitDev[li];
                // Deviation is NaN only when the chain ended with no segments.
                if (double.IsNaN(d))
                {
                    stArr[li] = PointStatus.Unfitted;
                    excluded[li] = true;
                    continue;
                }
                bool over = d > tol;
                stArr[li] = over ? PointStatus.OverTolerance : PointStatus.Fitted;
                if (d > maxDev) maxDev = d;
                ssq += d * d;
                fitted++;
                if (over) overTol++;
            }

            // per-segment deviation
            var segSum = new double[curve.Segments.Count];
            // Per-segment counts, maximum and RMS use only the fitted and over-tolerance points,
            // credited to the segment each is nearest to.
            for (int li = 0; li < m; li++)
            {
                if (stArr[li] != PointStatus.Fitted && stArr[li] != PointStatus.OverTolerance) continue;
                int s = nearestSeg[li];
                if (s < 0) continue;
                var fs = curve.Segments[s];
                double d = fitDev[li];
                fs.PointCount++;
                segSum[s] += d * d;
                if (d > fs.MaxDeviation) fs.MaxDeviation = d;
            }
            for (int s = 0; s < curve.Segments.Count; s++)
                curve.Segments[s].RmsDeviation = curve.Segments[s].PointCount > 0
                    ? Math.Sqrt(segSum[s] / curve.Segments[s].PointCount) : 0.0;

            curve.Deviation = fitDev;
            curve.Foot = foot;
            curve.NearestSegment = nearestSeg;
            curve.Status = stArr;
            curve.MaxDeviation = maxDev;
            // The RMS is taken over fitted points including those over tolerance. It is 0 when
            // nothing was fitted.
            curve.RmsDeviation = fitted > 0 ? Math.Sqrt(ssq / fitted) : 0.0;
            curve.PointsOverTolerance = overTol;
            curve.FittedPointCount = fitted;
            // Outliers and unfitted points do not affect WithinTolerance; only measured points
            // over the tolerance do.
            curve.WithinTolerance = overTol == 0;
            var excl = new List<int>();
            for (int li = 0; li < m; li++) if (excluded[li]) excl.Add(chain.RawIndices[li]);
            curve.ExcludedPoints = excl.ToArray();

            // ---- line-flatness rule: no inflection when the data allow it; arcs that are
            // too flat to be straightened stay as arcs (reported) instead of being forced ----
            bool noInflection = true;
            int arcsKept = 0;
            double seamDeg = 0.0;
            // NoInflection stays true only if no run's fit allowed an inflection. The seam defect
            // is taken from a closed run, the last one seen if there were several.
            foreach (var run in runs)
            {
                if (run.Fit == null) continue;
                if (run.Fit.InflectionAllowed) noInflection = false;
                arcsKept += run.Fit.ArcsAboveLineRadius;
                if (run.Closed) seamDeg = run.Fit.SeamDefectRad * 180.0 / Math.PI;
            }
            curve.NoInflection = noInflection;
            curve.ArcsAboveLineRadius = arcsKept;
            curve.SeamTangentDefectDeg = seamDeg;

            // worst tangent jump at the free joints (corners aside)
            curve.MaxJointDefectDeg = JointDefects(curve, cornerJoints);

            // The message lists each kept arc's deviation from a free line where the fit recorded
            // one. It says "too far" when none was recorded.
            if (arcsKept > 0)
            {
                var over = new List<string>();
                foreach (var seg in curve.Segments)
                    if (seg.ArcAboveLineRadius && !double.IsNaN(seg.LineDeviation))
                        over.Add(seg.LineDeviation.ToString("F1", System.Globalization.CultureInfo.InvariantCulture));
                curve.Messages.Add(new FitMessage(MessageSeverity.Info, "I_LINE_RULE",
                    arcsKept + " arc(s) flatter than the line radius kept as arcs: no straight line meets the tolerance there while staying"
                    + " tangent to its neighbours (a free line through their points alone would be " + (over.Count > 0 ? string.Join(", ", over) : "too far") + " off; tolerance "
                    + tol.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + ")."));
            }

        }

        // ---------------------------------------------------------------
        //  corner zones and run splitting
        // ---------------------------------------------------------------

        /// <summary>
        /// One zone per corner: the points inside its arc-length range are tied to the corner.
        /// Returns the zone of each point (-1 for a run point) and, per corner, the index of the
        /// point closest to the vertex (the one shared by the two runs on either side).
        /// </summary>
        private static int[] BuildZones(IReadOnlyList<Vec2> points, OrderedChain chain, List<TurnEvent> sharp,
                                        bool[] excluded, out List<int> splitAt)
        {
            // A point inside several corner ranges ends in the zone of the later corner, because
            // each pass overwrites zoneOf. splitAt is still chosen among all points inside the
            // range, and is -1 when none lie inside.
            int m = chain.RawIndices.Length;
            var zoneOf = new int[m];
            for (int i = 0; i < m; i++) zoneOf[i] = -1;
            splitAt = new List<int>();
            for (int zi = 0; zi < sharp.Count; zi++)
            {
                var ev = sharp[zi];
                int best = -1;
                double bestDist = double.MaxValue;
                for (int li = 0; li < m; li++)
                {
                    double s = chain.S[li];
                    bool inside = s >= ev.SStart && s <= ev.SEnd;
                    if (chain.Closed)
                    {
                        // On a closed chain of length 100, a range from -3 to 4 also takes points
                        // with s of 97 or more; a range from 96 to 103 also takes points with s up
                        // to 3.
                        if (ev.SStart < 0 && s >= ev.SStart + chain.Length) inside = true;
                        if (ev.SEnd > chain.Length && s <= ev.SEnd - chain.Length) inside = true;
                    }
                    if (!inside) continue;
                    zoneOf[li] = zi;
                    excluded[li] = true;
                    double d = Vec2.DistanceSquared(points[chain.RawIndices[li]], ev.ApproxVertex);
                    if (d < bestDist) { bestDist = d; best = li; }
                }
                splitAt.Add(best);
            }
            return zoneOf;
        }

        /// <summary>
        /// Returns the positions of zone z as one contiguous block in chain order, starting where
        /// the zone begins; on a closed chain the block may cross the seam. Example: on a closed
        /// chain of 10 points with the zone at 8, 9, 0 and 1, position 8 is the first whose
        /// predecessor is outside, so the result is 8, 9, 0, 1. When no position starts the zone,
        /// every member is listed in index order.
        /// </summary>
        private static List<int> ZoneMembers(OrderedChain chain, int[] zoneOf, int z)
        {
            int m = zoneOf.Length;
            var list = new List<int>();
            if (z < 0) return list;
            int first = -1;
            for (int li = 0; li < m; li++)
                if (zoneOf[li] == z && zoneOf[(li - 1 + m) % m] != z) { first = li; break; }
            if (first < 0)
            {
                for (int li = 0; li < m; li++) if (zoneOf[li] == z) list.Add(li);
                return list;
            }
            for (int k = 0; k < m; k++)
            {
                int li = (first + k) % m;
                // On an open chain the walk stops at the end rather than wrapping. When a zone is
                // split into several blocks, only the first block is returned.
                if (zoneOf[li] != z || (!chain.Closed && li < first)) break;
                list.Add(li);
            }
            return list;
        }

        /// <summary>
        /// Result of one corner evaluation. LS and FS are the two neighbours joined at a sharp
        /// Vertex; LF, Fillet and FF are the trimmed neighbours and the fillet arc. Deviations
        /// start at MaxValue, so an attempt that fails never looks within tolerance.
        /// </summary>
        private sealed class CornerEval
        {
            public List<Vec2> Pts = new List<Vec2>();
            public ChainSegment LS, FS, LF, Fillet, FF;
            public Vec2 Vertex;
            public double SharpDev = double.MaxValue, FilletDev = double.MaxValue;
            public bool SharpOk, FilletOk;
        }

        /// <summary>
        /// Deviation of the two fits at one corner: the points of the two runs and of the zone,
        /// limited to the neighbouring points belonging to a run, intersected and filleted.
        /// </summary>
        private static CornerEval EvaluateCorner(RunInfo run, RunInfo next, TurnEvent ev, int zoneIdx,
                                                 IReadOnlyList<Vec2> points, OrderedChain chain,
                                                 int[] zoneOf, bool[] isOutlier, FitOptions opt, double spacing)
        {
            var r = new CornerEval();
            int mm = chain.RawIndices.Length;
            double tol = opt.Tolerance;
            var lastSeg = run.Segs[run.Segs.Length - 1];
            var firstSeg = next.Segs[0];
            // The points checked are the zone's non-outliers, plus the points the run assigned to
            // its last segment and those the next run assigned to its first. The Assign arrays are
            // used only when their length matches the run's points.
            for (int li2 = 0; li2 < mm; li2++)
                if (zoneOf[li2] == zoneIdx && !isOutlier[li2])
                    r.Pts.Add(points[chain.RawIndices[li2]]);
            // only the neighbouring points that belong to the two segments at the corner
            if (run.Fit != null && run.Fit.Assign.Length == run.Local.Count)
                for (int q = 0; q < run.Local.Count; q++)
                    if (run.Fit.Assign[q] == run.Segs.Length - 1)
                        r.Pts.Add(points[chain.RawIndices[run.Local[q]]]);
            // When next is the run itself (one closed run), its points were already added above
            // and are not added twice.
            if (next != run && next.Fit != null && next.Fit.Assign.Length == next.Local.Count)
                for (int q = 0; q < next.Local.Count; q++)
                    if (next.Fit.Assign[q] == 0)
                        r.Pts.Add(points[chain.RawIndices[next.Local[q]]]);
            // How far a neighbour may be extended to reach the vertex. It is the largest of five
            // tolerances, four estimated radii plus five spacings, and the zone width. With tol
            // 0.1, radius 2 and spacing 0.5 that is at least 10.5.
            double maxLext = Math.Max(Math.Max(5.0 * tol, 4.0 * ev.EstimatedRadius + 5.0 * spacing), ev.SEnd - ev.SStart);
            // ChainSegment is a value type (it is used as a nullable), so these are copies.
            // TryJoin changes only the copies, and the fillet fit below still starts from the
            // unjoined segments.
            r.LS = lastSeg; r.FS = firstSeg;
            r.SharpOk = CornerJoiner.TryJoin(ref r.LS, ref r.FS, ev.ApproxVertex, maxLext, out r.Vertex);
            if (r.SharpOk) r.SharpDev = CornerFillet.MaxDeviation(r.Pts, new[] { r.LS, r.FS });
            r.FilletOk = CornerFillet.TryFit(lastSeg, firstSeg, r.Pts, ev.ApproxVertex, spacing, Math.Max(ev.EstimatedRadius, tol),
                                             out r.LF, out r.Fillet, out r.FF, out r.FilletDev);
            // FilletDev is reset so that a failed fillet fit never reports a usable deviation.
            if (!r.FilletOk) r.FilletDev = double.MaxValue;
            return r;
        }

        // ---------------------------------------------------------------
        //  runs: chain split at the corner zones
        // ---------------------------------------------------------------

        private sealed class RunInfo
        {
            /// <summary>
            /// Positions in chain order (indices into chain.RawIndices), not raw input indices.
            /// </summary>
            public List<int> Local = new List<int>();
            public bool Closed;
            /// <summary>
            /// Fit keeps the fitter's own result; Segs is a separate copy that the corner steps
            /// edit in place.
            /// </summary>
            public RunFitResult Fit;
            public ChainSegment[] Segs;
            /// <summary>
            /// The corner that ends this run. It is null on the last run of an open chain, and on a
            /// closed run that has no corners.
            /// </summary>
            public TurnEvent CornerAfter;
            /// <summary>
            /// At most one of Corner, Fillet and Connector is set, by the corner decision loop in
            /// FitChain.
            /// </summary>
            public CornerInfo Corner;
            public ChainSegment? Fillet;
            public ChainSegment? Connector;
        }

        /// <summary>
        /// Refit every run of at least two segments with fewer segments where the points allow it.
        /// </summary>
        private static void FewerSegments(IReadOnlyList<Vec2> points, OrderedChain chain,
                                          List<RunInfo> runs, FitOptions opt, double spacing, double noise)
        {
            int runIdx = 0;
            foreach (var run in runs)
            {
                FitContext.ThrowIfCancelled();
                // Only runs with a fit and at least two segments are tried.
                if (run.Fit != null && run.Segs != null && run.Segs.Length >= 2)
                {
                    var pts2 = new List<Vec2>(run.Local.Count);
                    foreach (int li2 in run.Local) pts2.Add(points[chain.RawIndices[li2]]);
                    var better = RunFitter.TryFewerSegments(run.Fit, pts2, run.Closed, opt, spacing, noise, "run " + runIdx);
                    // A run is replaced only when TryFewerSegments returns a different result
                    // object. Segs is cloned, so later in-place edits at corners do not change the
                    // fit's own array.
                    if (!ReferenceEquals(better, run.Fit))
                    {
                        run.Fit = better;
                        run.Segs = (ChainSegment[])better.Segments.Clone();
                    }
                }
                runIdx++;
            }
        }

        /// <summary>
        /// Cut the fitted chain at the corner zones. Returns the parts between the zones, in
        /// order, each with the corner that ends it (the last one closes a closed chain).
        /// </summary>
        private static List<RunInfo> BuildRuns(OrderedChain chain, List<TurnEvent> sharp, int[] zoneOf,
                                               List<int> splitAt, bool[] excluded, bool[] isOutlier)
        {
            int m = chain.RawIndices.Length;
            var runs = new List<RunInfo>();

            // If a run between two different corners has fewer than three points, it is rebuilt
            // from the first corner's split point up to, but not including, the second's. It then
            // takes in zone points too, outliers aside. Example: on a closed chain of 100
            // positions, split points 95 and 3 give positions 95–99 and 0–2.
            void Close(RunInfo run, int fromZone, int toZone)
            {
                // two corners in a row (or the corner at the very end): share the points between them
                if (run.Local.Count < 3 && fromZone >= 0 && toZone >= 0 && fromZone != toZone
                    && splitAt[fromZone] >= 0 && splitAt[toZone] >= 0)
                {
                    run.Local.Clear();
                    int from = splitAt[fromZone];
                    int to = splitAt[toZone];
                    for (int li = from, guard = 0; li != to && guard < m; li = (li + 1) % m, guard++)
                        if (!isOutlier[li]) run.Local.Add(li);
                }
                run.CornerAfter = sharp[toZone];
                runs.Add(run);
            }

            // With no corners the whole chain is one run, closed when the chain is, made of the
            // points not already excluded.
            if (sharp.Count == 0)
            {
                var single = new RunInfo { Closed = chain.Closed };
                for (int li = 0; li < m; li++) if (!excluded[li]) single.Local.Add(li);
                runs.Add(single);
            }
            else
            {
                // On a closed chain the walk starts just after the first block of zone 0. The
                // first run then begins right behind corner 0, and the walk ends back at that
                // corner.
                int start = 0;
                if (chain.Closed)
                {
                    while (start < m && zoneOf[start] != 0) start++;
                    while (start < m && zoneOf[start] == 0) start++;
                    if (start >= m) start = 0;
                }
                var cur = new RunInfo();
                // On an open chain the first run has no corner before it (-1).
                int curZone = chain.Closed ? 0 : -1;
                for (int k2 = 0; k2 < m; k2++)
                {
                    int li = (start + k2) % m;
                    // An open chain is walked once from position 0 without wrapping.
                    if (!chain.Closed && li < start) break;
                    if (zoneOf[li] >= 0)
                    {
                        if (zoneOf[li] != curZone)
                        {
                            // Entering a different zone ends the current run, with that zone's
                            // corner after it. Further points of the same zone are skipped.
                            Close(cur, curZone, zoneOf[li]);
                            cur = new RunInfo();
                            curZone = zoneOf[li];
                        }
                    }
                    else if (!excluded[li]) cur.Local.Add(li);
                }
                // A closed chain's last run ends at corner 0. An open chain's last run has no
                // corner after it.
                if (chain.Closed) Close(cur, curZone, 0);
                else runs.Add(cur);
            }

            // Runs with no points are removed, so later code can read Local[0].
            runs.RemoveAll(r => r.Local.Count == 0);
            return runs;
        }

        private static void FitRuns(IReadOnlyList<Vec2> points, OrderedChain chain, List<RunInfo> runs,
                                    FitOptions opt, double spacing, double noise,
                                    Dictionary<(int, int, int, bool), RunFitResult> cache)
        {
            // Progress inside the current band follows the fraction of run points already fitted.
            int idx = 0;
            long doneRunPoints = 0, totalRunPoints = 0;
            foreach (var run2 in runs) totalRunPoints += run2.Local.Count;
            foreach (var run in runs)
            {
                FitContext.ThrowIfCancelled();
                FitContext.Report(runs.Count > 1 ? "Fitting run " + (idx + 1) + "/" + runs.Count : "Fitting",
                    totalRunPoints > 0 ? (double)doneRunPoints / totalRunPoints : 0.0);
                // The cache key is the run's first and last chain position, its point count and
                // whether it is closed.
                var key = (run.Local[0], run.Local[run.Local.Count - 1], run.Local.Count, run.Closed);
                RunFitResult hit;
                if (cache.TryGetValue(key, out hit))
                {
                    // an unchanged part keeps its fit
                    run.Fit = hit;
                    // Cached and new fits are both cloned into Segs, so edits at corners never
                    // reach a cache entry.
                    run.Segs = (ChainSegment[])hit.Segments.Clone();
                }
                else
                {
                    var pts = new List<Vec2>(run.Local.Count);
                    foreach (int li2 in run.Local) pts.Add(points[chain.RawIndices[li2]]);
                    // A run of fewer than two points gets an empty result with no segments.
                    run.Fit = pts.Count < 2 ? new RunFitResult() : RunFitter.Fit(pts, run.Closed, opt, spacing, noise, "run " + idx);
                    run.Segs = (ChainSegment[])run.Fit.Segments.Clone();
                    cache[key] = run.Fit;
                }
                idx++;
                doneRunPoints += run.Local.Count;
            }
        }

        // ---------------------------------------------------------------
        //  sharp vs fillet decision for one corner
        // ---------------------------------------------------------------

        private static bool FilletIsLocal(ChainSegment last, ChainSegment first, ChainSegment trimLast, ChainSegment trimFirst,
                                          TurnEvent ev, FitOptions opt, double spacing)
        {
            // Limits how much trimming may change each neighbour's length: two minimum radii plus
            // the zone width plus five spacings. With MinRadius 1, zone width 3 and spacing 0.5,
            // the limit is 7.5.
            double maxLext = 2.0 * opt.MinRadius + Math.Max(0.0, ev.SEnd - ev.SStart) + 5.0 * spacing;
            return Math.Abs(last.L - trimLast.L) <= maxLext && Math.Abs(first.L - trimFirst.L) <= maxLext;
        }

        /// <summary>
        /// Radius of the fillet whose middle lies one tolerance inside the vertex of a corner
        /// of this turn, at least the minimum radius.
        /// </summary>
        private static double SharpRadius(FitOptions opt, double absTurn)
        {
            // For turn θ, a fillet of radius R lies R(1/cos(θ/2) − 1) inside the vertex; setting
            // that to the tolerance gives R. For a 90° turn, cos 45° ≈ 0.7071 and 1/c − 1 ≈
            // 0.4142, so a tolerance of 0.1 gives about 0.2414 before the minimum radius is
            // applied. The turn is capped just below π.
            double c = Math.Cos(Math.Min(absTurn, Math.PI - 1e-6) / 2);
            double rEx = c > 1e-9 ? opt.Tolerance / (1.0 / c - 1.0) : 0.0;
            return Math.Max(opt.MinRadius, rEx);
        }

        /// <summary>
        /// Circular arcs below the minimum radius. A group of such arcs inside a part becomes a
        /// new sharp corner and the part is cut there; a group at the end of a part next to a
        /// corner zone gives its points to that zone; a group at a free end of the contour is
        /// removed and the neighbouring segment is extended over it. A full circle that is too
        /// small is enlarged to the minimum radius. Returns the number of new corners.
        /// </summary>
        private static int SharpenSmallArcs(RunInfo run, int zoneBefore, IReadOnlyList<Vec2> points, OrderedChain chain,
                                            FitOptions opt, double spacing, List<TurnEvent> sharp, int[] zoneOf,
                                            List<RunInfo> output, HashSet<int> absorbed, SmallArcReport rep)
        {
            var segs = run.Segs;
            var fit = run.Fit;
            // Passes the run through unchanged when it has no segments or no fit, when Assign does
            // not match its points, or when no minimum radius is set.
            if (segs == null || fit == null || segs.Length == 0 || fit.Assign.Length != run.Local.Count || opt.MinRadius <= 0)
            { output.Add(run); return 0; }
            double rMin = opt.MinRadius;
            // An arc counts as small below the minimum radius, with a relative slack of 1e-9;
            // lines never count.
            bool Small(ChainSegment c) { return !c.IsLine && c.Radius < rMin * (1.0 - 1e-9); }

            if (fit.FullCircle)
            {
                // A full circle is never cut. It is enlarged only if it is a single small arc, and
                // it never counts as a new corner.
                if (segs.Length == 1 && Small(segs[0]))
                {
                    // a full circle smaller than the minimum radius: it is drawn with the
                    // minimum radius (same centre, same sweep); the points are off by the difference
                    var o = segs[0];
                    var c0 = o.Center;
                    // The start point is moved out along its radius so the centre stays fixed. The
                    // new curvature keeps the old sign and the length is one full turn at the
                    // minimum radius.
                    var p0 = c0 + (o.P - c0) * (rMin / o.Radius);
                    var circ = new ChainSegment(p0, o.T, Math.Sign(o.Kappa) / rMin, Tau * rMin);
                    rep.Circles.Add(o.Radius);
                    run.Segs = new[] { circ };
                    if (Diagnostics.Enabled)
                        Diagnostics.Write(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "    full circle R {0:F2} enlarged to the minimum radius {1:F2}", o.Radius, rMin));
                }
                output.Add(run);
                return 0;
            }

            int n = segs.Length;
            double tol = opt.Tolerance;
            // The index of the corner ending this run in sharp, or -1 if there is none.
            int zoneAfter = run.CornerAfter != null ? sharp.IndexOf(run.CornerAfter) : -1;

            var small = new bool[n];
            int smallCount = 0;
            for (int i = 0; i < n; i++)
            {
                if (Small(segs[i])) { small[i] = true; smallCount++; }
            }
            if (smallCount == 0) { output.Add(run); return 0; }

            // every segment is a small arc: there is nothing but small arcs here
            if (smallCount == n)
            {
                // An open run of only small arcs next to a corner is not added to output, so it
                // leaves runs and its points become zone points.
                int zone = zoneBefore >= 0 ? zoneBefore : zoneAfter;
                if (!run.Closed && zone >= 0)
                {
                    // give the points to the corner zone, where the corner-vs-fillet decision
                    // runs on all of them together
                    foreach (int li in run.Local) zoneOf[li] = zone;
                    absorbed.Add(zone);
                    if (Diagnostics.Enabled)
                        Diagnostics.Write("    run of " + n + " small arc(s) between corners dissolved into the corner zone");
                    return 0;
                }
                // Otherwise the run stays with no segments and is marked unfitted later in
                // FitChain.
                rep.DroppedRuns++;
                rep.DroppedPoints += run.Local.Count;
                run.Segs = new ChainSegment[0];
                output.Add(run);
                if (Diagnostics.Enabled)
                    Diagnostics.Write("    run of " + n + " small arc(s) (" + run.Local.Count + " pts) dropped: nothing admissible fits it");
                return 0;
            }

            // groups of consecutive small arcs (cyclically on a closed part)
            int start = 0;
            // On a closed part the scan starts at a segment that is not small. One exists because
            // not every segment is small, and starting there keeps a group that crosses the seam
            // in one piece.
            if (run.Closed) { while (small[start]) start++; }
            var groups = new List<int[]>();
            for (int k = 0; k < n;)
            {
                int idx = (start + k) % n;
                if (!small[idx]) { k++; continue; }
                var list = new List<int> { idx };
                int k2 = k + 1;
                for (; k2 < n; k2++)
                {
                    int idx2 = (start + k2) % n;
                    if (!small[idx2]) break;
                    list.Add(idx2);
                }
                groups.Add(list.ToArray());
                k = k2;
            }

            var changed = new List<int[]>();      // groups to remove
            var newCorners = new List<TurnEvent>();  // new corner of a group inside the part, null otherwise
            var zoneFor = new List<int>();        // corner zone for a terminal group, -1 = new corner, -2 = free end
            var extendedSeg = new List<int>();    // for a group at a free end: the extended segment, -1 = none
            // work holds the segments with any free-end extensions applied. Because each extension
            // reads work, a segment extended at both ends keeps both.
            var work = (ChainSegment[])segs.Clone();
            foreach (var gr in groups)
            {
                int g0 = gr[0];
                int g1 = gr[gr.Length - 1];
                // The end groups of an open part go to the adjacent corner zone if there is one;
                // otherwise the neighbouring segment is extended over them.
                if (!run.Closed && (g0 == 0 || g1 == n - 1))
                {
                    int zone = g0 == 0 ? zoneBefore : zoneAfter;
                    if (zone >= 0) { changed.Add(gr); newCorners.Add(null); zoneFor.Add(zone); extendedSeg.Add(-1); continue; }
                    // no corner zone: extend the neighbouring segment over the part that is cut off
                    double extra = 0.0;
                    foreach (int i in gr) extra += segs[i].L;
                    int neigh = g0 == 0 ? g1 + 1 : g0 - 1;          // the segment that gets extended
                    var sn = work[neigh];
                    // the end is pulled along the segment's own tangent: an arc may only be
                    // extended up to just below its full circle; a line has no such limit
                    if (!sn.IsLine) extra = Math.Min(extra, Math.Max(0.0, (Tau - 0.05) * sn.Radius - sn.L));
                    // At the start, the segment's start point moves back by extra along its own
                    // curve; at the end, only its length grows.
                    work[neigh] = g0 == 0
                        ? new ChainSegment(sn.PointAt(-extra), sn.TangentAt(-extra), sn.Kappa, sn.L + extra)
                        : new ChainSegment(sn.P, sn.T, sn.Kappa, sn.L + extra);
                    rep.FreeEndArcs += gr.Length;
                    // the points of the cut-off arcs go to the extended segment
                    changed.Add(gr); newCorners.Add(null); zoneFor.Add(-2); extendedSeg.Add(neigh);
                    continue;
                }
                // The total sweep becomes the turn of the new corner, the summed length its span,
                // and the largest radius its estimated radius.
                double sweep = 0, arcLen = 0, rbig = 0;
                foreach (int i in gr) { sweep += segs[i].Sweep; arcLen += segs[i].L; rbig = Math.Max(rbig, segs[i].Radius); }
                var first = segs[g0];
                var last = segs[g1];
                var endTangent = last.EndTangent;
                var atEnd = last.End;
                // the new corner: where the tangents at both ends of the group meet (the
                // midpoint when they are parallel or meet too far away)
                double det = first.T.Cross(endTangent);
                // Intersection of the tangent lines at the two ends of the group: first.P +
                // first.T * t, with t = (atEnd - first.P) x endTangent / (first.T x endTangent). When |det| <=
                // 1e-6 the tangents count as parallel and the midpoint of the group's chord stands
                // in for the vertex.
                Vec2 xc = Math.Abs(det) > 1e-6 ? first.P + first.T * ((atEnd - first.P).Cross(endTangent) / det) : (first.P + atEnd) * 0.5;
                // Example: first.P (0,0) with tangent (1,0), and the end (2,2) with tangent (0,1),
                // give det 1 and t 2, so xc is (2,0), √2 from the chord midpoint. A vertex farther
                // than four radii plus the arc length plus ten spacings from the midpoint falls
                // back to the midpoint.
                if (Vec2.Distance(xc, (first.P + atEnd) * 0.5) > 4.0 * rbig + arcLen + 10.0 * spacing)
                    xc = (first.P + atEnd) * 0.5;
                // The arc-length span is set to 0..arcLen. After this point only its width is
                // read, in EvaluateCorner and FilletIsLocal.
                var ev = new TurnEvent { K1 = -1, K2 = -1, Turn = sweep, EstimatedRadius = rbig, Sharp = true,
                                         ApproxVertex = xc, SStart = 0, SEnd = arcLen };
                changed.Add(gr); newCorners.Add(ev); zoneFor.Add(-1); extendedSeg.Add(-1);
            }
            if (changed.Count == 0) { output.Add(run); return 0; }

            // group index of every segment (-1 = kept) and the corner each group goes to
            var grpOfSeg = new int[n];
            for (int i = 0; i < n; i++) grpOfSeg[i] = -1;
            int added = 0;
            var sharpIdxOfChg = new int[changed.Count];
            for (int gIdx = 0; gIdx < changed.Count; gIdx++)
            {
                foreach (int i in changed[gIdx]) grpOfSeg[i] = gIdx;
                if (newCorners[gIdx] != null)
                {
                    // New corners are appended, so existing indices in sharp, zoneOf and absorbed
                    // keep their meaning. They go into absorbed, so the replanning steps leave
                    // them to the decision loop.
                    sharp.Add(newCorners[gIdx]);
                    sharpIdxOfChg[gIdx] = sharp.Count - 1;
                    added++;
                    absorbed.Add(sharpIdxOfChg[gIdx]);
                }
                else if (zoneFor[gIdx] >= 0)
                {
                    sharpIdxOfChg[gIdx] = zoneFor[gIdx];
                    absorbed.Add(zoneFor[gIdx]);
                }
                else sharpIdxOfChg[gIdx] = -1;
            }

            // segment order of the pieces: a closed part starts behind its first group
            var order = new int[n];
            // A closed part only has inner groups, each making a corner. Starting right after the
            // first group makes the last piece end at that group's corner. Example: with 6
            // segments and small arcs at 1 and 4, the order is 2, 3, 4, 5, 0, 1, so the pieces are
            // 2–3 ending at corner 4 and 5–0 ending at corner 1.
            int orderStart = run.Closed ? (changed[0][changed[0].Length - 1] + 1) % n : 0;
            for (int i = 0; i < n; i++) order[i] = (orderStart + i) % n;

            // points per kept segment; the points of a removed group go to the extended
            // neighbour or to their corner zone
            var bySeg = new List<int>[n];
            for (int i2 = 0; i2 < n; i2++) bySeg[i2] = new List<int>();
            // Points of kept segments stay with them, and points of a free-end group go to the
            // extended neighbour. Points of other groups are moved into that group's corner zone.
            // Points with an out-of-range assignment join no piece.
            for (int k = 0; k < run.Local.Count; k++)
            {
                int s = fit.Assign[k];
                if (s < 0 || s >= n) continue;
                int gIdx = grpOfSeg[s];
                if (gIdx < 0) bySeg[s].Add(k);
                else if (zoneFor[gIdx] == -2) bySeg[extendedSeg[gIdx]].Add(k);
                else zoneOf[run.Local[k]] = sharpIdxOfChg[gIdx];
            }
            var pieces = new List<RunInfo>();
            var pieceSegs = new List<int>();

            // Builds an open piece from the pending kept segments, ending at cornerAfter. Its fit
            // result is assembled from the original fit rather than from a new fit.
            void Flush(TurnEvent cornerAfter)
            {
                if (pieceSegs.Count == 0) return;
                int cnt = pieceSegs.Count;
                var piece = new RunInfo { Closed = false, CornerAfter = cornerAfter };
                var pf = new RunFitResult
                {
                    InflectionAllowed = fit.InflectionAllowed,
                    Segments = new ChainSegment[cnt],
                    AboveLineRadius = new bool[cnt],
                    LineDeviation = new double[cnt]
                };
                var assign = new List<int>();
                var dist = new List<double>();
                double maxD = 0.0;
                for (int pk = 0; pk < cnt; pk++)
                {
                    int si = pieceSegs[pk];
                    pf.Segments[pk] = work[si];
                    pf.AboveLineRadius[pk] = si < fit.AboveLineRadius.Length && fit.AboveLineRadius[si];
                    pf.LineDeviation[pk] = si < fit.LineDeviation.Length ? fit.LineDeviation[si] : double.NaN;
                    if (pf.AboveLineRadius[pk]) pf.ArcsAboveLineRadius++;
                    foreach (int q in bySeg[si])
                    {
                        piece.Local.Add(run.Local[q]);
                        assign.Add(pk);
                        // Distances are copied from the original fit, not measured against the new
                        // or extended segments. WithinTolerance below rests on those copied
                        // values.
                        double dq = q < fit.Distances.Length ? fit.Distances[q] : 0.0;
                        dist.Add(dq);
                        if (dq > maxD) maxD = dq;
                    }
                }
                pf.Assign = assign.ToArray();
                pf.Distances = dist.ToArray();
                pf.MaxDistance = maxD;
                pf.WithinTolerance = maxD <= tol;
                // Only the first piece carries the original fit's messages, so they are reported
                // once.
                if (pieces.Count == 0) pf.Messages.AddRange(fit.Messages);
                piece.Fit = pf;
                piece.Segs = (ChainSegment[])pf.Segments.Clone();
                pieces.Add(piece);
                pieceSegs.Clear();
            }

            foreach (int i in order)
            {
                int gIdx = grpOfSeg[i];
                if (gIdx >= 0)
                {
                    // A group making a new corner ends the current piece. Groups that go to a zone
                    // or a free end just leave a gap.
                    if (newCorners[gIdx] != null && pieceSegs.Count > 0) Flush(newCorners[gIdx]);
                    // removed groups are not pieces of their own
                    continue;
                }
                pieceSegs.Add(i);
            }
            // The rest ends at the part's own corner. On a closed part this call finds nothing
            // pending, because the first group was visited last.
            Flush(run.CornerAfter);
            output.AddRange(pieces);

            if (Diagnostics.Enabled)
            {
                foreach (var ev in newCorners)
                    if (ev != null) Diagnostics.Write(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "    post-fit corner at {0}: turn {1:F1} deg, fitted R {2:F2} < {3:F2}",
                        ev.ApproxVertex, ev.TurnDeg, ev.EstimatedRadius, rMin));
                int term = 0, extend = 0;
                for (int gIdx = 0; gIdx < changed.Count; gIdx++)
                    if (newCorners[gIdx] == null)
                    {
                        if (zoneFor[gIdx] >= 0) term++;
                        else if (zoneFor[gIdx] == -2) extend++;
                    }
                if (term > 0) Diagnostics.Write("    " + term + " terminal small arc group(s) joined the adjacent corner zone");
                if (extend > 0) Diagnostics.Write("    " + extend + " small arc group(s) removed at a free end; the neighbour was extended");
            }
            // Only new corners are counted; enlarged circles, dissolved runs and free-end removals
            // are reported through rep instead.
            return added;
        }

        /// <summary>
        /// Nearest point of the segment chain for every raw point (deviation, foot, segment).
        /// </summary>
        private static void ClosestPoints(IReadOnlyList<Vec2> points, int[] rawIndices, List<ChainSegment> segs,
                                          double[] deviation, Vec2[] foot, int[] nearest)
        {
            // With no segments, every point gets NaN deviation, segment -1 and itself as foot.
            int m = rawIndices.Length;
            int n = segs.Count;
            if (n == 0)
            {
                for (int i = 0; i < m; i++) { deviation[i] = double.NaN; nearest[i] = -1; foot[i] = points[rawIndices[i]]; }
                return;
            }
            var mid = new Vec2[n];
            var half = new double[n];
            for (int s = 0; s < n; s++)
            {
                mid[s] = segs[s].PointAt(segs[s].L * 0.5);
                half[s] = segs[s].L * 0.5;
            }
            for (int i = 0; i < m; i++)
            {
                var p = points[rawIndices[i]];
                double best = double.MaxValue;
                int bestSeg = -1;
                double bestS = 0;
                for (int s = 0; s < n; s++)
                {
                    // Each point of a segment lies within arc length L/2 of its midpoint, so the
                    // distance to the segment is at least |p − mid| − L/2. Segments whose bound
                    // already reaches the best distance are skipped without an exact test.
                    if (Vec2.Distance(p, mid[s]) - half[s] >= best) continue;
                    double s2, t2;
                    double d = segs[s].Distance(p, out s2, out t2);
                    if (d < best) { best = d; bestSeg = s; bestS = s2; }
                }
                deviation[i] = best;
                nearest[i] = bestSeg;
                foot[i] = segs[bestSeg].PointAt(bestS);
                // Cancellation is checked every 1024 points to keep the inner loop cheap.
                if ((i & 1023) == 0) FitContext.ThrowIfCancelled();
            }
        }

        /// <summary>
        /// Returns the largest tangent change, in degrees, across joints not listed in the set. An
        /// open curve has no joint from its last segment back to its first.
        /// </summary>
        private static double JointDefects(FittedCurve curve, HashSet<int> g0Joints)
        {
            double worst = 0;
            var segs = curve.Segments;
            int n = segs.Count;
            int lim = n - (curve.Closed ? 0 : 1);
            for (int j = 0; j < lim; j++)
            {
                int next = (j + 1) % n;
                if (g0Joints.Contains(j)) continue;
                double d = Math.Abs(SignedAngle(segs[j].EndTangent, segs[next].StartTangent)) * 180.0 / Math.PI;
                if (d > worst) worst = d;
            }
            return worst;
        }

        /// <summary>
        /// Centre, radius and sweep are filled in only for arcs; lines leave them at their
        /// defaults.
        /// </summary>
        private static FittedSegment ToFitted(ChainSegment s, int runIndex)
        {
            var f = new FittedSegment
            {
                Kind = s.IsLine ? SegmentKind.Line : SegmentKind.Arc,
                Start = s.P,
                End = s.End,
                StartTangent = s.T,
                EndTangent = s.EndTangent,
                Length = s.L,
                RunIndex = runIndex
            };
            if (!s.IsLine)
            {
                f.Center = s.Center;
                f.Radius = s.Radius;
                f.Sweep = s.Sweep;
            }
            return f;
        }

        private static double DistanceToSmooth(Vec2 p, double s, SmoothChain smooth)
        {
            int n = smooth.Count;
            // The sample cell is chosen from the point's arc length, and only the three sample
            // intervals around it are searched. With S[0] 0, Step 1 and s 10.3, the cell is 10 and
            // intervals 9–10, 10–11 and 11–12 are checked.
            int cell = (int)Math.Floor((s - smooth.S[0]) / smooth.Step);
            double best = double.MaxValue;
            for (int k = cell - 1; k <= cell + 1; k++)
            {
                int i, j;
                if (smooth.Closed)
                {
                    i = ((k % n) + n) % n;
                    j = (i + 1) % n;
                }
                else
                {
                    i = k; j = k + 1;
                    // On an open chain, intervals past either end are skipped instead of wrapping.
                    if (i < 0 || j >= n) continue;
                }
                var d = smooth.Samples[j] - smooth.Samples[i];
                double len2 = d.LengthSquared;
                // An interval shorter than 1e-9 is treated as its start sample.
                double u = len2 > 1e-18 ? Clamp((p - smooth.Samples[i]).Dot(d) / len2, 0.0, 1.0) : 0.0;
                double dist = Vec2.Distance(p, smooth.Samples[i] + d * u);
                if (dist < best) best = dist;
            }
            // If no interval was checked (an open chain with the cell far outside it), the nearest
            // sample is used instead.
            if (best == double.MaxValue)
                foreach (var q in smooth.Samples) { double dist = Vec2.Distance(p, q); if (dist < best) best = dist; }
            return best;
        }

        /// <summary>
        /// Collects the small-arc outcomes reported as chain messages: radii of the circles before
        /// enlargement, dropped parts and their points, and arcs removed at free ends.
        /// </summary>
        private sealed class SmallArcReport
        {
            public List<double> Circles = new List<double>();
            public int DroppedRuns;
            public int DroppedPoints;
            public int FreeEndArcs;
        }
    }
}
