/*
 * Holds the per-document state for fitting lines and arcs to a set of points: the points gathered
 * from selected objects, a fit plane, unit scaling, and the fit result with its preview. StartFit
 * projects the points onto the plane in millimetres and runs ArcLineFitter on a worker task.
 * Progress and completion come back through RhinoApp.InvokeOnUiThread and are accepted only while
 * their generation number still matches _generation, so CancelFit or a newer run makes earlier
 * callbacks do nothing. A successful run stores Result and builds Preview. Apply adds the preview
 * curves to the document with fit metadata and then clears the preview. Changed is raised after
 * state changes so listeners can refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Calrero.Core.Geometry;
using Calrero.Core.Pipeline;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace Calrero
{
    /// <summary>
    /// State of one open document's fitting session. Owns the conduit, the background fit
    /// and the preview. All methods run on the UI thread unless noted otherwise.
    /// </summary>
    public sealed class FitSession : IDisposable
    {
        /// <summary>
        /// The document is kept as its runtime serial number rather than as a reference.
        /// </summary>
        public readonly uint DocSerial;

        /// <summary>
        /// Looked up on every access, so it is null once the document has closed; callers such as
        /// UpdateUnits, Redraw and Apply test for that.
        /// </summary>
        public RhinoDoc Doc => RhinoDoc.FromRuntimeSerialNumber(DocSerial);

        // ----- source -----
        public List<Point3d> Points = new List<Point3d>();
        /// <summary>
        /// Parallel to Points: CollectPoints adds exactly one id per point, so index i in both
        /// lists refers to the same input point. Points that came from point clouds get Guid.Empty,
        /// which SelectPoints skips.
        /// </summary>
        public List<Guid> SourceIds = new List<Guid>();
        public int SourceObjectCount;
        /// <summary>
        /// Plane the points are projected onto for fitting; set by ResolvePlane according to
        /// PlaneMode.
        /// </summary>
        public Plane Plane = Plane.WorldXY;
        /// <summary>
        /// Null when the plane came out without remarks; otherwise a message for the user, such as
        /// the best-fit tilt or a fallback to World XY.
        /// </summary>
        public string PlaneWarning;

        // ----- units -----
        public double ToMm = 1.0;
        public string UnitName = "mm";
        public double ToDoc => 1.0 / ToMm;
        public string Status { get; private set; } = "Select scanned points to start.";

        // ----- fit parameters -----
        public FitOptions Options;
        public PlaneMode PlaneMode;
        public OutputMode OutputMode;
        public DisplayOptions Display;

        // ----- background fit -----
        public bool IsRunning { get; private set; }
        public double Progress { get; private set; }
        public bool LastRunCancelled { get; private set; }
        public string LastError { get; private set; }
        private CancellationTokenSource _cts;
        /// <summary>
        /// Incremented for each started run and on each cancel of a running fit; callbacks carrying
        /// an older value are ignored.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Environment.TickCount of the last forwarded progress report, used by PostProgress to
        /// limit UI updates.
        /// </summary>
        private int _lastProgressTick;
        /// <summary>
        /// Non-null only while the session's own Escape subscription is active, which keeps
        /// HookEscape from subscribing twice.
        /// </summary>
        private EventHandler _escapeHandler;

        // ----- result / preview -----
        public FitResult Result { get; private set; }
        public FitOptions ResultOptions { get; private set; }
        /// <summary>
        /// Plane and elevation captured at fit time, used to map fit-space results back into the
        /// model even if Plane changes later.
        /// </summary>
        public Plane ResultPlane { get; private set; } = Plane.WorldXY;
        public double ResultElevation { get; private set; }
        public PreviewData Preview { get; private set; }
        public double LastElapsedMs { get; private set; }

        /// <summary>
        /// -1 means no curve or segment is selected; the worst-point fields stay Unset and zero in
        /// that case.
        /// </summary>
        public int SelectedCurve = -1;
        public int SelectedSegment = -1;
        public Point3d SelectedWorstPoint = Point3d.Unset;
        public Point3d SelectedWorstFoot = Point3d.Unset;
        public double SelectedWorstMm;

        private readonly CalreroConduit _conduit;

        public event EventHandler Changed;

        // ======================================================================
        public FitSession(uint docSerial)
        {
            DocSerial = docSerial;
            // Settings are loaded from the store once, when the session is created; later edits
            // persist only through SaveSettings or Apply.
            Options = SettingsStore.LoadFitOptions();
            PlaneMode = SettingsStore.LoadPlaneMode();
            OutputMode = SettingsStore.LoadOutputMode();
            Display = SettingsStore.LoadDisplay();
            _conduit = new CalreroConduit(this);
            UpdateUnits();
        }

        // ----- state -----
        public bool PreviewEnabled
        {
            get { return _conduit.Enabled; }
            // Changing the conduit state forces a redraw so the preview appears or disappears at
            // once; setting the current value again does nothing.
            set { if (_conduit.Enabled == value) return; _conduit.Enabled = value; Redraw(); }
        }

        public bool HasPoints => Points.Count >= 3;
        /// <summary>
        /// Both are needed: Result without Preview cannot be drawn or applied.
        /// </summary>
        public bool HasResult => Result != null && Preview != null;

        public void UpdateUnits()
        {
            var doc = Doc;
            // With no document, the previous scale and unit name are kept.
            if (doc == null) return;
            double s = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Millimeters);
            // Any non-positive, NaN or infinite scale falls back to 1, which treats the model as
            // millimetres rather than spreading invalid numbers through the fit.
            ToMm = s > 0 && !double.IsNaN(s) && !double.IsInfinity(s) ? s : 1.0;
            UnitName = UnitAbbreviation(doc.ModelUnitSystem);
        }

        public static string UnitAbbreviation(UnitSystem us)
        {
            switch (us)
            {
                case UnitSystem.Millimeters: return "mm";
                case UnitSystem.Centimeters: return "cm";
                case UnitSystem.Meters: return "m";
                case UnitSystem.Inches: return "in";
                case UnitSystem.Feet: return "ft";
                case UnitSystem.Microns: return "um";
                case UnitSystem.Kilometers: return "km";
                case UnitSystem.Miles: return "mi";
                // Unit systems not listed here get no abbreviation, so FormatLength then prints
                // only the number and a trailing space.
                default: return "";
            }
        }

        /// <summary>
        /// Takes a length in millimetres and prints it in model units with invariant formatting, so
        /// the decimal separator is always a dot.
        /// </summary>
        public string FormatLength(double mm, int decimals = 2)
        {
            return (mm * ToDoc).ToString("F" + decimals, CultureInfo.InvariantCulture) + " " + UnitName;
        }

        // ======================================================================
        // Input.
        public static void CollectPoints(IEnumerable<ObjRef> refs, List<Point3d> pts, List<Guid> ids, out int objects)
        {
            // Counts every reference, including those that produce no points, and appends to the
            // given lists without clearing them.
            objects = 0;
            foreach (var r in refs)
            {
                objects++;
                // Tries the ObjRef point and point-cloud accessors first, then the raw geometry,
                // so each reference adds either one point with its object id or all cloud points
                // with empty ids.
                var p = r.Point();
                if (p != null) { pts.Add(p.Location); ids.Add(r.ObjectId); continue; }
                var cloud = r.PointCloud();
                if (cloud != null) { foreach (var q in cloud.GetPoints()) { pts.Add(q); ids.Add(Guid.Empty); } continue; }
                var geo = r.Geometry();
                if (geo is Point gp) { pts.Add(gp.Location); ids.Add(r.ObjectId); continue; }
                if (geo is PointCloud gc) { foreach (var q in gc.GetPoints()) { pts.Add(q); ids.Add(Guid.Empty); } }
            }
        }

        public void SetPoints(IEnumerable<ObjRef> refs)
        {
            var pts = new List<Point3d>();
            var ids = new List<Guid>();
            int objects;
            CollectPoints(refs, pts, ids, out objects);
            SetPoints(pts, ids, objects);
        }

        public void SetPoints(List<Point3d> pts, List<Guid> ids, int objectCount)
        {
            // Cancelling first means a fit started on the old points can no longer publish a
            // result for the new ones.
            CancelFit();
            Points = pts;
            SourceIds = ids;
            SourceObjectCount = objectCount;
            // The old result no longer matches the new points, so it is dropped; no redraw here
            // because the caller's Changed event and later redraws follow.
            ClearPreview(false);
            UpdateUnits();
            // The plane depends on the points in best-fit mode, so it is recomputed after every
            // change of points.
            ResolvePlane();
            Status = pts.Count < 3
                ? "At least 3 points are required."
                : pts.Count + " points from " + objectCount + " object(s).";
            RaiseChanged();
        }

        /// <summary>Recompute the fit plane from the current source points.</summary>
        public void ResolvePlane()
        {
            string warn;
            Plane = ResolvePlane(PlaneMode, Doc, Points, out warn);
            PlaneWarning = warn;
        }

        public static Plane ResolvePlane(PlaneMode mode, RhinoDoc doc, List<Point3d> pts, out string warning)
        {
            warning = null;
            switch (mode)
            {
                case PlaneMode.CPlane:
                {
                    // Uses the active viewport's construction plane; if there is no document or
                    // view, it falls back to World XY with a warning.
                    var view = doc?.Views.ActiveView;
                    if (view != null) return view.ActiveViewport.ConstructionPlane();
                    warning = "No active view; using World XY.";
                    return Plane.WorldXY;
                }
                case PlaneMode.BestFit:
                {
                    // Too few points gives World XY without a warning, because SetPoints already
                    // reports that case in Status.
                    if (pts == null || pts.Count < 3) return Plane.WorldXY;
                    Plane plane;
                    double devMax;
                    PlaneFitResult r = Plane.FitPlaneToPoints(pts, out plane, out devMax);
                    if (r == PlaneFitResult.Success)
                    {
                        // Flipping makes the normal point upward, so the reported tilt stays
                        // between 0 and 90 degrees. For example, a normal of (0, 0.5, 0.866) gives
                        // a tilt of 30 degrees.
                        if (plane.ZAxis.Z < 0) plane.Flip();
                        double tilt = Vector3d.VectorAngle(plane.ZAxis, Vector3d.ZAxis) * (180.0 / Math.PI);
                        warning = string.Format(CultureInfo.InvariantCulture,
                            "Best-fit plane: tilt {0:F2} deg, out-of-plane deviation up to {1:F3}.", tilt, devMax);
                        return plane;
                    }
                    warning = "Best-fit plane is inconclusive (collinear points?); using World XY.";
                    return Plane.WorldXY;
                }
                // Any other mode uses World XY.
                default:
                    return Plane.WorldXY;
            }
        }

        // ======================================================================
        // Fit (background).
        public void StartFit()
        {
            // Stops any running fit before validation, so a refused start also leaves nothing
            // running.
            CancelFit();
            if (Points.Count < 3)
            {
                Status = "At least 3 points are required.";
                RaiseChanged();
                return;
            }
            if (!CalreroPlugin.Instance.EnsureLicensed())
            {
                Status = "No valid licence: run CalreroLicense (Machine ID " +
                         Licensing.LicenseManager.MachineId + ").";
                RaiseChanged();
                return;
            }
            // Units and plane are refreshed just before the run, since the document units, the
            // active CPlane or the mode may have changed since the points were set.
            UpdateUnits();
            ResolvePlane();
            // Everything the worker needs is captured here (generation, token, plane, projected
            // points, cloned options), so the task never reads session fields that the UI thread
            // may change meanwhile.
            int gen = ++_generation;
            var cts = new CancellationTokenSource();
            _cts = cts;
            int n = Points.Count;
            var plane = Plane;
            double elevation;
            // Projects the points onto the plane as 2D coordinates in millimetres and returns the
            // elevation needed to map the results back.
            var pts2 = RhinoCurveBuilder.Project(Points, plane, ToMm, out elevation);
            var opt = Options.Clone();

            IsRunning = true;
            Progress = 0;
            LastRunCancelled = false;
            LastError = null;
            Status = "Fitting " + n + " points...";
            // The status-bar meter runs from 0 to 100, matching the percentages sent by
            // PostProgress.
            StatusBar.ShowProgressMeter(0, 100, "Calrero", true, true);
            HookEscape();
            RaiseChanged();

            var token = cts.Token;
            Task.Run(() =>
            {
                FitResult res = null;
                string error = null;
                bool cancelled = false;
                try
                {
                    res = ArcLineFitter.Fit(pts2, opt, FitStage.Full, token,
                        p => PostProgress(gen, p));
                }
                catch (OperationCanceledException) { cancelled = true; }
                catch (Exception ex) { error = ex.Message; }

                RhinoApp.InvokeOnUiThread(new Action(() =>
                    OnCompleted(gen, res, opt, plane, elevation, error, cancelled)));
            });
        }

        private void PostProgress(int gen, FitProgress p)
        {
            int now = Environment.TickCount;
            // Called on the worker thread. Reports come at most every 100 ms, but a report with
            // Fraction 1.0 always passes; the unchecked subtraction stays correct when TickCount
            // wraps around.
            if (p.Fraction < 1.0 && unchecked(now - _lastProgressTick) < 100) return;
            _lastProgressTick = now;
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                // A queued update from a cancelled or replaced run arrives after the generation
                // has changed and is dropped.
                if (gen != _generation || !IsRunning) return;
                Progress = p.Fraction;
                Status = p.Stage + " (" + ((int)(p.Fraction * 100)) + " %)";
                StatusBar.UpdateProgressMeter((int)(p.Fraction * 100), true);
                RaiseChanged();
            }));
        }

        private void OnCompleted(int gen, FitResult res, FitOptions opt, Plane plane,
            double elevation, string error, bool cancelled)
        {
            // Cancel and restart both bump _generation, so a late completion cannot overwrite
            // newer state or hide a newer run's progress meter.
            if (gen != _generation) return; // stale (cancelled or replaced)
            IsRunning = false;
            StatusBar.HideProgressMeter();
            UnhookEscape();

            // On cancel or error, Result and Preview are left as they were, so an earlier
            // successful fit stays visible.
            if (cancelled)
            {
                LastRunCancelled = true;
                Status = "Fit cancelled.";
            }
            else if (error != null)
            {
                LastError = error;
                Status = "The fit failed: " + error;
                RhinoApp.WriteLine("Calrero: " + Status);
            }
            else
            {
                Result = res;
                ResultOptions = opt;
                ResultPlane = plane;
                ResultElevation = elevation;
                LastElapsedMs = res.ElapsedMs;
                // The selection is reset before the preview is built, because the old indices may
                // not exist in the new result.
                SetSelection(-1, -1, false);
                Preview = PreviewBuilder.Build(this);
                Status = Summary();
                RhinoApp.WriteLine("Calrero: " + Status);
                int shown = 0;
                foreach (var line in ReportLines())
                {
                    // Prints at most 13 report lines; the post-increment makes the 14th line print
                    // "..." and stop.
                    if (shown++ > 12) { RhinoApp.WriteLine("  ..."); break; }
                    RhinoApp.WriteLine("  " + line);
                }
            }
            Redraw();
            RaiseChanged();
        }

        public void CancelFit()
        {
            // The source is taken out of _cts before cancelling, so a second call does not cancel
            // it again; exceptions from Cancel are ignored.
            var cts = _cts;
            _cts = null;
            if (cts != null)
            {
                try { cts.Cancel(); } catch { }
            }
            // If a fit is running, the generation is bumped and the state is reset at once,
            // without waiting for the worker; its eventual completion is then ignored.
            if (IsRunning)
            {
                _generation++;
                IsRunning = false;
                StatusBar.HideProgressMeter();
                UnhookEscape();
                LastRunCancelled = true;
                Status = "Fit cancelled.";
                RaiseChanged();
            }
        }

        /// <summary>Blocking fit (for python/script): runs, services the event loop (Escape cancels),
        /// returns false if cancelled or failed.</summary>
        public bool FitBlocking()
        {
            var before = Result;
            StartFit();
            bool esc = false;
            // Uses its own Escape handler in addition to HookEscape's, so Escape also ends the
            // wait loop.
            EventHandler h = (s, e) => esc = true;
            RhinoApp.EscapeKeyPressed += h;
            try
            {
                // If StartFit refused to start, IsRunning is already false and the loop is
                // skipped. RhinoApp.Wait processes pending UI work, including the queued
                // OnCompleted that clears IsRunning.
                while (IsRunning)
                {
                    RhinoApp.Wait();
                    if (esc) { CancelFit(); break; }
                }
            }
            finally { RhinoApp.EscapeKeyPressed -= h; }
            // A previous Result survives a failed, refused or cancelled run, so success needs a
            // new Result from this run.
            return Result != null && Result != before && !LastRunCancelled;
        }

        private void HookEscape()
        {
            if (_escapeHandler != null) return;
            _escapeHandler = (s, e) =>
            {
                // Only cancels while a fit is running, so a late Escape event does nothing.
                if (IsRunning) CancelFit();
            };
            RhinoApp.EscapeKeyPressed += _escapeHandler;
        }

        private void UnhookEscape()
        {
            if (_escapeHandler == null) return;
            RhinoApp.EscapeKeyPressed -= _escapeHandler;
            _escapeHandler = null;
        }

        public void ClearPreview(bool redraw = true)
        {
            // Points and plane are kept; only the fit result, its options, the preview and the
            // selection are discarded.
            Result = null;
            ResultOptions = null;
            Preview = null;
            SetSelection(-1, -1, false);
            if (redraw) { Redraw(); RaiseChanged(); }
        }

        /// <summary>Select curve/segment and compute the worst point of that segment.</summary>
        public void SetSelection(int curve, int segment, bool redraw = true)
        {
            SelectedCurve = curve;
            SelectedSegment = segment;
            SelectedWorstPoint = Point3d.Unset;
            SelectedWorstFoot = Point3d.Unset;
            SelectedWorstMm = 0;
            // A segment index that matches no point leaves the worst-point fields Unset.
            if (Result != null && curve >= 0 && curve < Result.Curves.Count && segment >= 0)
            {
                var fc = Result.Curves[curve];
                int worstK = -1;
                // Starts at -1, so a point with zero deviation can still become the worst point.
                double worst = -1;
                // k runs over the curve's fit points; PointOrder maps k to an index in Points, and
                // the loop stops at the shorter of the two arrays.
                for (int k = 0; k < fc.PointOrder.Length && k < fc.NearestSegment.Length; k++)
                {
                    if (fc.NearestSegment[k] != segment) continue;
                    var st = fc.Status[k];
                    // Only Fitted and OverTolerance points count toward the worst point, as they do
                    // toward the segment's MaxDeviation.
                    if (st != PointStatus.Fitted && st != PointStatus.OverTolerance) continue;
                    double d = fc.Deviation[k];
                    if (d > worst) { worst = d; worstK = k; }
                }
                // The index check guards against Points having changed since the fit.
                if (worstK >= 0 && fc.PointOrder[worstK] < Points.Count)
                {
                    SelectedWorstPoint = Points[fc.PointOrder[worstK]];
                    // Foot holds the fit-space position in millimetres, mapped back to model
                    // coordinates with the plane and elevation stored at fit time.
                    SelectedWorstFoot = RhinoCurveBuilder.ToDoc(fc.Foot[worstK], ResultPlane, ToDoc, ResultElevation);
                    SelectedWorstMm = worst;
                }
            }
            if (redraw) Redraw();
        }

        public void RebuildPreview()
        {
            // Rebuilds the drawing from the existing result without refitting, for example after
            // display options change.
            if (Result != null) Preview = PreviewBuilder.Build(this);
            Redraw();
            RaiseChanged();
        }

        public void Redraw()
        {
            Doc?.Views.Redraw();
        }

        public void SaveSettings()
        {
            SettingsStore.SaveFitOptions(Options);
            SettingsStore.SaveDisplay(Display);
        }

        // ----- summary / report -----
        public string Summary()
        {
            if (Result == null) return "";
            int segs = 0, lines = 0, corners = 0;
            foreach (var c in Result.Curves)
            {
                segs += c.Segments.Count;
                lines += c.LineCount;
                corners += c.Corners.Count;
            }
            var sb = new StringBuilder();
            sb.Append(Result.Curves.Count).Append(Result.Curves.Count == 1 ? " curve, " : " curves, ");
            // The arc count is derived as segments minus lines. For example, 7 segments with 3
            // lines gives "7 segments (3 lines, 4 arcs)".
            sb.Append(segs).Append(" segments (").Append(lines).Append(" lines, ")
              .Append(segs - lines).Append(" arcs), ");
            sb.Append(corners).Append(corners == 1 ? " corner, " : " corners, ");
            sb.Append("max deviation ").Append(FormatLength(Result.MaxDeviation, 3));
            int over = Result.PointsOverTolerance;
            sb.Append(over == 0 ? ", within tolerance" : ", " + over + " point(s) over tolerance");
            // ElapsedMs is shown in seconds with one decimal, for example 1234 ms becomes "1.2
            // s.".
            sb.Append(string.Format(CultureInfo.InvariantCulture, ", {0:F1} s.", LastElapsedMs / 1000.0));
            return sb.ToString();
        }

        /// <summary>Structured report lines: warnings/errors prefixed with SEVERITY: ...,
        /// then notes (for a dialog / script).</summary>
        public IEnumerable<string> ReportLines()
        {
            // Lazy iterator: nothing is produced until enumerated, and an empty sequence comes out
            // when there is no result.
            if (Result == null) yield break;
            foreach (var m in Result.Messages)
                if (m.Severity != MessageSeverity.Info) yield return m.Severity + ": " + m.Text;
            // Curves are numbered from 1 in the text; each curve's non-info messages follow its
            // line, indented, and result-level info messages come last.
            for (int ci = 0; ci < Result.Curves.Count; ci++)
            {
                var fc = Result.Curves[ci];
                yield return string.Format(CultureInfo.InvariantCulture,
                    "Curve {0}: {1} lines, {2} arcs, {3} corners, {4}, max dev {5} (rms {6}), {7}{8}",
                    ci + 1, fc.LineCount, fc.ArcCount, fc.Corners.Count,
                    fc.Closed ? "closed" : "open",
                    FormatLength(fc.MaxDeviation, 3), FormatLength(fc.RmsDeviation, 3),
                    fc.WithinTolerance ? "within tolerance" : fc.PointsOverTolerance + " point(s) over tolerance",
                    fc.NoInflection ? "" : ", inflection allowed");
                foreach (var m in fc.Messages)
                    if (m.Severity != MessageSeverity.Info)
                        yield return "  " + m.Severity + ": " + m.Text;
            }
            foreach (var m in Result.Messages)
                if (m.Severity == MessageSeverity.Info)
                    yield return m.Text;
        }

        // ======================================================================
        // Apply.
        /// <returns>Number of created curve objects.</returns>
        public int Apply()
        {
            var doc = Doc;
            // Returns 0 without touching the document when there is no preview or no curves.
            if (doc == null || Preview == null || Preview.Curves.Count == 0) return 0;
            // Everything added here is one undo step; the finally block closes the record even if
            // adding a curve throws.
            uint undo = doc.BeginUndoRecord("Calrero");
            int created = 0;
            try
            {
                for (int ci = 0; ci < Preview.Curves.Count; ci++)
                {
                    var attr = MakeAttributes(doc, ci);
                    // Exploded mode adds each preview segment of curve ci as its own object;
                    // otherwise the whole curve is added as one object. Either way, only additions
                    // that return a non-empty id are counted.
                    if (OutputMode == OutputMode.Exploded)
                    {
                        foreach (var ps in Preview.Segments)
                        {
                            if (ps.CurveIndex != ci) continue;
                            // Geometry is duplicated so the document gets its own copies, separate
                            // from the preview's curves.
                            if (doc.Objects.AddCurve(ps.Geometry.DuplicateCurve(), attr) != Guid.Empty) created++;
                        }
                    }
                    else
                    {
                        if (doc.Objects.AddCurve(Preview.Curves[ci].DuplicateCurve(), attr) != Guid.Empty) created++;
                    }
                }
            }
            finally
            {
                if (undo != 0) doc.EndUndoRecord(undo);
            }
            SettingsStore.SaveFitOptions(Options);
            // The auto-refit setting is read back from the store and saved unchanged, since this
            // session does not hold it.
            SettingsStore.SaveModes(PlaneMode, OutputMode, SettingsStore.LoadAutoRefit());
            Status = "Added " + created + " curve object(s) on layer 'Calrero'.";
            RhinoApp.WriteLine("Calrero: " + Status);
            // The preview is cleared so the same result cannot be applied twice.
            ClearPreview(false);
            Redraw();
            RaiseChanged();
            return created;
        }

        private ObjectAttributes MakeAttributes(RhinoDoc doc, int curveIndex)
        {
            var attr = doc.CreateDefaultAttributes();
            // Looked up for each curve; the first call creates the layer, so later calls find it.
            // If creating it fails, the default layer from CreateDefaultAttributes is kept.
            int layer = doc.Layers.FindByFullPath("Calrero", -1);
            if (layer < 0)
            {
                var ly = new Layer { Name = "Calrero", Color = System.Drawing.Color.FromArgb(0, 90, 200) };
                layer = doc.Layers.Add(ly);
            }
            if (layer >= 0) attr.LayerIndex = layer;
            var inv = CultureInfo.InvariantCulture;
            // Prefers the options the result was fitted with, so the stored metadata describes the
            // fit even if Options was edited afterwards.
            var opt = ResultOptions ?? Options;
            // Metadata goes into user strings with invariant formatting, so the values can be read
            // back regardless of the machine's locale.
            attr.SetUserString("calrero:version", typeof(CalreroPlugin).Assembly.GetName().Version.ToString(3));
            attr.SetUserString("calrero:tolerance_mm", opt.Tolerance.ToString(inv));
            attr.SetUserString("calrero:cornerAngle_deg", opt.CornerAngleDeg.ToString(inv));
            attr.SetUserString("calrero:minRadius_mm", opt.MinRadius.ToString(inv));
            attr.SetUserString("calrero:lineRadius_mm", opt.LineRadius.ToString(inv));
            attr.SetUserString("calrero:sideRule", opt.SideRule.ToString());
            if (Result != null && curveIndex < Result.Curves.Count)
            {
                var fc = Result.Curves[curveIndex];
                attr.SetUserString("calrero:maxDeviation_mm", fc.MaxDeviation.ToString("F4", inv));
                attr.SetUserString("calrero:rmsDeviation_mm", fc.RmsDeviation.ToString("F4", inv));
                attr.SetUserString("calrero:segments", fc.Segments.Count.ToString(inv));
                attr.SetUserString("calrero:corners", fc.Corners.Count.ToString(inv));
                attr.SetUserString("calrero:withinTolerance", fc.WithinTolerance ? "yes" : "no");
                attr.SetUserString("calrero:points", fc.PointOrder.Length.ToString(inv));
            }
            return attr;
        }

        /// <summary>Select the source point objects of all fit points matching the predicate.
        /// Returns the number of selected objects.</summary>
        public int SelectPoints(Func<PointStatus, bool> predicate)
        {
            var doc = Doc;
            if (doc == null || Result == null) return 0;
            // The previous selection is cleared first, so afterwards only the matching source
            // objects are selected.
            doc.Objects.UnselectAll();
            var done = new HashSet<Guid>();
            int n = 0;
            // InputStatus is indexed like Points and SourceIds; cloud points (empty id) are
            // skipped, and several points from the same object select it only once.
            for (int i = 0; i < Result.InputStatus.Length && i < SourceIds.Count; i++)
            {
                if (!predicate(Result.InputStatus[i])) continue;
                Guid id = SourceIds[i];
                if (id == Guid.Empty || !done.Add(id)) continue;
                // Counts only the objects that were actually selected.
                if (doc.Objects.Select(id)) n++;
            }
            doc.Views.Redraw();
            return n;
        }

        public void RaiseChanged()
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            // Cancelling bumps the generation, so a running worker's completion does nothing after
            // disposal.
            CancelFit();
            _conduit.Enabled = false;
        }
    }

    public sealed class PreviewSegment
    {
        public int CurveIndex;
        public int SegmentIndex;
        public Curve Geometry;
        public FittedSegment Source;
        /// <summary>
        /// Requires Source to be set.
        /// </summary>
        public bool IsArc => Source.Kind == SegmentKind.Arc;
    }

    public sealed class PreviewData
    {
        public double WorstDeviationMm;
        /// <summary>
        /// Diagonal and CombHeight are in model units, while the deviation and curvature values are
        /// in millimetres, as each field is labelled.
        /// </summary>
        public double Diagonal;      // model units
        public double CombHeight;    // model units
        public double MaxCurvature;  // 1/mm

        public List<Curve> Curves = new List<Curve>();
        public List<bool> Closed = new List<bool>();
        public List<PreviewSegment> Segments = new List<PreviewSegment>();

        public PointCloud Cloud = new PointCloud();
        public List<Point3d> OverTolerance = new List<Point3d>();
        public List<Point3d> Excluded = new List<Point3d>();
        public List<Point3d> Outliers = new List<Point3d>();
        public List<Point3d> Corners = new List<Point3d>();

        /// <summary>
        /// One list per legend bucket; the array slots start null by the language's default, so
        /// each list has to be created before use.
        /// </summary>
        public List<Line>[] Whiskers = new List<Line>[Palette.BucketCount];

        public List<Line> CombCcw = new List<Line>();
        public List<Line> CombCw = new List<Line>();
        public List<Polyline> CombEnvelopes = new List<Polyline>();

        public List<KeyValuePair<Point3d, string>> RadiusLabels = new List<KeyValuePair<Point3d, string>>();
        public List<Polyline> Chains = new List<Polyline>();
        public Point3d WorstPoint = Point3d.Unset;
        public BoundingBox Bounds = BoundingBox.Empty;
        public List<string> Legend = new List<string>();
    }
}
