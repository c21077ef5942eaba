using Calrero.Core.Pipeline;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Calrero
{
    /// <summary>
    /// Main command. Asks for the point objects, then either opens the panel (preview
    /// mode: the geometry refreshes as you change options) or runs a blocking command-line
    /// dialog, depending on how the plugin was registered and on the run mode.
    /// </summary>
    public class CalreroCommand : Command
    {
        /// <summary>
        /// Rhino creates the command object; the constructor publishes that object through the
        /// static Instance property.
        /// </summary>
        public CalreroCommand()
        { Instance = this; }

        public static CalreroCommand Instance { get; private set; }

        public override string EnglishName
        { get { return "Calrero"; } }

        // Shared by this command and CalreroSelect: the prompt, the picking rules, the summary line.
        public static Result SelectPoints(RhinoDoc doc, FitSession session)
        {
            // The Point and PointSet filter admits single points and point clouds. GroupSelect
            // lets a click on one group member take the whole group, and sub-object picking is off
            // so each object comes whole.
            var get = new GetObject();
            get.SetCommandPrompt("Select scanned points or point clouds");
            get.GeometryFilter = ObjectType.Point | ObjectType.PointSet;
            get.GroupSelect = true;
            get.SubObjectSelect = false;
            // Pre-selected objects are accepted, and pre-selected objects that fail the filter are
            // ignored instead of making the pick fail.
            get.EnablePreSelect(true, true);
            // At least one object is required, and zero as the maximum sets no upper limit.
            get.GetMultiple(1, 0);
            // A cancelled or failed pick is returned unchanged before SetPoints, so Esc here ends
            // the calling command without handing anything to the session.
            if (get.CommandResult() != Result.Success)
            { return get.CommandResult(); }

            // The 3-point check below counts the points the session collected, not the picked
            // objects, so a single point cloud can pass it.
            session.SetPoints(get.Objects());

            if (session.PlaneWarning != null)
            { RhinoApp.WriteLine("Calrero: " + session.PlaneWarning); }
            if (session.Points.Count < 3)
            {
                RhinoApp.WriteLine("Calrero: at least 3 points are required.");
                return Result.Failure;
            }

            // Prints, for example, "120 points from 2 object(s)".
            RhinoApp.WriteLine("Calrero: {0} points from {1} object(s).",
              session.Points.Count, session.SourceObjectCount);
            return Result.Success;
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Without a licence the command returns Cancel rather than Failure, before any
            // picking.
            if (!CalreroPlugin.Instance.EnsureLicensed())
            { return Result.Cancel; }
            // One session per document, created on first request and reused by later runs, so
            // whatever the session keeps carries over between runs.
            FitSession session = CalreroPlugin.Instance.GetSession(doc);

            // Panel path: the options live in the panel, the command returns immediately and
            // the fit runs in the background while the preview follows the settings.
            if (mode == RunMode.Interactive && CalreroPlugin.Instance.PanelRegistered)
            {
                // Picking comes before the panel is touched, so a cancelled pick leaves the panel
                // as it was.
                Result selected = SelectPoints(doc, session);
                if (selected != Result.Success)
                { return selected; }

                var panelId = UI.CalreroPanel.PanelId;
                if (!Panels.IsPanelVisible(panelId))
                { Panels.OpenPanel(panelId); }
                // The preview is switched on before StartFit so the conduit draws the fit's
                // output. The command reports Success once the fit is started, not once it
                // finishes.
                session.PreviewEnabled = true;
                session.StartFit();
                RhinoApp.WriteLine("Calrero: fitting in the background; adjust the options in the Calrero panel and press 'Add to document'.");
                return Result.Success;
            }

            // Scripted runs, and interactive runs when the panel failed to register, take the
            // blocking path.
            return RunCommandLine(doc, session);
        }

        // Blocking one-line-at-a-time dialog: used when the panel is unavailable
        // (RunMode.Scripted, or the UI failed to register at load time).
        static Result RunCommandLine(RhinoDoc doc, FitSession session)
        {
            Result selected = SelectPoints(doc, session);
            if (selected != Result.Success)
            { return selected; }

            // The caller's preview flag is remembered so the finally block can restore it on every
            // exit: accept, cancel, failure or exception.
            bool previewWasEnabled = session.PreviewEnabled;
            session.PreviewEnabled = true;
            try
            {
                // The first fit runs with the stored options before any prompt. A cancelled fit
                // returns Cancel; any other failure returns Failure with nothing added.
                if (!session.FitBlocking())
                {
                    if (session.LastRunCancelled)
                    {
                        RhinoApp.WriteLine("Calrero: cancelled, nothing added.");
                        return Result.Cancel;
                    }
                    return Result.Failure;
                }

                FitOptions options = session.Options;
                // The conversion factors are read once, before the loop, and used both to show
                // values and to store typed ones.
                double toDoc = session.ToDoc;
                double toMm = session.ToMm;
                // Each pass builds a new GetOption and new option objects from the current values,
                // so a changed value shows up in the next prompt.
                while (true)
                {
                    var go = new GetOption();
                    go.SetCommandPrompt("Calrero: press Enter to add the preview or change an option");
                    // A bare Enter then returns GetResult.Nothing, which is the accept path.
                    go.AcceptNothing(true);

                    var optTolerance = new OptionDouble(options.Tolerance * toDoc, true, 1e-6);
                    // The corner angle is in degrees and limited to 1..179.
                    var optAngle = new OptionDouble(options.CornerAngleDeg, 1, 179);
                    var optMinRadius = new OptionDouble(options.MinRadius * toDoc, true, 0);
                    var optLineRadius = new OptionDouble(options.LineRadius * toDoc, true, 1e-6);
                    var optMaxGap = new OptionDouble(options.MaxGap * toDoc, true, 0);
                    var optOutliers = new OptionToggle(options.IgnoreOutliers, "No", "Yes");
                    var optComb = new OptionToggle(session.Display.ShowCurvatureComb, "No", "Yes");
                    var optWhiskers = new OptionToggle(session.Display.ShowWhiskers, "No", "Yes");
                    int idxTolerance = go.AddOptionDouble("Tolerance", ref optTolerance);
                    int idxAngle = go.AddOptionDouble("CornerAngle", ref optAngle);
                    int idxMinRadius = go.AddOptionDouble("MinRadius", ref optMinRadius);
                    int idxLineRadius = go.AddOptionDouble("LineRadius", ref optLineRadius);
                    // List options start at the enum value cast to int, and the chosen index is
                    // cast back later, so each name array must keep its enum's order.
                    int idxSideRule = go.AddOptionList("SideRule", SideRuleNames, (int)options.SideRule);
                    int idxClosed = go.AddOptionList("Closed", ClosedNames, (int)options.Closed);
                    int idxMaxGap = go.AddOptionDouble("MaxGap", ref optMaxGap);
                    int idxOutliers = go.AddOptionToggle("IgnoreOutliers", ref optOutliers);
                    int idxPlane = go.AddOptionList("Plane", PlaneNames, (int)session.PlaneMode);
                    int idxOutput = go.AddOptionList("Output", OutputNames, (int)session.OutputMode);
                    int idxComb = go.AddOptionToggle("CurvatureComb", ref optComb);
                    int idxWhiskers = go.AddOptionToggle("DeviationWhiskers", ref optWhiskers);
                    int idxPanel = go.AddOption("Panel");

                    var res = go.Get();
                    if (res == GetResult.Nothing)
                    { break; } // accepted: add to the document
                    if (res == GetResult.Cancel)
                    {
                        RhinoApp.WriteLine("Calrero: cancelled, nothing added.");
                        return Result.Cancel;
                    }
                    if (res == GetResult.Option)
                    {
                        var opt = go.Option();
                        int index = opt.Index;
                        // refit starts true. The branches that only change the output format, the
                        // display or the panel clear it, so only fitting parameters trigger a new
                        // fit.
                        bool refit = true;
                        if (index == idxTolerance)
                        { options.Tolerance = optTolerance.CurrentValue * toMm; }
                        else if (index == idxAngle)
                        { options.CornerAngleDeg = optAngle.CurrentValue; }
                        else if (index == idxMinRadius)
                        { options.MinRadius = optMinRadius.CurrentValue * toMm; }
                        else if (index == idxLineRadius)
                        { options.LineRadius = optLineRadius.CurrentValue * toMm; }
                        else if (index == idxSideRule)
                        { options.SideRule = (SideRule)opt.CurrentListOptionIndex; }
                        else if (index == idxClosed)
                        { options.Closed = (ClosedMode)opt.CurrentListOptionIndex; }
                        else if (index == idxMaxGap)
                        { options.MaxGap = optMaxGap.CurrentValue * toMm; }
                        else if (index == idxOutliers)
                        { options.IgnoreOutliers = optOutliers.CurrentValue; }
                        else if (index == idxPlane)
                        { session.PlaneMode = (PlaneMode)opt.CurrentListOptionIndex; }
                        else if (index == idxOutput)
                        {
                            session.OutputMode = (OutputMode)opt.CurrentListOptionIndex;
                            refit = false; // the preview does not depend on the output format
                        }
                        else if (index == idxComb)
                        {
                            session.Display.ShowCurvatureComb = optComb.CurrentValue;
                            // The comb and whisker toggles rebuild the preview from the existing
                            // result instead of refitting.
                            session.RebuildPreview();
                            refit = false;
                        }
                        else if (index == idxWhiskers)
                        {
                            session.Display.ShowWhiskers = optWhiskers.CurrentValue;
                            session.RebuildPreview();
                            refit = false;
                        }
                        else if (index == idxPanel)
                        {
                            // The Panel option opens the panel only if it registered. The prompt
                            // continues either way, and nothing is refitted.
                            if (CalreroPlugin.Instance.PanelRegistered)
                            { Panels.OpenPanel(UI.CalreroPanel.PanelId); }
                            refit = false;
                        }
                        else
                        { refit = false; }

                        if (refit)
                        {
                            // Settings are saved before the refit, so the changed option is kept
                            // even if the refit is cancelled or fails.
                            session.SaveSettings();
                            // A failed refit does not leave the loop; only a cancellation is
                            // reported, and the user can change another option or press Esc.
                            if (!session.FitBlocking())
                            {
                                if (session.LastRunCancelled)
                                { RhinoApp.WriteLine("Calrero: fit cancelled; change an option to fit again or press Esc to leave."); }
                            }
                        }
                        continue;
                    }
                }

                session.SaveSettings();
                // The auto-refit flag is loaded and passed straight back, so saving the two modes
                // writes the stored flag unchanged.
                SettingsStore.SaveModes(session.PlaneMode, session.OutputMode, SettingsStore.LoadAutoRefit());

                // Accepting with no result or an empty preview, for example after a failed refit,
                // returns Failure without adding anything.
                if (!session.HasResult || session.Preview.Curves.Count == 0)
                {
                    RhinoApp.WriteLine("Calrero: no curve could be fitted.");
                    return Result.Failure;
                }

                // Apply's count decides the outcome: zero added objects means Failure.
                int added = session.Apply();
                return added > 0 ? Result.Success : Result.Failure;
            }
            finally
            {
                // Restore the preview as it was before the command, and keep it on while the panel is open.
                session.PreviewEnabled = previewWasEnabled
                  || (CalreroPlugin.Instance.PanelRegistered && Panels.IsPanelVisible(UI.CalreroPanel.PanelId));
            }
        }

        /// <summary>
        /// The name order must match the enum values, because indices are cast to and from the
        /// enums in the option prompt.
        /// </summary>
        static readonly string[] SideRuleNames = { "Auto", "Strict", "Off" };
        static readonly string[] ClosedNames = { "Auto", "Open", "Closed" };
        static readonly string[] PlaneNames = { "WorldXY", "CPlane", "BestFit" };
        static readonly string[] OutputNames = { "PolyCurve", "Exploded" };
    }
}
