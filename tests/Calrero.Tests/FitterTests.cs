/*
 * Unit tests for the arc-and-line fitter and the geometry helpers beneath it. Each test builds its
 * own point set, such as the shared rounded rectangle, a scrambled S-curve or hand-placed extra
 * points, and runs ArcLineFitter.Fit on it. It then checks the returned curves, corners, per-input
 * statuses, messages and deviations. Further tests cover the CornersOnly stage, progress
 * reporting, cancellation and option validation, and check ChainSegment distances and angle
 * wrapping directly. No state is shared between tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Calrero.Core.Geometry;
using Calrero.Core.Pipeline;
using Xunit;

namespace Calrero.Tests
{
    public class FitterTests
    {
        /// <summary>
        /// Sets only tolerance 1 and minimum radius 5; every other option keeps its FitOptions
        /// default, so the closed mode, side rule and corner angle in these tests are those
        /// defaults.
        /// </summary>
        static FitOptions Options() => new FitOptions { Tolerance = 1, MinRadius = 5 };

        /// <summary>Two quarter arcs of R50 bending opposite ways: the shape needs an inflection.</summary>
        static List<Vec2> SCurve()
        {
            var pts = new List<Vec2>();
            // The first arc has centre (0,50) and runs from (0,0) to (50,50), starting along +x
            // and turning left toward its centre.
            for (int i = 0; i <= 80; i++) { double a = i / 80.0 * Math.PI / 2; pts.Add(new Vec2(50 * Math.Sin(a), 50 - 50 * Math.Cos(a))); }
            // The second arc starts at i = 1 so that the shared point (50,50) is not added twice.
            // Its centre is (100,50) and it runs to (100,100), starting along +y with the centre
            // on its right, so it turns right: the bend changes side at (50,50).
            for (int i = 1; i <= 80; i++) { double a = i / 80.0 * Math.PI / 2; pts.Add(new Vec2(100 - 50 * Math.Cos(a), 50 + 50 * Math.Sin(a))); }
            return Shapes.Scramble(pts, 0.1, 3);
        }

        [Fact]
        public void FullFit_RoundedRectangle_GivesClosedLinesAndArcsWithinTolerance()
        {
            var pts = Shapes.RoundedRectangle();
            var res = ArcLineFitter.Fit(pts, Options());

            Assert.False(res.HasErrors);
            var curve = Assert.Single(res.Curves);
            Assert.True(curve.Closed);
            // Seven segments of which four are lines leaves three arcs, each checked near radius
            // 20. The single corner left after fitting is the sharp one at the origin.
            Assert.Equal(7, curve.Segments.Count);
            Assert.Equal(4, curve.LineCount);
            foreach (var arc in curve.Segments.Where(s => s.Kind == SegmentKind.Arc))
                Assert.InRange(arc.Radius, 19, 21);
            var corner = Assert.Single(curve.Corners);
            Assert.True(corner.Vertex.Length < 1, "the sharp corner is at the origin: " + corner.Vertex);
            Assert.All(res.InputStatus, s => Assert.Equal(PointStatus.Fitted, s));
            Assert.All(res.InputDeviation, d => Assert.InRange(d, 0, 1));
            Assert.True(res.WithinTolerance);
            // The range has a lower bound as well as an upper one, so a fit reporting zero
            // deviation fails here just as one above 0.5 does.
            Assert.InRange(res.MaxDeviation, 0.1, 0.5);
        }

        [Fact]
        public void CornersOnly_ReportsTheCornersAndNoSegments()
        {
            // Stopping at CornersOnly reports all four corners, the three rounded ones included,
            // at roughly 90 degrees, where the full fit above keeps only one. Points end as
            // InCurve rather than Fitted because no segment is made.
            var res = ArcLineFitter.Fit(Shapes.RoundedRectangle(), Options(), FitStage.CornersOnly);

            var curve = Assert.Single(res.Curves);
            Assert.Empty(curve.Segments);
            Assert.Equal(4, curve.Corners.Count);
            Assert.All(curve.Corners, c => Assert.InRange(c.AngleDeg, 80, 100));
            Assert.All(res.InputStatus, s => Assert.Equal(PointStatus.InCurve, s));
        }

        [Fact]
        public void Progress_IsReportedUpToOne_AndACancelledTokenStopsTheFit()
        {
            var fractions = new List<double>();
            // This overload takes the stage, a token and a progress callback; each report's
            // Fraction is collected.
            ArcLineFitter.Fit(Shapes.RoundedRectangle(), Options(), FitStage.Full, CancellationToken.None, p => fractions.Add(p.Fraction));
            Assert.True(fractions.Count > 2);
            // The last report must be exactly 1.0, and the loop below requires the fractions never
            // to decrease.
            Assert.Equal(1.0, fractions[^1]);
            for (int i = 1; i < fractions.Count; i++) Assert.True(fractions[i] >= fractions[i - 1]);

            using var cts = new CancellationTokenSource();
            // The token is cancelled before Fit is called, so the fit must throw rather than
            // return a partial result.
            cts.Cancel();
            Assert.Throws<OperationCanceledException>(() =>
                ArcLineFitter.Fit(Shapes.RoundedRectangle(), Options(), FitStage.Full, cts.Token, null));
        }

        /// <summary>
        /// Each row breaks one option: a zero tolerance, a NaN tolerance, a 180 degree corner
        /// angle, or a negative minimum radius.
        /// </summary>
        [Theory]
        [InlineData(0.0, 30.0, 5.0)]
        [InlineData(double.NaN, 30.0, 5.0)]
        [InlineData(1.0, 180.0, 5.0)]
        [InlineData(1.0, 30.0, -1.0)]
        public void Validate_RefusesAnInvalidOptionBeforeAnyWork(double tol, double angle, double minRadius)
        {
            var opt = new FitOptions { Tolerance = tol, CornerAngleDeg = angle, MinRadius = minRadius };
            int reports = 0;
            Assert.Throws<ArgumentException>(() =>
                ArcLineFitter.Fit(Shapes.RoundedRectangle(), opt, FitStage.Full, CancellationToken.None, p => reports++));
            // No progress report may come before the exception, so validation has to run before
            // the first report.
            Assert.Equal(0, reports);
        }

        [Fact]
        public void TooFewPoints_AndTooFewDistinctPoints_AreErrors()
        {
            // With only two inputs the fit stops with E_TOO_FEW_POINTS, and neither point gets any
            // status other than Unassigned.
            var two = ArcLineFitter.Fit(new[] { new Vec2(0, 0), new Vec2(1, 0) }, Options());
            Assert.Contains(two.Messages, m => m.Severity == MessageSeverity.Error && m.Code == "E_TOO_FEW_POINTS");
            Assert.Equal(new[] { PointStatus.Unassigned, PointStatus.Unassigned }, two.InputStatus);

            // Three of the four points coincide: two of them count as Duplicate and one copy
            // stays. That leaves two distinct points, which is an error with no curve.
            var same = ArcLineFitter.Fit(new[] { new Vec2(5, 5), new Vec2(5, 5), new Vec2(5, 5), new Vec2(6, 5) }, Options());
            Assert.True(same.HasErrors);
            Assert.Empty(same.Curves);
            Assert.Equal(2, same.Count(PointStatus.Duplicate));
        }

        [Fact]
        public void DuplicateIsolatedAndOutlierPoints_GetTheirStatus()
        {
            var pts = Shapes.RoundedRectangle();
            int n = pts.Count;
            // Index map for the asserts below: n is the duplicate, n+1 the near-edge point, n+2
            // the far point, n+3 to n+8 a six-point stroke at x 600 to 605, and n+9 the point at
            // 615.
            pts.Add(pts[10]);                 // duplicate
            pts.Add(new Vec2(100, 2.5));      // beside the bottom edge, 2.5 off
            pts.Add(new Vec2(500, 500));      // far from everything
            for (int i = 0; i < 6; i++) pts.Add(new Vec2(600 + i, 600));
            pts.Add(new Vec2(615, 600));      // isolated, yet among the short stroke's nearest
            // With tolerance 0.5, the point 2.5 off the bottom edge is five times the tolerance
            // away and must come out as Outlier.
            var res = ArcLineFitter.Fit(pts, new FitOptions { Tolerance = 0.5, MinRadius = 5 });

            Assert.Equal(PointStatus.Duplicate, res.InputStatus[n]);
            Assert.Equal(PointStatus.Outlier, res.InputStatus[n + 1]);
            Assert.Equal(PointStatus.Isolated, res.InputStatus[n + 2]);
            // Point n+9 lies 10 from the stroke's last point at x 605, yet it must be Isolated and
            // appear in no curve's point order.
            Assert.Equal(PointStatus.Isolated, res.InputStatus[n + 9]);
            Assert.DoesNotContain(res.Curves, c => c.PointOrder.Contains(n + 9));
            Assert.Contains(res.Messages, m => m.Code == "W_ISOLATED");
            Assert.Contains(res.Curves[0].Messages, m => m.Code == "I_OUTLIERS");
            // The fit still counts as within tolerance despite the 2.5 mm outlier, so points
            // marked Outlier are left out of that check.
            Assert.True(res.WithinTolerance);
        }

        [Fact]
        public void ClosedModeOpen_LeavesAClosedShapeOpen()
        {
            var opt = Options();
            // The rounded rectangle is a closed loop, but ClosedMode.Open must still give an open
            // curve that is within tolerance.
            opt.Closed = ClosedMode.Open;
            var curve = Assert.Single(ArcLineFitter.Fit(Shapes.RoundedRectangle(), opt).Curves);
            Assert.False(curve.Closed);
            Assert.True(curve.WithinTolerance);
        }

        [Fact]
        public void SideRule_AutoAllowsTheInflection_StrictRefusesIt()
        {
            var pts = SCurve();
            var opt = new FitOptions { Tolerance = 0.5, MinRadius = 5 };
            var auto = Assert.Single(ArcLineFitter.Fit(pts, opt).Curves);
            Assert.False(auto.NoInflection);
            Assert.True(auto.WithinTolerance);
            // Under the default side rule the S-curve is fitted with its inflection, and
            // W_INFLECTION is reported as a message.
            Assert.Contains(auto.Messages, m => m.Code == "W_INFLECTION");

            opt.SideRule = SideRule.Strict;
            var strict = ArcLineFitter.Fit(pts, opt);
            // Under the Strict rule the same points give E_SIDE_INFEASIBLE on the curve, and the
            // whole result is no longer within tolerance.
            Assert.Contains(strict.Curves[0].Messages, m => m.Severity == MessageSeverity.Error && m.Code == "E_SIDE_INFEASIBLE");
            Assert.False(strict.WithinTolerance);
        }

        [Fact]
        public void ChainSegmentDistance_OnLineAndArc_InsideAndPastTheEnds()
        {
            // A straight chain from the origin along +x, 10 long. Point (5,2) projects to s = 5 at
            // distance 2, with a signed distance of +2 because it lies on the left.
            var line = new ChainSegment(new Vec2(0, 0), new Vec2(1, 0), 0, 10);
            Assert.Equal(2, line.Distance(new Vec2(5, 2), out double s, out double signed), 9);
            Assert.Equal(5, s, 9);
            Assert.Equal(2, signed, 9);
            // Point (13,4) lies past the end (10,0), so s is held at 10 and the distance is to the
            // end point: sqrt(3² + 4²) = 5.
            Assert.Equal(5, line.Distance(new Vec2(13, 4), out s, out _), 9);
            Assert.Equal(10, s, 9);

            // quarter arc of radius 10 turning left from (0,0) to (10,10), centre (0,10)
            var arc = new ChainSegment(new Vec2(0, 0), new Vec2(1, 0), 0.1, 10 * Math.PI / 2);
            Assert.Equal(10, arc.End.X, 9);
            Assert.Equal(10, arc.End.Y, 9);
            // The point (8.485, 1.515) is 12 from the centre (0,10) along the 45 degree ray. It is
            // therefore 2 outside the radius-10 circle, at arc length 10·π/4, halfway along.
            double r = Math.Sqrt(0.5) * 12;
            Assert.Equal(2, arc.Distance(new Vec2(r, 10 - r), out s, out signed), 9);
            // The point lies outside a left-turning arc, which puts it to the right of travel, so
            // the signed distance is -2.
            Assert.Equal(-2, signed, 9);
            Assert.Equal(10 * Math.PI / 4, s, 9);
            // behind the start, on the circle: the distance to the start point, not to the circle
            Assert.Equal(Math.Sqrt(200), arc.Distance(new Vec2(-10, 10), out s, out _), 9);
            Assert.Equal(0, s);
        }

        [Fact]
        public void Angles_WrapIntoMinusPiToPi_AtTheEdge()
        {
            // WrapAngle maps into (-π, π]. So -π becomes +π, 3π becomes π, and 1.5π becomes -π/2.
            Assert.Equal(Math.PI, MathUtil.WrapAngle(-Math.PI), 12);
            Assert.Equal(Math.PI, MathUtil.WrapAngle(3 * Math.PI), 12);
            Assert.Equal(-Math.PI / 2, MathUtil.WrapAngle(1.5 * Math.PI), 12);
            // SignedAngle counts counter-clockwise as positive: +x to +y gives +π/2, and +x to -y
            // gives -π/2.
            Assert.Equal(Math.PI / 2, MathUtil.SignedAngle(new Vec2(1, 0), new Vec2(0, 3)), 12);
            Assert.Equal(-Math.PI / 2, MathUtil.SignedAngle(new Vec2(1, 0), new Vec2(0, -3)), 12);
            Assert.Equal(Math.PI, MathUtil.SignedAngle(new Vec2(1, 0), new Vec2(-1, 0)), 12);
            // A vector a hair below the negative x-axis, with an exact angle just above -π, must
            // still come out as +π, as with the wrap rule.
            Assert.Equal(Math.PI, MathUtil.SignedAngle(new Vec2(1, 0), new Vec2(-1, -1e-300)), 12);
        }
    }
}
