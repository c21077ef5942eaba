using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Calrero.Core.Pipeline;
using Calrero.UI;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;
using Xunit;

namespace Calrero.Tests
{
    /// <summary>
    /// The plug-in loaded by the host stand-in, one document in millimetres holding the rounded
    /// rectangle's points, pre-selected. The licence check stays in force: a test of what it guards
    /// does the background worker's part itself (<see cref="FitAsWorker"/>).
    /// </summary>
    [Collection("Host")]
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// Covers both instance and static non-public members, so the reflection helpers reach
        /// private fields and methods alike.
        /// </summary>
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// The real console writer is kept so Dispose can put it back. Meanwhile all output goes to
        /// _out for the log assertions.
        /// </summary>
        readonly TextWriter _console = Console.Out;
        readonly StringWriter _out = new StringWriter();
        readonly RhinoDoc _doc;
        readonly CalreroPlugin _plugIn;

        public PluginTests()
        {
            Console.SetOut(_out);
            // Resets the command-line input that RunCommandLine fills from a StringReader.
            RhinoApp.SetInput(null);
            _doc = RhinoDoc.Create(UnitSystem.Millimeters);
            _plugIn = (CalreroPlugin)PlugIn.Load(typeof(CalreroPlugin).Assembly);
            AddPoints(Shapes.RoundedRectangle().Select(p => new Point3d(p.X, p.Y, 0)));
        }

        public void Dispose()
        {
            // Closes the test's own document and whichever document is active, skipping null or
            // already-closed ones; tests that create extra documents rely on this.
            foreach (var doc in new[] { _doc, RhinoDoc.ActiveDoc })
                if (doc != null && doc.IsOpen) doc.Close();
            PlugIn.Shutdown();
            RhinoApp.SetInput(null);
            Console.SetOut(_console);
        }

        List<Guid> AddPoints(IEnumerable<Point3d> points)
        {
            // Points go into the active document rather than _doc, so a test that created another
            // document fills that one.
            var ids = points.Select(p => RhinoDoc.ActiveDoc.Objects.AddPoint(p)).ToList();
            foreach (var id in ids) RhinoDoc.ActiveDoc.Objects.Select(id);
            return ids;
        }

        /// <summary>
        /// Looked up from the active document on each use, so after RhinoDoc.Create or an ActiveDoc
        /// change it gives that document's session.
        /// </summary>
        FitSession Session => _plugIn.GetSession(RhinoDoc.ActiveDoc);

        /// <summary>What StartFit does past the licence check: project, fit on a copy of the options, complete with the current generation.</summary>
        static void FitAsWorker(FitSession s)
        {
            s.UpdateUnits();
            s.ResolvePlane();
            // Points are projected into the session's plane and scaled by ToMm into millimetres;
            // the elevation is returned so results can be placed back. For example, ToMm is 10 in
            // a centimetre document.
            var pts = RhinoCurveBuilder.Project(s.Points, s.Plane, s.ToMm, out double elevation);
            // The result is paired with this copy, so later edits to s.Options do not change the
            // options it is reported with.
            var opt = s.Options.Clone();
            var res = ArcLineFitter.Fit(pts, opt);
            // Passing the current generation makes the session accept the result; the preview test
            // passes one less and sees the result dropped.
            Complete(s, Generation(s), res, opt, elevation);
        }

        static int Generation(FitSession s) => (int)typeof(FitSession).GetField("_generation", Private).GetValue(s);

        static void Complete(FitSession s, int gen, FitResult res, FitOptions opt, double elevation)
        {
            // The argument list must match the private method's parameters in order and count; a
            // mismatch only fails at run time, inside Invoke.
            typeof(FitSession).GetMethod("OnCompleted", Private)
                .Invoke(s, new object[] { gen, res, opt, s.Plane, elevation, null, false });
        }

        /// <summary>Selects the pre-selected points as the commands do, then fits as the worker.</summary>
        FitSession SelectAndFit()
        {
            var s = Session;
            // SelectPoints takes the document's selected points into the session. Preview is
            // switched on before the fit, so the display tests have something to draw.
            Assert.Equal(Result.Success, CalreroCommand.SelectPoints(RhinoDoc.ActiveDoc, s));
            s.PreviewEnabled = true;
            FitAsWorker(s);
            return s;
        }

        /// <summary>
        /// A wrong field name makes GetField return null, so the GetValue call fails with a
        /// NullReferenceException rather than an assertion message.
        /// </summary>
        static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, Private).GetValue(o);

        /// <summary>
        /// Calls the control's protected On… method with EventArgs.Empty, so whatever the panel
        /// attached to that event runs as if the user had made the edit.
        /// </summary>
        static void Raise(object control, string method) =>
            control.GetType().GetMethod(method, Private, new[] { typeof(EventArgs) }).Invoke(control, new object[] { EventArgs.Empty });

        [Fact]
        public void Load_RegistersThePanel_AndKeepsOneSessionPerDocument_ReleasedOnClose()
        {
            Assert.True(_plugIn.PanelRegistered);
            var first = Session;
            // The same session is returned whether looked up by document or by runtime serial
            // number.
            Assert.Same(first, _plugIn.GetSession(_doc.RuntimeSerialNumber));
            var other = RhinoDoc.Create(UnitSystem.Meters);
            // Creating a metre document makes it active: ActiveSession is then a different
            // session, and its ToMm is 1000.
            Assert.NotSame(first, _plugIn.ActiveSession);
            Assert.Equal(1000, _plugIn.ActiveSession.ToMm);

            first.PreviewEnabled = true;
            // Closing the document must switch its preview off and drop its session, so a later
            // lookup by the same serial makes a new one.
            _doc.Close();
            Assert.False(first.PreviewEnabled);
            Assert.NotSame(first, _plugIn.GetSession(_doc.RuntimeSerialNumber));
            other.Close();
        }

        [Fact]
        public void Unlicensed_CalreroAndCalreroSelect_StopAtTheCheck()
        {
            Assert.False(_plugIn.IsLicensed);
            // Each entry point, including the dashed command-line form and the underscored name,
            // must end in Cancel at the licence check. Afterwards the log carries the machine id
            // and a contact line, no points are taken and no panel is opened.
            foreach (string script in new[] { "Calrero", "-Calrero", "_CalreroSelect" })
            {
                Assert.True(RhinoApp.RunScript(script, false));
                Assert.Equal(Result.Cancel, RhinoApp.LastCommandResult);
            }
            string log = _out.ToString();
            Assert.Contains("No valid licence", log);
            Assert.Contains(_plugIn.MachineId, log);
            Assert.Contains("licensing@vendor.example", log);
            Assert.Empty(Session.Points);
            Assert.False(Panels.IsPanelVisible(CalreroPanel.PanelId));
        }

        [Fact]
        public void CalreroLicense_ShowsTheStatus_AndRefusesAPastedKeyWithItsReason()
        {
            // The machine id is four groups of four upper-case hex digits joined by hyphens, such
            // as 0A1B-2C3D-4E5F-6789.
            Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", _plugIn.MachineId);
            Assert.True(RhinoApp.RunScript("CalreroLicense", false));
            Assert.Equal(Result.Success, RhinoApp.LastCommandResult);
            Assert.Contains("No valid licence for this machine (Machine ID " + _plugIn.MachineId + ")", _out.ToString());

            var forged = Convert.ToBase64String(new byte[256]);
            // Well-formed base64 that is not a key for this machine fails with 'not valid for this
            // machine'. Text that is not base64, tried next, fails as 'malformed'.
            RhinoApp.RunScript("-CalreroLicense " + forged, false);
            Assert.Equal(Result.Failure, RhinoApp.LastCommandResult);
            Assert.Contains("not valid for this machine", _out.ToString());

            RhinoApp.RunScript("-CalreroLicense not*base64", false);
            Assert.Equal(Result.Failure, RhinoApp.LastCommandResult);
            Assert.Contains("malformed", _out.ToString());

            // Typing Enter at the key prompt ends with Success, while the bare command with no
            // input left cancels.
            RhinoApp.RunScript("-CalreroLicense Enter", false);
            Assert.Equal(Result.Success, RhinoApp.LastCommandResult);
            RhinoApp.RunScript("-CalreroLicense", false);
            Assert.Equal(Result.Cancel, RhinoApp.LastCommandResult);

            // After every refused attempt, including an empty key passed straight to TryApplyKey
            // with an error text, no key is stored in settings and the plug-in stays unlicensed.
            Assert.False(Calrero.Licensing.LicenseManager.TryApplyKey("", out string error));
            Assert.NotEmpty(error);
            Assert.Null(_plugIn.Settings.GetString("LicenseKey", null));
            Assert.False(_plugIn.IsLicensed);
        }

        [Fact]
        public void CalreroPanel_TogglesThePanel()
        {
            RhinoApp.RunScript("CalreroPanel", false);
            Assert.Equal(Result.Success, RhinoApp.LastCommandResult);
            Assert.True(Panels.IsPanelVisible(CalreroPanel.PanelId));
            Assert.NotNull(Panels.GetPanel<CalreroPanel>(_doc.RuntimeSerialNumber));
            Assert.True(Session.PreviewEnabled);

            RhinoApp.RunScript("CalreroPanel", false);
            Assert.False(Panels.IsPanelVisible(CalreroPanel.PanelId));
            Assert.False(Session.PreviewEnabled);
        }

        [Fact]
        public void Preview_DrawsCurvesPointsCornersCombAndLegend_AndIgnoresAStaleCompletion()
        {
            var s = Session;
            CalreroCommand.SelectPoints(_doc, s);
            s.PreviewEnabled = true;
            var opt = s.Options.Clone();
            var pts = RhinoCurveBuilder.Project(s.Points, s.Plane, s.ToMm, out double elevation);
            // A completion carrying the previous generation is treated as stale and leaves the
            // session without a result.
            Complete(s, Generation(s) - 1, ArcLineFitter.Fit(pts, opt), opt, elevation);
            Assert.False(s.HasResult);

            s.Options.Tolerance = 1;
            s.Options.MinRadius = 5;
            FitAsWorker(s);
            // The counts match the fitter tests on the same shape: 7 segments, 4 of them lines and
            // 3 arcs, and 1 corner.
            Assert.StartsWith("1 curve, 7 segments (4 lines, 3 arcs), 1 corner, max deviation 0.", s.Status);
            Assert.Contains("within tolerance", s.Status);

            _doc.Views.Redraw();
            // Calls holds the draw calls of the last redraw. There is one DrawCurve per segment
            // (7) and a single point cloud holding every session point.
            var calls = _doc.Views.ActiveView.LastPipeline.Calls;
            Assert.Equal(7, calls.Count(c => c.Method == "DrawCurve"));
            var cloud = (PointCloud)Assert.Single(calls, c => c.Method == "DrawPointCloud").Arguments[0];
            Assert.Equal(s.Points.Count, cloud.Count);
            // Among the DrawPoints calls, the one whose third argument is 9 carries the corner
            // markers; its one corner is the sharp corner at the origin.
            var corners = (Point3d[])Assert.Single(calls, c => c.Method == "DrawPoints" && (int)c.Arguments[2] == 9).Arguments[0];
            Assert.True(corners[0].DistanceTo(Point3d.Origin) < 1);
            // the three arcs all turn left, so their comb hairs are drawn in one colour
            Assert.Equal(Palette.CombCcw, Assert.Single(calls, c => c.Method == "DrawLines").Arguments[1]);
            Assert.Contains(calls, c => c.Method == "Draw2dText" && ((string)c.Arguments[0]).StartsWith("Calrero preview: 1 curve(s)"));
            Assert.Contains(calls, c => c.Method == "DrawDot" && ((string)c.Arguments[1]).StartsWith("max "));
            Assert.True(_doc.Views.ActiveView.LastBoundingBox.Contains(new Point3d(100, 50, 0)));
        }

        [Fact]
        public void Apply_AddsOnePolyCurvePerContour_OrTheExplodedSegments_OnLayerCalrero()
        {
            var s = SelectAndFit();
            int before = _doc.Objects.Count;
            // Apply returns the number of objects added: one closed PolyCurve for the one contour,
            // on layer Calrero.
            Assert.Equal(1, s.Apply());
            var added = _doc.Objects.Skip(before).Single();
            var curve = Assert.IsType<PolyCurve>(added.Geometry);
            Assert.True(curve.IsClosed);
            Assert.Equal("Calrero", _doc.Layers[added.Attributes.LayerIndex].Name);
            // The user strings record the tolerance in invariant-culture text, 'yes' for within
            // tolerance, and the point count. One undo record is opened and ended, and the result
            // is consumed, so HasResult is false.
            Assert.Equal(s.Options.Tolerance.ToString(System.Globalization.CultureInfo.InvariantCulture), added.Attributes.GetUserString("calrero:tolerance_mm"));
            Assert.Equal("yes", added.Attributes.GetUserString("calrero:withinTolerance"));
            Assert.Equal(s.Points.Count.ToString(), added.Attributes.GetUserString("calrero:points"));
            Assert.True(Assert.Single(_doc.UndoRecords).Ended);
            Assert.False(s.HasResult);

            // In exploded mode Apply adds one curve per segment and none of them is a PolyCurve.
            s.OutputMode = OutputMode.Exploded;
            FitAsWorker(s);
            int segments = s.Result.Curves[0].Segments.Count;
            Assert.Equal(segments, s.Apply());
            Assert.Equal(before + 1 + segments, _doc.Objects.Count);
            Assert.All(_doc.Objects.Skip(before + 1), o => Assert.IsNotType<PolyCurve>(o.Geometry));
            // Once the result has been consumed, a further Apply adds nothing and returns 0.
            Assert.Equal(0, s.Apply());
        }

        [Fact]
        public void Panel_ShowsTheResult_AndItsButtonsAddClearAndSelect()
        {
            // The far point (500,500) is selected with the others and ends up isolated. The
            // histogram therefore counts one point fewer than the session holds, and both the
            // messages and the excluded label mention it.
            var far = AddPoints(new[] { new Point3d(500, 500, 0) }).Single();
            RhinoApp.RunScript("CalreroPanel", false);
            var panel = Panels.GetPanel<CalreroPanel>(_doc.RuntimeSerialNumber);
            var s = SelectAndFit();

            var rows = Field<List<SegmentRow>>(panel, "_rows");
            Assert.Equal(s.Result.Curves[0].Segments.Count, rows.Count);
            Assert.Equal(s.Result.Curves[0].Segments[0].MaxDeviation.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), rows[0].MaxDev);
            var counts = Field<int[]>(Field<HistogramControl>(panel, "_hist"), "_counts");
            Assert.Equal(s.Points.Count - 1, counts.Sum());
            Assert.Contains("isolated point(s) ignored", Field<TextArea>(panel, "_txtMessages").Text);
            Assert.Contains("1 isolated", Field<Label>(panel, "_lblExcluded").Text);
            Assert.True(Field<Button>(panel, "_btnApply").Enabled);
            Assert.False(Field<Button>(panel, "_btnSelectOver").Enabled);

            // 'Select excluded' must leave exactly the far point's object selected and log how
            // many objects it selected.
            Field<Button>(panel, "_btnSelectExcluded").PerformClick();
            Assert.Equal(new[] { far }, _doc.Objects.GetSelectedObjects().Select(o => o.Id));
            Assert.Contains("1 point object(s) excluded or ignored selected.", _out.ToString());

            // Clear drops the result, empties the rows and sets the histogram counts to null
            // rather than to an empty array.
            Field<Button>(panel, "_btnClear").PerformClick();
            Assert.False(s.HasResult);
            Assert.Empty(Field<List<SegmentRow>>(panel, "_rows"));
            Assert.Null(Field<int[]>(Field<HistogramControl>(panel, "_hist"), "_counts"));

            FitAsWorker(s);
            int before = _doc.Objects.Count;
            // The Apply button adds one curve and then disables itself, because applying consumes
            // the result.
            Field<Button>(panel, "_btnApply").PerformClick();
            Assert.Equal(before + 1, _doc.Objects.Count);
            Assert.False(Field<Button>(panel, "_btnApply").Enabled);
        }

        [Fact]
        public void Panel_SavesOptionsAsTheyChange_KeepsThemForTheNextDocument_AndRestoresDefaults()
        {
            RhinoApp.RunScript("CalreroPanel", false);
            var panel = Panels.GetPanel<CalreroPanel>(_doc.RuntimeSerialNumber);
            var tol = Field<NumericStepper>(panel, "_numTol");
            tol.Value = 0.5;
            // Setting Value alone is followed by Raise, so the change handler runs; each of the
            // three edits below follows the same pattern.
            Raise(tol, "OnValueChanged");
            var side = Field<DropDown>(panel, "_ddSide");
            side.SelectedIndex = (int)SideRule.Strict;
            Raise(side, "OnSelectedIndexChanged");
            var comb = Field<CheckBox>(panel, "_chkComb");
            comb.Checked = false;
            Raise(comb, "OnCheckedChanged");
            Assert.Equal(0.5, Session.Options.Tolerance);
            Assert.False(Session.Display.ShowCurvatureComb);

            // A new centimetre document becomes active, and its session starts with the edited
            // tolerance, side rule and comb setting, so the edits were saved as they were made.
            RhinoDoc.Create(UnitSystem.Centimeters);
            var next = Session;
            Assert.Equal(0.5, next.Options.Tolerance);
            Assert.Equal(SideRule.Strict, next.Options.SideRule);
            Assert.False(next.Display.ShowCurvatureComb);
            RhinoDoc.ActiveDoc.Close();
            // ActiveDoc is set back so that Session again means _doc's session, the one the open
            // panel edits.
            RhinoDoc.ActiveDoc = _doc;

            // Defaults restores FitOptions' default tolerance in the session, in the stepper and
            // in the stored settings, and turns the comb back on.
            Field<Button>(panel, "_btnDefaults").PerformClick();
            Assert.Equal(new FitOptions().Tolerance, Session.Options.Tolerance);
            Assert.Equal(new FitOptions().Tolerance, tol.Value);
            Assert.True(Session.Display.ShowCurvatureComb);
            Assert.Equal(new FitOptions().Tolerance, SettingsStore.LoadFitOptions().Tolerance);
        }

        /// <summary>
        /// Runs the -Calrero option loop on typed lines. Each fit it starts stops at the licence
        /// check; the session's Changed event then does the worker's part, as a licensed fit would.
        /// </summary>
        Result RunCommandLine(string typed)
        {
            var s = Session;
            bool fitting = false;
            // This handler is added on each call and never removed. Because of the fitting flag, a
            // Changed raised during FitAsWorker returns at once instead of starting another fit.
            s.Changed += (o, e) =>
            {
                if (fitting || !s.Status.StartsWith("No valid licence")) return;
                fitting = true;
                FitAsWorker(s);
                fitting = false;
            };
            RhinoApp.SetInput(new StringReader(typed));
            // Invokes the private static command loop with _doc and the session. The loop reads
            // its lines from the StringReader set just above.
            return (Result)typeof(CalreroCommand).GetMethod("RunCommandLine", Private).Invoke(null, new object[] { _doc, s });
        }

        [Fact]
        public void CommandLine_ChangesOptionsRefitsAndAdds_OnEnter()
        {
            // Both 'Tolerance 1' and 'MinRadius=5' forms are accepted. The final empty line acts
            // as Enter and adds the fit: seven exploded curves, the options saved, and preview off
            // afterwards.
            Assert.Equal(Result.Success, RunCommandLine("Tolerance 1\nMinRadius=5\nOutput Exploded\nCurvatureComb No\n\n"));
            var s = Session;
            Assert.Equal(1, s.Options.Tolerance);
            Assert.Equal(5, s.Options.MinRadius);
            Assert.False(s.Display.ShowCurvatureComb);
            Assert.Equal(7, _doc.Objects.Count(o => o.Geometry is Curve));
            Assert.Equal(1, SettingsStore.LoadFitOptions().Tolerance);
            Assert.Equal(OutputMode.Exploded, SettingsStore.LoadOutputMode());
            Assert.False(s.PreviewEnabled);
        }

        [Fact]
        public void CommandLine_EndOfInputCancels_AndNothingIsAdded()
        {
            // Input ends without an Enter, so the command cancels and adds nothing, yet the
            // tolerance of 2 it had already applied stays saved.
            Assert.Equal(Result.Cancel, RunCommandLine("Tolerance 2\n"));
            Assert.Contains("cancelled, nothing added", _out.ToString());
            Assert.DoesNotContain(_doc.Objects, o => o.Geometry is Curve);
            Assert.Equal(2, SettingsStore.LoadFitOptions().Tolerance);
        }

        [Fact]
        public void DocumentUnits_AreConvertedToMillimetresForTheFit_AndBack()
        {
            var cm = RhinoDoc.Create(UnitSystem.Centimeters);
            // The rectangle is scaled down by 10 and raised to z = 3. With ToMm 10 the fit works
            // in millimetres again, so the arc radii are near 20, as in the unscaled fit.
            AddPoints(Shapes.RoundedRectangle().Select(p => new Point3d(p.X / 10, p.Y / 10, 3)));
            Session.Options.Tolerance = 1;
            Session.Options.MinRadius = 5;
            var s = SelectAndFit();

            Assert.Equal(10, s.ToMm);
            Assert.All(s.Result.Curves[0].Segments.Where(g => g.Kind == SegmentKind.Arc), g => Assert.InRange(g.Radius, 19, 21));
            // The summary reports in document units, so a 0.1–0.5 mm deviation appears as
            // 0.01–0.05 cm, starting 'max deviation 0.0'.
            Assert.Contains("max deviation 0.0", s.Summary());
            Assert.EndsWith(" cm, within tolerance", s.Summary().Substring(0, s.Summary().LastIndexOf(',')));
            Assert.Equal(1, s.Apply());
            var box = ((Curve)cm.Objects.Last().Geometry).GetBoundingBox(false);
            // Back in the document the curve is about 20 cm wide, 200 mm divided by 10, and sits
            // at the original elevation of 3.
            Assert.InRange(box.Max.X - box.Min.X, 19.9, 20.1);
            Assert.Equal(3, box.Min.Z, 6);
        }

        [Fact]
        public void BestFitPlane_FitsTiltedPointsInTheirOwnPlane()
        {
            _doc.Objects.UnselectAll();
            double a = 30 * Math.PI / 180;
            // The rectangle is tilted 30 degrees about the x-axis and raised by 40: y becomes
            // y·cos a and z becomes 40 + y·sin a. Only these tilted points are selected.
            AddPoints(Shapes.RoundedRectangle().Select(p => new Point3d(p.X, p.Y * Math.Cos(a), 40 + p.Y * Math.Sin(a))));
            var s = Session;
            s.PlaneMode = PlaneMode.BestFit;
            s.Options.Tolerance = 1;
            s.Options.MinRadius = 5;
            SelectAndFit();

            Assert.StartsWith("Best-fit plane: tilt 30.00 deg", s.PlaneWarning);
            var curve = Assert.Single(s.Result.Curves);
            Assert.Equal(7, curve.Segments.Count);
            Assert.True(curve.WithinTolerance);
            foreach (var seg in s.Preview.Segments)
            {
                var end = seg.Geometry.PointAtEnd;
                // Each segment end must lie on the tilted plane, where z = 40 + y·tan a, because
                // the new y is y·cos a and z − 40 is y·sin a.
                Assert.Equal(40 + end.Y * Math.Tan(a), end.Z, 1);
            }
        }

        [Fact]
        public void SelectingASegment_MarksItsWorstPoint_AsTheTableMaxColumn()
        {
            var s = SelectAndFit();
            var curve = s.Result.Curves[0];
            for (int k = 0; k < curve.Segments.Count; k++)
            {
                // For every segment, the marked worst deviation equals that segment's
                // MaxDeviation. The worst point lies exactly that far from its foot, since in a
                // millimetre document model distance is millimetres.
                s.SetSelection(0, k);
                Assert.Equal(curve.Segments[k].MaxDeviation, s.SelectedWorstMm, 9);
                Assert.True(s.SelectedWorstPoint.IsValid);
                Assert.Equal(s.SelectedWorstMm, s.SelectedWorstPoint.DistanceTo(s.SelectedWorstFoot), 6);
            }
            _doc.Views.Redraw();
            Assert.Contains(_doc.Views.ActiveView.LastPipeline.Calls, c => c.Method == "DrawCurve" && (int)c.Arguments[2] == 7);
            // Passing (-1, -1) clears the selection, and the worst point becomes invalid again.
            s.SetSelection(-1, -1);
            Assert.False(s.SelectedWorstPoint.IsValid);
        }

        [Fact]
        public void SelectPoints_TakesPointClouds_AndRefusesFewerThanThreePoints()
        {
            _doc.Objects.UnselectAll();
            // The input is 120 points 3 degrees apart on a circle of radius 30, all in a single
            // point cloud. That is one source object, and every source id is Guid.Empty.
            var circle = Enumerable.Range(0, 120).Select(i => new Point3d(30 * Math.Cos(i * Math.PI / 60), 30 * Math.Sin(i * Math.PI / 60), 0));
            _doc.Objects.Select(_doc.Objects.AddPointCloud(new PointCloud(circle)));
            var s = SelectAndFit();
            Assert.Equal(1, s.SourceObjectCount);
            Assert.All(s.SourceIds, id => Assert.Equal(Guid.Empty, id));
            // a closed contour of one arc is a full circle
            var arc = Assert.IsType<ArcCurve>(Assert.Single(s.Preview.Curves));
            Assert.True(arc.IsClosed);
            // Selecting points by status returns 0 here, even with a predicate that accepts every
            // status.
            Assert.Equal(0, s.SelectPoints(st => true));

            _doc.Objects.UnselectAll();
            // With only two points selected, the command fails with its message, and the session's
            // earlier result is cleared.
            AddPoints(new[] { new Point3d(0, 0, 0), new Point3d(1, 0, 0) });
            Assert.Equal(Result.Failure, CalreroCommand.SelectPoints(_doc, s));
            Assert.Contains("at least 3 points are required", _out.ToString());
            Assert.False(s.HasResult);
        }
    }

    /// <summary>
    /// Tests in the Host collection run one at a time, as they share the console, the active
    /// document and the panel registry.
    /// </summary>
    [CollectionDefinition("Host", DisableParallelization = true)]
    public class HostCollection { }
}
