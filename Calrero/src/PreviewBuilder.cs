using System.Collections.Generic;
using System.Globalization;
using Calrero.Core.Geometry;
using Calrero.Core.Pipeline;
using Rhino.Geometry;

namespace Calrero;

/// <summary>
/// Turns a fit state (<see cref="FitSession"/>) into the
/// display-only <see cref="PreviewData"/>: segment curves, point cloud + deviation colours, whiskers,
/// curvature combs, the smoothed chain, corners, and a legend. Nothing here is written to Rhino's document.
/// </summary>
public static class PreviewBuilder
{
    public static PreviewData Build(FitSession s)
    {
        var d = new PreviewData();
        var res = s.Result;
        if (res == null) return d;

        var opt = s.ResultOptions ?? s.Options;          // the options that built res, NOT the live UI values
        var disp = s.Display;
        var plane = s.ResultPlane;
        double inv = s.ToDoc;
        double elev = s.ResultElevation;
        Point3d toDoc(Vec2 p) => plane.PointAt(p.X * inv, p.Y * inv, elev);
        Vector3d toDocDir(Vec2 v) => plane.XAxis * v.X + plane.YAxis * v.Y;  // direction only

        double tol = opt.Tolerance;
        for (int c = 0; c < res.Curves.Count; c++)
        {
            var cv = res.Curves[c];
            var segs = new List<Curve>();
            for (int s2 = 0; s2 < cv.Segments.Count; s2++)
            {
                var seg = cv.Segments[s2];
                var crv = RhinoCurveBuilder.BuildSegment(seg, plane, inv, elev);
                // Segments that build to nothing, such as a line whose ends coincide, are dropped,
                // so SegmentIndex keeps the fitted position and the stored indices can skip
                // numbers.
                if (crv == null) continue;
                segs.Add(crv);
                d.Segments.Add(new PreviewSegment { CurveIndex = c, SegmentIndex = s2, Geometry = crv, Source = seg });
            }
            var contour = RhinoCurveBuilder.JoinContour(segs, cv, plane, inv, elev);
            // Curves and Closed are appended together so that their indices stay aligned.
            if (contour != null) { d.Curves.Add(contour); d.Closed.Add(cv.Closed); }
            foreach (var cr in cv.Corners) d.Corners.Add(toDoc(cr.Vertex));
            if (cv.OrderedChain.Length > 1)                                 // the smoothed chain, for the overlay
            {
                var pl = new Polyline();
                foreach (var p in cv.OrderedChain) pl.Add(toDoc(p));
                // Repeating the first vertex draws the closing edge of a closed chain.
                if (cv.Closed) pl.Add(pl[0]);
                d.Chains.Add(pl);
            }
        }

        var bb = new BoundingBox(s.Points);
        foreach (var crv in d.Curves) bb.Union(crv.GetBoundingBox(false));
        d.Bounds = bb;
        // An invalid or zero-size box, e.g. a single point with no curve, gives a diagonal of 1,
        // so sizes derived from it below are never zero.
        d.Diagonal = bb.IsValid ? bb.Diagonal.Length : 1;
        if (d.Diagonal <= 0) d.Diagonal = 1;

        for (int b = 0; b < Palette.BucketCount; b++) d.Whiskers[b] = new List<Line>();
        // Starting below zero lets a fitted point with zero deviation still become WorstPoint;
        // with no fitted point at all the reported worst deviation is 0.
        double worst = -1;
        // The loop stops at the shorter of the status array and the point list.
        for (int i = 0; i < res.InputStatus.Length && i < s.Points.Count; i++)
        {
            var st = res.InputStatus[i];
            var pt = s.Points[i];
            switch (st)
            {
                case PointStatus.Fitted:
                case PointStatus.OverTolerance:
                    double dev = res.InputDeviation[i];
                    // Deviation as a fraction of the tolerance, e.g. 0.05 against 0.1 gives 0.5;
                    // it picks both the point colour and the whisker bucket.
                    double norm = dev / tol;
                    d.Cloud.Add(pt, Palette.DeviationColor(norm));
                    if (st == PointStatus.OverTolerance) d.OverTolerance.Add(pt);
                    if (dev > worst) { worst = dev; d.WorstPoint = pt; }
                    if (disp.ShowWhiskers && dev > 0)
                    {
                        var foot = toDoc(res.InputFoot[i]);
                        var dir = pt - foot;
                        // The whisker runs from the foot on the curve toward the point, stretched
                        // by WhiskerScale so that small deviations become visible.
                        d.Whiskers[Palette.Bucket(norm)].Add(new Line(foot, foot + dir * disp.WhiskerScale));
                    }
                    break;
                case PointStatus.Unfitted:
                    d.Excluded.Add(pt); break;
                case PointStatus.Outlier:
                case PointStatus.Isolated:
                case PointStatus.Unassigned:
                    d.Outliers.Add(pt); break;
            }
        }
        d.WorstDeviationMm = System.Math.Max(0, worst);

        // Curvature combs: hair length ~ |curvature|, strongest arc scaled to the drawing
        double kmax = 0;
        // Only arc segments count, so a result made only of lines gets no comb and no radius
        // labels.
        foreach (var seg in d.Segments) if (seg.IsArc) kmax = System.Math.Max(kmax, System.Math.Abs(seg.Source.Curvature));
        d.MaxCurvature = kmax;
        if (kmax > 0)
        {
            // Height of the tallest hair, e.g. diagonal 200 and scale 1 give 12; the 0.01 floor
            // keeps it above zero.
            double H = 0.06 * d.Diagonal * System.Math.Max(0.01, disp.CombScale);
            d.CombHeight = H;
            int dens = System.Math.Max(1, System.Math.Min(10, disp.CombDensity));
            // Density 6 gives the base step; each unit above divides the step by √2,
            // e.g. density 10 gives a quarter of the base, density 1 about 5.7 times it.
            double step = System.Math.Max(res.EstimatedSpacing * inv, d.Diagonal * 1e-4) * System.Math.Pow(2, (6 - dens) / 2.0);
            double arcLen = 0;
            foreach (var seg in d.Segments) if (seg.IsArc) arcLen += seg.Source.Length * inv;
            // Caps the total hairs over all arcs near 30000, e.g. 600 units of arc at step 0.01
            // would give 60000 hairs, so step becomes 0.02.
            if (arcLen / step > 30000) step = arcLen / 30000;                 // budget: density never explodes
            foreach (var seg in d.Segments)
            {
                var fs = seg.Source;
                if (!seg.IsArc) continue;
                // hk scales the hair height linearly by |k|/kmax, so only the sharpest arc reaches
                // the full height H.
                double k = fs.Curvature, hk = H * System.Math.Abs(k) / kmax;
                if (disp.ShowCurvatureComb)
                {
                    double len = fs.Length * inv;
                    // Hairs per arc are ceil(length/step) clamped to 3..2000 intervals, e.g.
                    // length 5 at step 0.4 gives 13 intervals and 14 hairs, since j runs to n
                    // inclusive.
                    int n = (int)System.Math.Min(2000, System.Math.Max(3, System.Math.Ceiling(len / step)));
                    var env = new Polyline();
                    // Positive curvature goes to CombCcw; zero and negative curvature go to
                    // CombCw.
                    var comb = k > 0 ? d.CombCcw : d.CombCw;
                    for (int j = 0; j <= n; j++)
                    {
                        double u = fs.Length * j / n;
                        var p = fs.PointAt(u);
                        var t = fs.TangentAt(u).Perp;
                        // Hairs point away from the centre: left-turning arcs (positive curvature)
                        // flip the perpendicular, right-turning ones keep it.
                        var outward = t * (k > 0 ? -1.0 : 1.0);
                        var a = toDoc(p); var dirD = toDocDir(outward);
                        var b = a + dirD * hk;
                        comb.Add(new Line(a, b));
                        env.Add(b);
                    }
                    d.CombEnvelopes.Add(env);
                }
                if (disp.ShowRadiusLabels)
                {
                    var mid = toDoc(fs.PointAt(fs.Length * 0.5));
                    // Radii of 1000 or more are shown with no decimals, smaller ones with one.
                    d.RadiusLabels.Add(new KeyValuePair<Point3d, string>(mid, "R " + s.FormatLength(fs.Radius, fs.Radius >= 1000 ? 0 : 1)));
                }
            }
        }

        d.Legend.Add("Calrero preview: " + res.Curves.Count + " curve(s), tolerance " + s.FormatLength(tol, 2)
            + ", max deviation " + s.FormatLength(d.WorstDeviationMm, 3) + (res.PointsOverTolerance > 0 ? (", " + res.PointsOverTolerance + " point(s) over") : ", within tolerance"));
        d.Legend.Add("Curves: blue = line, green = arc" + (disp.ColorArcsBySign ? " turning left, purple = arc turning right" : "") + ", red X = sharp corner, orange = connecting line");
        if (disp.ShowPoints) d.Legend.Add("Points: blue -> green -> yellow -> orange = 0 -> 100 % of the tolerance, red = over tolerance");
        if (disp.ShowExcluded || disp.ShowOutliers) d.Legend.Add("Orange circle = unfitted (run too short), magenta X = ignored (outlier / isolated / unassigned)");
        // 1/kmax is the radius of the tightest arc, the one whose hairs are tallest.
        if (disp.ShowCurvatureComb && kmax > 0) d.Legend.Add("Curvature comb: hair height ~ curvature, tallest = R " + s.FormatLength(1 / kmax, 1)
            + " (scale x" + disp.CombScale.ToString("0.##", CultureInfo.InvariantCulture) + ")");
        if (disp.ShowWhiskers) d.Legend.Add("Deviation whiskers exaggerated x" + disp.WhiskerScale.ToString("0.#", CultureInfo.InvariantCulture));
        return d;
    }
}
