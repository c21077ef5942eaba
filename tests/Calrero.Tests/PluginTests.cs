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
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        readonly TextWriter _console = Console.Out;
        readonly StringWriter _out = new StringWriter();
        readonly RhinoDoc _doc;
        readonly CalreroPlugin _plugIn;

        public PluginTests()
        {
            Console.SetOut(_out);
            RhinoApp.SetInput(null);
            _doc = RhinoDoc.Create(UnitSystem.Millimeters);
            _plugIn = (CalreroPlugin)PlugIn.Load(typeof(CalreroPlugin).Assembly);
            AddPoints(Shapes.RoundedRectangle().Select(p => new Point3d(p.X, p.Y, 0)));
        }

        public void Dispose()
        {
            foreach (var doc in new[] { _doc, RhinoDoc.ActiveDoc })
                if (doc != null && doc.IsOpen) doc.Close();
            PlugIn.Shutdown();
            RhinoApp.SetInput(null);
            Console.SetOut(_console);
        }

        List<Guid> AddPoints(IEnumerable<Point3d> points)
        {
            var ids = points.Select(p => RhinoDoc.ActiveDoc.Objects.AddPoint(p)).ToList();
            foreach (var id in ids) RhinoDoc.ActiveDoc.Objects.Select(id);
            return ids;
        }

        FitSession Session => _plugIn.GetSession(RhinoDoc.ActiveDoc);

        /// <summary>What StartFit does past the licence check: project, fit on a copy of the options, complete with the current generation.</summary>
        static void FitAsWorker(FitSession s)
        {
            s.UpdateUnits();
            s.ResolvePlane();
            var pts = RhinoCurveBuilder.Project(s.Points, s.Plane, s.ToMm, out double elevation);
            var opt = s.Options.Clone();
            var res = ArcLineFitter.Fit(pts, opt);
            Complete(s, Generation(s), res, opt, elevation);
        }

        static int Generation(FitSession s) => (int)typeof(FitSession).GetField("_generation", Private).GetValue(s);

        static void Complete(FitSession s, int gen, FitResult res, FitOptions opt, double elevation)
        {
            typeof(FitSession).GetMethod("OnCompleted", Private)
                .Invoke(s, new object[] { gen, res, opt, s.Plane, elevation, null, false });
        }

        /// <summary>Selects the pre-selected points as the commands do, then fits as the worker.</summary>
        FitSession SelectAndFit()
        {
            var s = Session;
            Assert.Equal(Result.Success, CalreroCommand.SelectPoints(RhinoDoc.ActiveDoc, s));
            s.PreviewEnabled = true;
            FitAsWorker(s);
            return s;
        }

        static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, Private).GetValue(o);

        static void Raise(object control, string method) =>
            control.GetType().GetMethod(method, Private, new[] { typeof(EventArgs) }).Invoke(control, new object[] { EventArgs.Empty });

        [Fact]
        public void Load_RegistersThePanel_AndKeepsOneSessionPerDocument_ReleasedOnClose()
        {
            Assert.True(_plugIn.PanelRegistered);
            var first = Session;
            Assert.Same(first, _plugIn.GetSession(_doc.RuntimeSerialNumber));
            var other = RhinoDoc.Create(UnitSystem.Meters);
            Assert.NotSame(first, _plugIn.ActiveSession);
            Assert.Equal(1000, _plugIn.ActiveSession.ToMm);

            first.PreviewEnabled = true;
            _doc.Close();
            Assert.False(first.PreviewEnabled);
            Assert.NotSame(first, _plugIn.GetSession(_doc.RuntimeSerialNumber));
            other.Close();
        }

        [Fact]
        public void Unlicensed_CalreroAndCalreroSelect_StopAtTheCheck()
        {
            Assert.False(_plugIn.IsLicensed);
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
            Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", _plugIn.MachineId);
            Assert.True(RhinoApp.RunScript("CalreroLicense", false));
            Assert.Equal(Result.Success, RhinoApp.LastCommandResult);
            Assert.Contains("No valid licence for this machine (Machine ID " + _plugIn.MachineId + ")", _out.ToString());

            var forged = Convert.ToBase64String(new byte[256]);
            RhinoApp.RunScript("-CalreroLicense " + forged, false);
            Assert.Equal(Result.Failure, RhinoApp.LastCommandResult);
            Assert.Contains("not valid for this machine", _out.ToString());

            RhinoApp.RunScript("-CalreroLicense not*base64", false);
            Assert.Equal(Result.Failure, RhinoApp.LastCommandResult);
            Assert.Contains("malformed", _out.ToString());

            RhinoApp.RunScript("-CalreroLicense Enter", false);
            Assert.Equal(Result.Success, RhinoApp.LastCommandResult);
            RhinoApp.RunScript("-CalreroLicense", false);
            Assert.Equal(Result.Cancel, RhinoApp.LastCommandResult);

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
            Complete(s, Generation(s) - 1, ArcLineFitter.Fit(pts, opt), opt, elevation);
            Assert.False(s.HasResult);

            s.Options.Tolerance = 1;
            s.Options.MinRadius = 5;
            FitAsWorker(s);
            Assert.StartsWith("1 curve, 7 segments (4 lines, 3 arcs), 1 corner, max deviation 0.", s.Status);
            Assert.Contains("within tolerance", s.Status);

            _doc.Views.Redraw();
            var calls = _doc.Views.ActiveView.LastPipeline.Calls;
            Assert.Equal(7, calls.Count(c => c.Method == "DrawCurve"));
            var cloud = (PointCloud)Assert.Single(calls, c => c.Method == "DrawPointCloud").Arguments[0];
            Assert.Equal(s.Points.Count, cloud.Count);
            var corners = (Point3d[])Assert.Single(calls, c => c.Method == "DrawPoints" && (int)c.Arguments[2] == 9).Arguments[0];
            Assert.True(corners[0].DistanceTo(Point3d.Origin) < 1);
            // the three arcs all turn left, so their comb hairs are drawn in one colour
            Assert.Equal(Palette.CombCcw, Assert.Single(calls, c => c.Method == "DrawLines").Arguments[1]);
            Assert.Contains(calls, c => c.Method == "Draw2dText" && ((string)c.Arguments[0]).StartsWith("Calrero preview: 1 curve(s)"));
            Assert.Contains(calls, c => c.Method == "DrawDot" && ((string)c.Arguments[1]).StartsWith("max "));
            Assert.True(_doc.Views.ActiveView.LastBoundingBox.Contains(new Point3d(100, 50, 0)));
        }
    }

    [CollectionDefinition("Host", DisableParallelization = true)]
    public class HostCollection { }
}
