/*
 * Hosts the Calrero fitting controls in a dockable Rhino panel and ties them to one FitSession at
 * a time, looked up by document serial number. Changes flow two ways. Control events copy values
 * into the session's FitOptions and DisplayOptions, save them through SettingsStore, and either
 * start a delayed refit or rebuild the preview. The session's Changed event calls Refresh, which
 * copies session state back into the controls. The _updating flag keeps those two directions from
 * feeding each other. A new result is detected by reference and turned into the summary,
 * histogram, segment table and point counts.
 */
using Calrero.Core.Pipeline;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Calrero.UI
{
    /// <summary>
    /// Dockable panel: select points, adjust options, fit live, inspect the result, add it to the
    /// document. The panel is bound to the active document's <see cref="FitSession"/> and rebinds as
    /// the user switches documents.
    /// </summary>
    [Guid("5A0D6C2E-3B7F-4D1A-9E8C-7F6B5A4D3C2E")]
    public class CalreroPanel : Panel, IPanel
    {
        /// <summary>
        /// The session currently bound, or null when no document is available; every handler
        /// returns early on null.
        /// </summary>
        private FitSession _session;
        /// <summary>
        /// True while Refresh is writing into controls, so the ValueChanged, CheckedChanged and
        /// SelectionChanged handlers it triggers do not write the same values back into the
        /// session.
        /// </summary>
        private bool _updating;
        /// <summary>
        /// Cleared on every rebind so the first Refresh for a new session fills the option controls
        /// even if a fit is already running.
        /// </summary>
        private bool _optionsShown;          // controls populated from the session at least once
        /// <summary>
        /// Compared by reference with the session's Result in Refresh; FillResult runs only when
        /// the two objects differ.
        /// </summary>
        private FitResult _shownResult;      // result the table and histogram currently display

        /// <summary>
        /// One-shot debounce timer: OptionChanged restarts it on each edit, and the Elapsed handler
        /// stops it before fitting, so a fit starts 0.45 s after the last change.
        /// </summary>
        private readonly UITimer _refitTimer = new UITimer { Interval = 0.45 };
        /// <summary>
        /// Backing list for the segment grid; FillResult replaces it with a new list and reassigns
        /// the grid's DataStore.
        /// </summary>
        private List<SegmentRow> _rows = new List<SegmentRow>();

        // ---------------------------------------------------------- Controls

        private readonly Button _btnSelect = new Button { Text = "Select points..." };
        private readonly Button _btnFit = new Button { Text = "Fit" };
        private readonly Button _btnCancel = new Button { Text = "Cancel" };
        private readonly Button _btnApply = new Button { Text = "Add to document" };
        private readonly Button _btnClear = new Button { Text = "Clear preview" };
        private readonly Button _btnLicense = new Button { Text = "Licence..." };
        private readonly Label _lblPoints = new Label { Text = "No points selected." };
        private readonly Label _lblStatus = new Label { Wrap = WrapMode.Word };
        /// <summary>
        /// Progress runs 0 to 1000 so Refresh can scale the session's 0 to 1 progress by 1000 and
        /// still show tenths of a percent.
        /// </summary>
        private readonly ProgressBar _progress = new ProgressBar { MinValue = 0, MaxValue = 1000 };

        /// <summary>
        /// Lengths typed here are in document units; OptionChanged multiplies them by ToMm before
        /// storing them in the session options.
        /// </summary>
        private readonly NumericStepper _numTol = Stepper(1e-6, 1e9, 0.5, 3);
        /// <summary>
        /// The corner angle is in degrees and is passed through without unit conversion.
        /// </summary>
        private readonly NumericStepper _numCornerAngle = Stepper(1.0, 179.0, 5.0, 1);
        private readonly NumericStepper _numMinRadius = Stepper(0.0, 1e9, 1.0, 3);
        private readonly NumericStepper _numLineRadius = Stepper(1e-6, 1e12, 1000.0, 3);
        private readonly NumericStepper _numMaxGap = Stepper(0.0, 1e9, 10.0, 3);
        /// <summary>
        /// The item order has to match the SideRule enum, because the selected index is cast
        /// straight to SideRule and back.
        /// </summary>
        private readonly DropDown _ddSide = new DropDown
        {
            DataStore = new[] { "Auto (warn on inflection)", "Strict (no inflection)", "Off" },
            ToolTip = "Curvature on one side only between two corners. Auto: allowed when the scan really bends both ways, "
                + "with a warning. Strict: never, the run fails instead. Off: no rule."
        };
        /// <summary>
        /// Index order has to match ClosedMode, for the same index-to-enum cast.
        /// </summary>
        private readonly DropDown _ddClosed = new DropDown { DataStore = new[] { "Auto", "Open", "Closed" } };
        /// <summary>
        /// Index order has to match PlaneMode; RestoreDefaults resets this to WorldXY, which the
        /// dropdown shows as its first item.
        /// </summary>
        private readonly DropDown _ddPlane = new DropDown { DataStore = new[] { "World XY", "CPlane", "Best fit" } };
        private readonly DropDown _ddOutput = new DropDown { DataStore = new[] { "One PolyCurve per contour", "Exploded lines and arcs" } };
        private readonly CheckBox _chkOutliers = new CheckBox { Text = "Ignore isolated points and outliers" };
        private readonly CheckBox _chkAutoRefit = new CheckBox { Text = "Refit automatically when an option changes" };
        private readonly Button _btnDefaults = new Button { Text = "Defaults" };
        private readonly Label _lblUnitTol = new Label();
        private readonly Label _lblUnitMinR = new Label();
        private readonly Label _lblUnitLineR = new Label();
        private readonly Label _lblUnitGap = new Label();

        private readonly CheckBox _chkCurves = new CheckBox { Text = "Fitted curves" };
        private readonly CheckBox _chkArcSign = new CheckBox { Text = "Colour arcs by turning direction" };
        private readonly CheckBox _chkPoints = new CheckBox { Text = "Points coloured by deviation" };
        private readonly CheckBox _chkWhiskers = new CheckBox { Text = "Deviation whiskers" };
        private readonly CheckBox _chkOver = new CheckBox { Text = "Points over tolerance" };
        private readonly CheckBox _chkExcluded = new CheckBox { Text = "Unfitted points (runs too short)" };
        private readonly CheckBox _chkOutliersDisp = new CheckBox { Text = "Ignored points (outliers)" };
        private readonly CheckBox _chkCorners = new CheckBox { Text = "Sharp corners" };
        private readonly CheckBox _chkComb = new CheckBox { Text = "Curvature comb" };
        private readonly CheckBox _chkRadius = new CheckBox { Text = "Radius labels on arcs" };
        private readonly CheckBox _chkChain = new CheckBox { Text = "Ordered point chain" };
        private readonly CheckBox _chkLegend = new CheckBox { Text = "Legend" };
        private readonly CheckBox _chkWorst = new CheckBox { Text = "Worst deviation label" };
        /// <summary>
        /// Slider ranges match the clamps Refresh applies when it loads DisplayOptions values.
        /// </summary>
        private readonly Slider _sldPointSize = new Slider { MinValue = 1, MaxValue = 8, Value = 3, TickFrequency = 1 };
        private readonly Slider _sldWhisker = new Slider { MinValue = 1, MaxValue = 100, Value = 20, TickFrequency = 10 };
        /// <summary>
        /// Comb height slider is logarithmic: CombScaleFromSlider maps 0, 20 and 40 to 0.1, 1 and
        /// 10 times the default.
        /// </summary>
        private readonly Slider _sldCombScale = new Slider { MinValue = 0, MaxValue = 40, Value = 20, TickFrequency = 10 };
        private readonly Slider _sldCombDensity = new Slider { MinValue = 1, MaxValue = 10, Value = 3, TickFrequency = 1 };
        private readonly Label _lblPointSize = new Label();
        private readonly Label _lblWhisker = new Label();
        private readonly Label _lblCombScale = new Label();
        private readonly Label _lblCombDensity = new Label();

        private readonly Label _lblSummary = new Label { Wrap = WrapMode.Word, Text = "No fit yet." };
        private readonly HistogramControl _hist = new HistogramControl();
        private readonly GridView _grid = new GridView { Height = 170, AllowMultipleSelection = false, ShowHeader = true };
        private readonly TextArea _txtMessages = new TextArea { ReadOnly = true, Wrap = true, Height = 80 };
        private readonly Label _lblExcluded = new Label { Wrap = WrapMode.Word };
        private readonly Button _btnSelectOver = new Button { Text = "Select points over tolerance" };
        private readonly Button _btnSelectExcluded = new Button { Text = "Select excluded / ignored points" };

        /// <summary>
        /// The panel's identifier is the GUID from the class attribute, read back through
        /// reflection.
        /// </summary>
        public static Guid PanelId => typeof(CalreroPanel).GUID;

        /// <summary>
        /// Builds the controls, wires their events, and binds to the session of the document the
        /// panel was created for.
        /// </summary>
        public CalreroPanel(uint documentSerialNumber)
        {
            Padding = new Padding(0);
            BuildGrid();
            // The layout is stored in _layout inside the initializer, so FitContentWidth can
            // resize it once the first SizeChanged arrives.
            Content = new Scrollable
            {
                Border = BorderType.None,
                ExpandContentWidth = true,
                ExpandContentHeight = false,
                Content = _layout = BuildLayout()
            };
            // Keeps the scrollable content as wide as the panel, so word-wrapped labels wrap at
            // the visible width instead of growing sideways.
            SizeChanged += (s, e) => FitContentWidth();
            WireEvents();

            // Fires only after the debounce delay. A session that has lost its points or been
            // unbound in the meantime is skipped.
            _refitTimer.Elapsed += (s, e) =>
            {
                // Stopped first so the timer fires once per arming rather than repeating.
                _refitTimer.Stop();
                if (_session != null && _session.HasPoints)
                {
                    _session.StartFit();
                }
            };

            // Bind runs the first Refresh, which fills every control from the session.
            Bind(CalreroPlugin.Instance.GetSession(documentSerialNumber));
        }

        /// <summary>
        /// Shared NumericStepper factory; MaximumDecimalPlaces 6 lets typed values keep more digits
        /// than DecimalPlaces displays.
        /// </summary>
        private static NumericStepper Stepper(double min, double max, double increment, int decimals = 3)
        {
            return new NumericStepper
            {
                MinValue = min, MaxValue = max, Increment = increment,
                DecimalPlaces = decimals, MaximumDecimalPlaces = 6, Width = 110
            };
        }

        /// <summary>Width kept free for the vertical scroll bar.</summary>
        private const int ScrollBarAllowance = 20;

        /// <summary>
        /// Gives the scrollable content an explicit width that follows the panel's width.
        /// </summary>
        private void FitContentWidth()
        {
            // Example: a client width of 300 gives a layout width of 280. A width of 130 gives
            // 110, which is below 120, so the layout keeps its old width.
            int w = ClientSize.Width - ScrollBarAllowance;
            // Assigning only when the width differs avoids a relayout on every SizeChanged that
            // leaves the width unchanged.
            if (w >= 120 && _layout != null && _layout.Width != w)
            {
                _layout.Width = w;
            }
        }

        /// <summary>
        /// Root of the scrollable content, assigned once in the constructor.
        /// </summary>
        private StackLayout _layout;

        /// <summary>
        /// Builds the four sections (actions, fit options, collapsible display settings, result) as
        /// one vertical stack stretched to the panel width.
        /// </summary>
        private StackLayout BuildLayout()
        {
            // ---- Top buttons
            TableLayout buttons = new TableLayout
            {
                Spacing = new Size(6, 4),
                Rows =
                {
                    new TableRow(new TableCell(_btnSelect, true), new TableCell(_btnFit, false), new TableCell(_btnCancel, false)),
                    new TableRow(new TableCell(_lblPoints, true)),
                    new TableRow(new TableCell(_progress, true)),
                    new TableRow(new TableCell(_lblStatus, true)),
                    new TableRow(new TableCell(_btnApply, true), new TableCell(_btnClear, false)),
                    new TableRow(new TableCell(_btnLicense, true))
                }
            };

            // ---- Options
            Tip(_numTol, "Largest allowed distance between any scanned point and the fitted curve.");
            Tip(_numCornerAngle, "Smallest turn that may become a corner.");
            Tip(_numMinRadius, "Smallest radius the fit may use. Where the scan is rounder than this, a sharp corner is made when "
                + "the turn is at least the corner angle, otherwise an arc of exactly this radius; the points that do not fit "
                + "are reported over tolerance (red).");
            Tip(_numLineRadius, "Arcs flatter than this radius become straight lines when a line still fits within the "
                + "tolerance. When the line does not fit the arc is kept and the report says how far a line would be off.");
            Tip(_numMaxGap, "Chain ends closer than this are bridged (gaps) or closed (loops).");

            TableLayout numbers = new TableLayout
            {
                Spacing = new Size(6, 4),
                Rows =
                {
                    Row("Tolerance", _numTol, _lblUnitTol),
                    Row("Corner angle", _numCornerAngle, new Label { Text = "deg" }),
                    Row("Min radius", _numMinRadius, _lblUnitMinR),
                    Row("Line radius", _numLineRadius, _lblUnitLineR),
                    Row("Max gap", _numMaxGap, _lblUnitGap),
                    Row("Curvature", _ddSide, null),
                    Row("Closed", _ddClosed, null),
                    Row("Plane", _ddPlane, null),
                    Row("Output", _ddOutput, null),
                    new TableRow(new TableCell(_chkOutliers, true), null, null),
                    new TableRow(new TableCell(_chkAutoRefit, true), null, null),
                    new TableRow(new TableCell(_btnDefaults, false), null, null)
                }
            };

            // ---- Display
            TableLayout display = new TableLayout
            {
                Spacing = new Size(6, 3),
                Rows =
                {
                    new TableRow(new TableCell(_chkCurves, true)),
                    new TableRow(new TableCell(_chkArcSign, true)),
                    new TableRow(new TableCell(_chkPoints, true)),
                    SliderLine("size", _sldPointSize, _lblPointSize),
                    new TableRow(new TableCell(_chkWhiskers, true)),
                    SliderLine("scale", _sldWhisker, _lblWhisker),
                    new TableRow(new TableCell(_chkComb, true)),
                    SliderLine("height", _sldCombScale, _lblCombScale),
                    SliderLine("density", _sldCombDensity, _lblCombDensity),
                    new TableRow(new TableCell(_chkRadius, true)),
                    new TableRow(new TableCell(_chkCorners, true)),
                    new TableRow(new TableCell(_chkOver, true)),
                    new TableRow(new TableCell(_chkExcluded, true)),
                    new TableRow(new TableCell(_chkOutliersDisp, true)),
                    new TableRow(new TableCell(_chkChain, true)),
                    new TableRow(new TableCell(_chkLegend, true)),
                    new TableRow(new TableCell(_chkWorst, true))
                }
            };

            // ---- Result
            StackLayout result = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 4,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    _lblSummary,
                    new Label { Text = "Deviation of the fitted points (fraction of the tolerance)", Wrap = WrapMode.Word },
                    _hist,
                    new Label { Text = "Segments (select a row to highlight it, double-click to zoom)", Wrap = WrapMode.Word },
                    _grid,
                    new Label { Text = "Messages" },
                    _txtMessages,
                    _lblExcluded,
                    _btnSelectOver,
                    _btnSelectExcluded
                }
            };

            // The display section sits in an Expander so it can be collapsed; the other sections
            // are always shown.
            StackLayout root = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 8,
                Padding = new Padding(8),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    new GroupBox { Text = "Calrero", Content = buttons, Padding = 6 },
                    new GroupBox { Text = "Fit options", Content = numbers, Padding = 6 },
                    new Expander
                    {
                        Header = new Label { Text = "Display", Font = SystemFonts.Bold() },
                        Expanded = true,
                        Content = new Panel { Content = display, Padding = new Padding(6, 4) }
                    },
                    new GroupBox { Text = "Result", Content = result, Padding = 6 }
                }
            };

            return root;
        }

        /// <summary>
        /// Builds a three-column row of caption, control and unit. A missing unit becomes an empty
        /// label so every row has the same number of cells and the columns line up.
        /// </summary>
        private static TableRow Row(string label, Control control, Control unit = null)
        {
            return new TableRow(
                new TableCell(new Label { Text = label, VerticalAlignment = VerticalAlignment.Center }, false),
                new TableCell(control, true),
                new TableCell(unit ?? new Label(), false));
        }

        /// <summary>
        /// Builds an indented row of right-aligned caption, stretching slider and value label,
        /// nested in its own table so it does not disturb the outer columns.
        /// </summary>
        private static TableRow SliderLine(string caption, Slider slider, Label value)
        {
            // A fixed width keeps the slider from shifting when the value text changes length,
            // such as from "x9" to "x10".
            value.Width = 40;
            return new TableRow(
                new TableCell(new TableLayout
                {
                    Spacing = new Size(4, 0),
                    Rows =
                    {
                        new TableRow(
                            new TableCell(new Label { Text = caption, Width = 52, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center }, false),
                            new TableCell(slider, true),
                            new TableCell(value, false))
                    }
                }, true));
        }

        /// <summary>Sets the tool tip of a single control.</summary>
        private static void Tip(Control c, string text)
        {
            c.ToolTip = text;
        }

        /// <summary>
        /// Defines read-only text columns bound through delegates to SegmentRow's preformatted
        /// strings.
        /// </summary>
        private void BuildGrid()
        {
            // Local helper that adds one column bound to a string getter of SegmentRow.
            void Col(string header, Func<SegmentRow, string> get, int width)
            {
                _grid.Columns.Add(new GridColumn
                {
                    HeaderText = header,
                    Editable = false,
                    Width = width,
                    DataCell = new TextBoxCell { Binding = Binding.Delegate<SegmentRow, string>(get) }
                });
            }

            // Shows a one-based curve.segment label such as "2.3"; FillResult stores the one-based
            // strings and keeps the zero-based indices separately for selection.
            Col("Seg", r => r.Curve + "." + r.Index, 42);
            Col("Kind", r => r.Kind, 56);
            Col("Length", r => r.Length, 62);
            Col("Radius", r => r.Radius, 68);
            Col("Sweep", r => r.Sweep, 52);
            Col("Pts", r => r.Points, 40);
            Col("Max", r => r.MaxDev, 54);
            Col("RMS", r => r.Rms, 48);
            // The grid holds this list instance, so FillResult must reassign DataStore after
            // building a new list.
            _grid.DataStore = _rows;
        }

        private void WireEvents()
        {
            // Point selection is delegated to a Rhino command run by script.
            _btnSelect.Click += delegate { RhinoApp.RunScript("_CalreroSelect", false); };

            // Stopping the debounce timer first keeps a pending automatic refit from starting a
            // second fit right after this one.
            _btnFit.Click += delegate
            {
                _refitTimer.Stop();
                _session?.StartFit();
            };
            // Stopping the timer keeps a pending automatic refit from starting a new fit right
            // after the cancel.
            _btnCancel.Click += delegate
            {
                _refitTimer.Stop();
                _session?.CancelFit();
            };
            _btnApply.Click += delegate { _session?.Apply(); };
            _btnClear.Click += delegate { _session?.ClearPreview(true); };
            _btnLicense.Click += delegate { Licensing.LicenseDialog.Show(); };
            _btnDefaults.Click += delegate { RestoreDefaults(); };
            // The session's SelectPoints takes a predicate over PointStatus; with no session the
            // count is null and Report prints nothing.
            _btnSelectOver.Click += delegate
            {
                Report(_session?.SelectPoints(st => st == PointStatus.OverTolerance), "over tolerance");
            };
            _btnSelectExcluded.Click += delegate
            {
                // Selects every status other than Fitted and OverTolerance, which is the same set
                // FillResult counts when enabling this button.
                Report(_session?.SelectPoints(st => st != PointStatus.Fitted && st != PointStatus.OverTolerance), "excluded or ignored");
            };

            // Fitting options
            foreach (NumericStepper n in new[] { _numTol, _numCornerAngle, _numMinRadius, _numLineRadius, _numMaxGap })
            {
                // Any numeric option change saves options and, if auto refit is on, arms the
                // debounced refit.
                n.ValueChanged += delegate { OptionChanged(); };
            }
            foreach (DropDown d in new[] { _ddSide, _ddClosed, _ddPlane })
            {
                d.SelectedIndexChanged += delegate { OptionChanged(); };
            }
            // The output mode and the auto refit switch are saved but do not arm a refit.
            _ddOutput.SelectedIndexChanged += delegate { OptionChanged(refit: false); };
            _chkOutliers.CheckedChanged += delegate { OptionChanged(); };
            _chkAutoRefit.CheckedChanged += delegate { OptionChanged(refit: false); };

            // Display
            foreach (CheckBox c in new[] { _chkCurves, _chkArcSign, _chkPoints, _chkWhiskers, _chkOver, _chkExcluded, _chkOutliersDisp,
                                           _chkCorners, _chkComb, _chkRadius, _chkChain, _chkLegend, _chkWorst })
            {
                // Display changes only rebuild the preview from the existing result; they never
                // refit.
                c.CheckedChanged += delegate { DisplayChanged(); };
            }
            foreach (Slider s in new[] { _sldPointSize, _sldWhisker, _sldCombScale, _sldCombDensity })
            {
                s.ValueChanged += delegate { DisplayChanged(); };
            }

            // Rows
            _grid.SelectionChanged += delegate { OnRowSelected(); };
            // Zooms to the segment in the row that is currently selected.
            _grid.CellDoubleClick += delegate { ZoomToSelected(); };
        }

        /// <summary>Tells the user how many point objects a selection action touched.</summary>
        private static void Report(int? count, string what)
        {
            // A null count means no session was bound when the selection was requested.
            if (count == null)
            {
                return;
            }
            RhinoApp.WriteLine("Calrero: {0} point object(s) {1} selected.", count.Value, what);
        }

        /// <summary>
        /// Switches the panel to another session. Binding the same instance again only refreshes.
        /// </summary>
        private void Bind(FitSession session)
        {
            // The same session object was rebound, so there is no event to move and no shown state
            // to reset.
            if (ReferenceEquals(_session, session))
            {
                Refresh();
                return;
            }
            // Unsubscribing from the old session stops its Changed events from refreshing this
            // panel after the switch.
            if (_session != null)
            {
                _session.Changed -= OnSessionChanged;
            }
            _session = session;
            // Resetting both makes the next Refresh repopulate every option control and compare
            // the result afresh.
            _shownResult = null;
            _optionsShown = false;
            if (_session != null)
            {
                _session.Changed += OnSessionChanged;
            }
            Refresh();
        }

        private void OnSessionChanged(object sender, EventArgs e)
        {
            Refresh();
        }

        /// <summary>
        /// Unit factors between document units and the millimetre values held in FitOptions; with
        /// no session both are 1, so values pass through unchanged.
        /// </summary>
        private double ToDoc => _session == null ? 1.0 : _session.ToDoc;
        private double ToMm => _session == null ? 1.0 : _session.ToMm;

        // ---------------------------------------------------------- Options -> session

        private void OptionChanged(bool refit = true)
        {
            // Skipped while Refresh populates controls, since those writes raise the same change
            // events.
            if (_updating || _session == null)
            {
                return;
            }

            // Options are edited in place on the session's object instead of being replaced.
            FitOptions o = _session.Options;
            // Stepper values are in document units and are stored multiplied by ToMm. Example:
            // with ToMm of 10, a tolerance of 0.5 is stored as 5. Each length is clamped so that
            // tolerance and line radius stay positive and min radius and gap are never negative.
            o.Tolerance = Math.Max(1e-6, _numTol.Value * ToMm);
            o.CornerAngleDeg = _numCornerAngle.Value;
            o.MinRadius = Math.Max(0.0, _numMinRadius.Value * ToMm);
            o.LineRadius = Math.Max(1e-6, _numLineRadius.Value * ToMm);
            o.MaxGap = Math.Max(0.0, _numMaxGap.Value * ToMm);
            // Math.Max guards against SelectedIndex -1 (no selection), which would otherwise cast
            // to an undefined enum value.
            o.SideRule = (SideRule)Math.Max(0, _ddSide.SelectedIndex);
            o.Closed = (ClosedMode)Math.Max(0, _ddClosed.SelectedIndex);
            o.IgnoreOutliers = _chkOutliers.Checked == true;
            _session.PlaneMode = (PlaneMode)Math.Max(0, _ddPlane.SelectedIndex);
            _session.OutputMode = (OutputMode)Math.Max(0, _ddOutput.SelectedIndex);

            // Every change is saved at once, including those that do not trigger a refit.
            SettingsStore.SaveFitOptions(o);
            SettingsStore.SaveModes(_session.PlaneMode, _session.OutputMode, _chkAutoRefit.Checked == true);

            // Debounced, so typing a value does not fit once per keystroke. Re-arming is skipped when
            // auto refit is off or there is nothing yet to fit.
            if (refit && _chkAutoRefit.Checked == true && _session.HasPoints)
            {
                _refitTimer.Stop();
                _refitTimer.Start();
            }
            // Redraws the histogram against the new tolerance right away, even before a refit,
            // using the current result's deviations.
            UpdateHistogramTolerance();
        }

        /// <summary>
        /// Copies every display control into the session's DisplayOptions, saves them, refreshes
        /// the slider captions and rebuilds the preview without fitting again.
        /// </summary>
        private void DisplayChanged()
        {
            if (_updating || _session == null)
            {
                return;
            }

            DisplayOptions d = _session.Display;
            d.ShowCurves = _chkCurves.Checked == true;
            d.ColorArcsBySign = _chkArcSign.Checked == true;
            d.ShowPoints = _chkPoints.Checked == true;
            d.PointSize = _sldPointSize.Value;
            d.ShowWhiskers = _chkWhiskers.Checked == true;
            d.WhiskerScale = _sldWhisker.Value;
            d.ShowOverTolerance = _chkOver.Checked == true;
            d.ShowExcluded = _chkExcluded.Checked == true;
            d.ShowOutliers = _chkOutliersDisp.Checked == true;
            d.ShowCorners = _chkCorners.Checked == true;
            d.ShowCurvatureComb = _chkComb.Checked == true;
            // The comb slider position is converted to a logarithmic scale factor; the other
            // sliders are stored as raw values.
            d.CombScale = CombScaleFromSlider(_sldCombScale.Value);
            d.CombDensity = _sldCombDensity.Value;
            d.ShowRadiusLabels = _chkRadius.Checked == true;
            d.ShowChain = _chkChain.Checked == true;
            d.ShowLegend = _chkLegend.Checked == true;
            d.ShowWorst = _chkWorst.Checked == true;
            SettingsStore.SaveDisplay(d);
            UpdateSliderLabels();
            _session.RebuildPreview();
        }

        /// <summary>Sets every fit option back to its default and fits again.</summary>
        private void RestoreDefaults()
        {
            // With no session there are no options to reset.
            if (_session == null)
            {
                return;
            }

            // A fresh FitOptions supplies the defaults, and its fields are copied into the
            // session's existing object so anything holding that object sees the new values.
            FitOptions d = new FitOptions();
            FitOptions o = _session.Options;
            o.Tolerance = d.Tolerance;
            o.CornerAngleDeg = d.CornerAngleDeg;
            o.MinRadius = d.MinRadius;
            o.LineRadius = d.LineRadius;
            o.MaxGap = d.MaxGap;
            o.SideRule = d.SideRule;
            o.Closed = d.Closed;
            o.IgnoreOutliers = d.IgnoreOutliers;
            // The plane goes back to World XY and all display settings to their defaults. The
            // output mode and the auto refit switch are left as they are.
            _session.PlaneMode = PlaneMode.WorldXY;
            _session.Display = new DisplayOptions();

            SettingsStore.SaveFitOptions(o);
            SettingsStore.SaveDisplay(_session.Display);
            // Refresh runs under the _updating guard, so the controls update without their
            // handlers saving the options again.
            Refresh();
            // Fits again only if auto refit is on and points exist; otherwise the preview is just
            // redrawn with the reset display settings.
            if (_chkAutoRefit.Checked == true && _session.HasPoints)
            {
                _session.StartFit();
            }
            else
            {
                _session.RebuildPreview();
            }
        }
        /// <summary>
        /// Sends the selected row's zero-based curve and segment indices to the session so it can
        /// highlight that segment.
        /// </summary>
        private void OnRowSelected()
        {
            // Skipped during Refresh, when the grid's DataStore is being replaced.
            if (_updating || _session == null)
            {
                return;
            }
            int r = _grid.SelectedRow;
            // No selection or a stale index clears the highlight with -1, -1.
            if (r < 0 || r >= _rows.Count)
            {
                _session.SetSelection(-1, -1, true);
                return;
            }
            _session.SetSelection(_rows[r].CurveIndex, _rows[r].SegmentIndex, true);
        }

        /// <summary>
        /// Zooms the active view to the preview segment matching the selected row, padded so its
        /// surroundings stay visible.
        /// </summary>
        private void ZoomToSelected()
        {
            if (_session?.Preview == null)
            {
                return;
            }
            int r = _grid.SelectedRow;
            // Out-of-range rows do nothing; unlike OnRowSelected, there is nothing to clear here.
            if (r < 0 || r >= _rows.Count)
            {
                return;
            }

            SegmentRow row = _rows[r];
            // Linear search for the preview segment with the row's curve and segment indices; the
            // loop returns after the first match.
            foreach (PreviewSegment s in _session.Preview.Segments)
            {
                if (s.CurveIndex != row.CurveIndex || s.SegmentIndex != row.SegmentIndex)
                {
                    continue;
                }
                BoundingBox box = s.Geometry.GetBoundingBox(false);
                // Include the worst deviation marker so the zoom shows both curve and error.
                if (_session.SelectedWorstPoint.IsValid)
                {
                    box.Union(_session.SelectedWorstPoint);
                }
                // The padding is half the segment box's diagonal, but at least 1% of the whole
                // preview's diagonal. Example: a segment box diagonal of 10 in a preview of
                // diagonal 2000 gives max(5, 20) = 20.
                double pad = Math.Max(box.Diagonal.Length * 0.5, _session.Preview.Diagonal * 0.01);
                box.Inflate(pad);
                // Without a document or an active view there is nowhere to zoom.
                RhinoView view = _session.Doc?.Views.ActiveView;
                if (view == null)
                {
                    return;
                }
                view.ActiveViewport.ZoomBoundingBox(box);
                view.Redraw();
                return;
            }
        }

        // ---------------------------------------------------------- Session -> UI

        private void Refresh()
        {
            // A nested call from a handler fired during population is ignored.
            if (_updating)
            {
                return;
            }
            _updating = true;
            try
            {
                // A local copy keeps one session reference for the whole pass.
                FitSession s = _session;
                if (s == null)
                {
                    // The finally block still clears _updating on this early return.
                    _lblStatus.Text = "No document.";
                    return;
                }

                string unit = s.UnitName;
                _lblUnitTol.Text = unit;
                _lblUnitMinR.Text = unit;
                _lblUnitLineR.Text = unit;
                _lblUnitGap.Text = unit;

                // When ToMm is 100 or more, the length steppers show four decimals instead of
                // three.
                int decimals = s.ToMm >= 100.0 ? 4 : 3;
                foreach (NumericStepper n in new[] { _numTol, _numMinRadius, _numLineRadius, _numMaxGap })
                {
                    n.DecimalPlaces = decimals;
                }

                _lblPoints.Text = s.Points.Count <= 0
                    ? "No points selected."
                    : s.Points.Count + " points from " + s.SourceObjectCount + " object(s)" + (s.PlaneWarning != null ? "  (" + s.PlaneWarning + ")" : "");
                _lblStatus.Text = s.Status;
                // Clamped to 0..1 and scaled to the bar's 0..1000 range. Example: progress 0.4567
                // gives 457, and 1.2 gives 1000.
                _progress.Value = (int)Math.Round(Math.Max(0.0, Math.Min(1.0, s.Progress)) * 1000);

                // Fit needs points and no running fit. Apply also needs at least one preview
                // curve. Clear only needs a result.
                _btnFit.Enabled = s.HasPoints && !s.IsRunning;
                _btnCancel.Enabled = s.IsRunning;
                _btnApply.Enabled = s.HasResult && !s.IsRunning && s.Preview.Curves.Count > 0;
                _btnClear.Enabled = s.HasResult;

                // The chosen options do not change while a fit runs, so do not repopulate them then
                // (that only risks a partial, uncommitted edit being thrown away).
                if (s.IsRunning && _optionsShown)
                {
                    return;
                }
                // Reached either when no fit runs or on the first Refresh after a bind, so the
                // options are filled at least once per session.
                _optionsShown = true;

                FitOptions o = s.Options;
                SetValue(_numTol, o.Tolerance * s.ToDoc);
                SetValue(_numCornerAngle, o.CornerAngleDeg);
                SetValue(_numMinRadius, o.MinRadius * s.ToDoc);
                SetValue(_numLineRadius, o.LineRadius * s.ToDoc);
                SetValue(_numMaxGap, o.MaxGap * s.ToDoc);
                _ddSide.SelectedIndex = (int)o.SideRule;
                _ddClosed.SelectedIndex = (int)o.Closed;
                _ddPlane.SelectedIndex = (int)s.PlaneMode;
                _ddOutput.SelectedIndex = (int)s.OutputMode;
                _chkOutliers.Checked = o.IgnoreOutliers;
                // Auto refit comes from SettingsStore, not from the session.
                _chkAutoRefit.Checked = SettingsStore.LoadAutoRefit();

                DisplayOptions d = s.Display;
                _chkCurves.Checked = d.ShowCurves;
                _chkArcSign.Checked = d.ColorArcsBySign;
                _chkPoints.Checked = d.ShowPoints;
                _chkWhiskers.Checked = d.ShowWhiskers;
                _chkOver.Checked = d.ShowOverTolerance;
                _chkExcluded.Checked = d.ShowExcluded;
                _chkOutliersDisp.Checked = d.ShowOutliers;
                _chkCorners.Checked = d.ShowCorners;
                _chkComb.Checked = d.ShowCurvatureComb;
                _chkRadius.Checked = d.ShowRadiusLabels;
                _chkChain.Checked = d.ShowChain;
                _chkLegend.Checked = d.ShowLegend;
                _chkWorst.Checked = d.ShowWorst;
                // Stored display values are clamped into each slider's range before being
                // assigned.
                _sldPointSize.Value = Math.Max(1, Math.Min(8, d.PointSize));
                _sldWhisker.Value = (int)Math.Max(1, Math.Min(100, Math.Round(d.WhiskerScale)));
                _sldCombScale.Value = SliderFromCombScale(d.CombScale);
                _sldCombDensity.Value = Math.Max(1, Math.Min(10, d.CombDensity));
                UpdateSliderLabels();

                // Rebuilding the table only when the result object changes keeps the grid
                // selection through refreshes caused by progress or status.
                if (!ReferenceEquals(_shownResult, s.Result))
                {
                    _shownResult = s.Result;
                    FillResult();
                }
            }
            finally
            {
                _updating = false;
            }
        }

        /// <summary>Writes a value only when it actually changed, so the cursor does not jump while typing.</summary>
        private static void SetValue(NumericStepper n, double v)
        {
            // Non-finite values are skipped and the control keeps its current value.
            if (double.IsNaN(v) || double.IsInfinity(v))
            {
                return;
            }
            // Differences of 1e-12 or less count as unchanged, so the unit conversion's floating
            // point noise does not rewrite the field.
            if (Math.Abs(n.Value - v) > 1e-12)
            {
                n.Value = v;
            }
        }

        /// <summary>Comb height is log scaled: the slider runs 0.1 to 10 times the default.</summary>
        private static double CombScaleFromSlider(int v)
        {
            // Example: 0 gives 10^-1 = 0.1, 20 gives 1, 30 gives about 3.16, and 40 gives 10.
            return Math.Pow(10.0, (v - 20) / 20.0);
        }

        /// <summary>
        /// Inverse of CombScaleFromSlider. The scale is clamped to 0.1..10 before the logarithm, so
        /// 0 or negative values map to slider 0 instead of producing NaN. Example: 3.16 gives about
        /// 30.
        /// </summary>
        private static int SliderFromCombScale(double s)
        {
            return (int)Math.Round(Math.Max(0.0, Math.Min(40.0, 20.0 + 20.0 * Math.Log10(Math.Max(0.1, Math.Min(10.0, s))))));
        }

        /// <summary>
        /// Captions show the point size in pixels, the whisker and comb height as multipliers, and
        /// the comb density as a plain number.
        /// </summary>
        private void UpdateSliderLabels()
        {
            _lblPointSize.Text = _sldPointSize.Value + " px";
            _lblWhisker.Text = "x" + _sldWhisker.Value;
            // The invariant culture keeps the decimal point the same on every system locale.
            // Example: slider 30 shows "x3.16".
            _lblCombScale.Text = "x" + CombScaleFromSlider(_sldCombScale.Value).ToString("0.##", CultureInfo.InvariantCulture);
            _lblCombDensity.Text = _sldCombDensity.Value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Redraws the histogram using the session's current tolerance, which may differ from the
        /// one the result was fitted with.
        /// </summary>
        private void UpdateHistogramTolerance()
        {
            FitSession s = _session;
            if (s?.Result == null)
            {
                return;
            }
            _hist.SetData(FittedDeviations(s.Result), s.Options.Tolerance, s.ToDoc, s.UnitName);
        }

        /// <summary>Deviations of the points that were actually fitted, which is what the guarantee covers.</summary>
        private static double[] FittedDeviations(FitResult res)
        {
            // Walks InputStatus and InputDeviation in parallel, so both arrays are indexed by
            // input point.
            List<double> v = new List<double>();
            for (int i = 0; i < res.InputStatus.Length; i++)
            {
                PointStatus s = res.InputStatus[i];
                // Only Fitted and OverTolerance points feed the statistics. Excluded and ignored
                // points would distort RMS and the percentile.
                if (s == PointStatus.Fitted || s == PointStatus.OverTolerance)
                {
                    v.Add(res.InputDeviation[i]);
                }
            }
            return v.ToArray();
        }

        /// <summary>
        /// Rebuilds everything shown for the current result: summary text, histogram, segment rows,
        /// report messages and point status counts.
        /// </summary>
        private void FillResult()
        {
            FitSession s = _session;
            FitResult res = s?.Result;
            // A new list is created every time; rows from the previous result are never edited.
            _rows = new List<SegmentRow>();

            if (res == null)
            {
                // With no result, every result view is emptied and both selection buttons are
                // disabled.
                _lblSummary.Text = s != null && s.HasPoints ? "No fit yet. Press Fit." : "No fit yet.";
                _hist.SetData(null, 1, 1, "");
                _grid.DataStore = _rows;
                _txtMessages.Text = "";
                _lblExcluded.Text = "";
                _btnSelectOver.Enabled = false;
                _btnSelectExcluded.Enabled = false;
                return;
            }

            // The histogram uses the tolerance the result was fitted with when the session kept
            // it, and falls back to the current options otherwise.
            FitOptions usedOptions = s.ResultOptions ?? s.Options;
            double[] dev = FittedDeviations(res);
            double rms = Rms(dev);
            // RMS and the 95th percentile cover only the fitted and over-tolerance deviations.
            double p95 = Percentile(dev, 0.95);
            _lblSummary.Text = s.Summary()
                + "\nRMS " + s.FormatLength(rms, 3) + ", 95th percentile " + s.FormatLength(p95, 3)
                + ", " + dev.Length + " fitted points."
                + (ArcsAboveLineRadius(res) > 0 ? " " + ArcsAboveLineRadius(res) + " arc(s) above the line radius kept." : "")
                + (AnyInflection(res) ? " Curvature sign change allowed on some contour." : "");
            _hist.SetData(dev, usedOptions.Tolerance, s.ToDoc, s.UnitName);

            CultureInfo inv = CultureInfo.InvariantCulture;
            for (int ci = 0; ci < res.Curves.Count; ci++)
            {
                FittedCurve cur = res.Curves[ci];
                for (int si = 0; si < cur.Segments.Count; si++)
                {
                    FittedSegment seg = cur.Segments[si];
                    // Each row holds zero-based indices for selection and preformatted strings for
                    // the columns.
                    _rows.Add(new SegmentRow
                    {
                        CurveIndex = ci,
                        SegmentIndex = si,
                        Curve = (ci + 1).ToString(inv),
                        Index = (si + 1).ToString(inv),
                        Kind = seg.IsConnector ? "Connect" : seg.IsFillet ? "Fillet" : seg.Kind == SegmentKind.Line ? "Line"
                            : (seg.Curvature >= 0 ? "Arc L" : "Arc R"),
                        Length = (seg.Length * s.ToDoc).ToString("0.##", inv),
                        Radius = seg.Kind == SegmentKind.Arc
                            ? (seg.Radius * s.ToDoc).ToString(seg.Radius * s.ToDoc >= 1000 ? "0" : "0.##", inv)
                                + (seg.ArcAboveLineRadius ? " *" : "") : "-",
                        Sweep = seg.Kind == SegmentKind.Arc ? (seg.Sweep * 180.0 / Math.PI).ToString("0.#", inv) + " deg" : "-",
                        Points = seg.PointCount.ToString(inv),
                        MaxDev = (seg.MaxDeviation * s.ToDoc).ToString("0.###", inv),
                        Rms = (seg.RmsDeviation * s.ToDoc).ToString("0.###", inv)
                    });
                }
            }
            _grid.DataStore = _rows;

            _txtMessages.Text = string.Join(Environment.NewLine, s.ReportLines());

            // Each status is counted separately. Fitted points are not listed because the summary
            // already gives their total.
            int inCurve = res.Count(PointStatus.InCurve);
            int tooShort = res.Count(PointStatus.Unfitted);
            int outlier = res.Count(PointStatus.Outlier);
            int isolated = res.Count(PointStatus.Isolated);
            int unattached = res.Count(PointStatus.Unassigned);
            int duplicate = res.Count(PointStatus.Duplicate);
            int over = res.Count(PointStatus.OverTolerance);
            _lblExcluded.Text = string.Format(inv,
                "Over tolerance: {0}. Excluded from the guarantee: {1} on a contour not fitted, {2} in runs too short to fit. "
                + "Ignored: {3} outliers (far from the chain), {4} isolated, {5} not attached to any contour, {6} duplicates.",
                over, inCurve, tooShort, outlier, isolated, unattached, duplicate);
            // The button is enabled only when at least one point is over tolerance.
            _btnSelectOver.Enabled = over > 0;
            // The excluded button covers every status other than Fitted and OverTolerance, matching
            // its select predicate.
            _btnSelectExcluded.Enabled = inCurve + tooShort + outlier + isolated + unattached + duplicate > 0;
        }

        /// <summary>
        /// Sums each curve's count of arcs kept above the line radius; zero omits the note from the
        /// summary.
        /// </summary>
        private static int ArcsAboveLineRadius(FitResult res)
        {
            int n = 0;
            foreach (FittedCurve c in res.Curves)
            {
                n += c.ArcsAboveLineRadius;
            }
            return n;
        }

        /// <summary>
        /// True as soon as any curve has NoInflection false; an empty curve list gives false.
        /// </summary>
        private static bool AnyInflection(FitResult res)
        {
            foreach (FittedCurve c in res.Curves)
            {
                if (!c.NoInflection)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Root mean square, with 0 for an empty array. Example: [3, 4] gives sqrt((9 + 16) / 2),
        /// about 3.54.
        /// </summary>
        private static double Rms(double[] v)
        {
            if (v.Length == 0)
            {
                return 0;
            }
            double s = 0;
            foreach (double x in v)
            {
                s += x * x;
            }
            return Math.Sqrt(s / v.Length);
        }

        /// <summary>
        /// Linear interpolation between sorted neighbours on a copy, so the caller's array keeps
        /// its order. Example: [1, 2, 3, 4, 5] at 0.95 gives pos 3.8 and 4 + (5 - 4) * 0.8 = 4.8. A
        /// single value is returned as is.
        /// </summary>
        private static double Percentile(double[] v, double p)
        {
            if (v.Length == 0)
            {
                return 0;
            }
            double[] s = (double[])v.Clone();
            Array.Sort(s);
            double pos = p * (s.Length - 1);
            int lo = (int)Math.Floor(pos);
            int hi = Math.Min(lo + 1, s.Length - 1);
            return s[lo] + (s[hi] - s[lo]) * (pos - lo);
        }

        // ------------------------------------------------------------------ IPanel

        public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
        {
            // Rhino may show the panel for a different document than the one it was created for,
            // so it rebinds each time and turns the preview back on.
            Bind(CalreroPlugin.Instance.GetSession(documentSerialNumber));
            if (_session != null)
            {
                _session.PreviewEnabled = true;
            }
        }

        /// <summary>
        /// Intentionally empty: hiding neither cancels a fit nor turns off the preview.
        /// </summary>
        public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
        {
            // Keep the result visible while another panel has the user's attention; drawing only
            // stops when the panel is closed.
        }

        /// <summary>
        /// The debounce timer is always stopped. The running fit is cancelled and the preview
        /// turned off only when the user closes the panel itself, not when the document is closing.
        /// </summary>
        public void PanelClosing(uint documentSerialNumber, bool onCloseDocument)
        {
            _refitTimer.Stop();
            if (_session != null && !onCloseDocument)
            {
                _session.CancelFit();
                _session.PreviewEnabled = false;
            }
        }
    }
}
