/*
 * Saves and restores the fit options, the plane and output modes with the auto-refit flag, and the
 * display options in the plug-in's persistent settings under fixed string keys. Each loader first
 * builds a default object and uses its values as fallbacks, so a missing key yields that default.
 * The Load and Save of each group must use identical keys, or a saved value is silently not found.
 * Enums are stored as their integer values, so the meaning of a saved value depends on the enum's
 * numeric order.
 */
using Calrero.Core.Pipeline;
using Rhino;

namespace Calrero;

/// <summary>Persists the last-used options in the plug-in settings file.</summary>
public static class SettingsStore
{
    /// <summary>
    /// Fetched on each access from the plug-in instance, so the plug-in must be loaded before any
    /// load or save.
    /// </summary>
    private static PersistentSettings S => CalreroPlugin.Instance.Settings;

    public static FitOptions LoadFitOptions()
    {
        var s = S;
        // Serves only to supply defaults for keys that have not been stored yet.
        var d = new FitOptions();
        return new FitOptions
        {
            Tolerance = s.GetDouble("Tolerance", d.Tolerance),
            CornerAngleDeg = s.GetDouble("CornerAngle", d.CornerAngleDeg),
            MinRadius = s.GetDouble("MinRadius", d.MinRadius),
            LineRadius = s.GetDouble("LineRadius", d.LineRadius),
            MaxGap = s.GetDouble("MaxGap", d.MaxGap),
            SideRule = (SideRule)s.GetInteger("SideRule", (int)d.SideRule),
            Closed = (ClosedMode)s.GetInteger("Closed", (int)d.Closed),
            IgnoreOutliers = s.GetBool("IgnoreOutliers", d.IgnoreOutliers),
        };
    }

    /// <summary>
    /// Writes every fit key on each call, overwriting earlier values.
    /// </summary>
    public static void SaveFitOptions(FitOptions o)
    {
        var s = S;
        s.SetDouble("Tolerance", o.Tolerance);
        s.SetDouble("CornerAngle", o.CornerAngleDeg);
        s.SetDouble("MinRadius", o.MinRadius);
        s.SetDouble("LineRadius", o.LineRadius);
        s.SetDouble("MaxGap", o.MaxGap);
        s.SetInteger("SideRule", (int)o.SideRule);
        s.SetInteger("Closed", (int)o.Closed);
        s.SetBool("IgnoreOutliers", o.IgnoreOutliers);
    }

    /// <summary>
    /// Without a stored value, 0 is used, meaning the enum member whose integer value is 0.
    /// </summary>
    public static PlaneMode LoadPlaneMode() => (PlaneMode)S.GetInteger("Plane", 0);
    public static OutputMode LoadOutputMode() => (OutputMode)S.GetInteger("Output", 0);
    /// <summary>
    /// Auto-refit defaults to on when it has never been saved.
    /// </summary>
    public static bool LoadAutoRefit() => S.GetBool("AutoRefit", true);

    public static void SaveModes(PlaneMode plane, OutputMode output, bool autoRefit)
    {
        S.SetInteger("Plane", (int)plane);
        S.SetInteger("Output", (int)output);
        S.SetBool("AutoRefit", autoRefit);
    }

    public static DisplayOptions LoadDisplay()
    {
        var s = S;
        var d = new DisplayOptions();
        return new DisplayOptions
        {
            ShowCurves = s.GetBool("Disp.Curves", d.ShowCurves),
            ColorArcsBySign = s.GetBool("Disp.ArcsBySign", d.ColorArcsBySign),
            ShowPoints = s.GetBool("Disp.Points", d.ShowPoints),
            PointSize = s.GetInteger("Disp.PointSize", d.PointSize),
            ShowWhiskers = s.GetBool("Disp.Whiskers", d.ShowWhiskers),
            WhiskerScale = s.GetDouble("Disp.WhiskerScale", d.WhiskerScale),
            ShowOverTolerance = s.GetBool("Disp.OverTol", d.ShowOverTolerance),
            ShowExcluded = s.GetBool("Disp.Excluded", d.ShowExcluded),
            ShowOutliers = s.GetBool("Disp.Outliers", d.ShowOutliers),
            ShowCorners = s.GetBool("Disp.Corners", d.ShowCorners),
            ShowCurvatureComb = s.GetBool("Disp.Comb", d.ShowCurvatureComb),
            CombScale = s.GetDouble("Disp.CombScale", d.CombScale),
            CombDensity = s.GetInteger("Disp.CombDensity", d.CombDensity),
            ShowRadiusLabels = s.GetBool("Disp.RadiusLabels", d.ShowRadiusLabels),
            ShowChain = s.GetBool("Disp.Chain", d.ShowChain),
            ShowLegend = s.GetBool("Disp.Legend", d.ShowLegend),
            ShowWorst = s.GetBool("Disp.Worst", d.ShowWorst),
        };
    }

    /// <summary>
    /// The key names here mirror LoadDisplay one for one, so a new display option needs an entry in
    /// both methods.
    /// </summary>
    public static void SaveDisplay(DisplayOptions o)
    {
        var s = S;
        s.SetBool("Disp.Curves", o.ShowCurves);
        s.SetBool("Disp.ArcsBySign", o.ColorArcsBySign);
        s.SetBool("Disp.Points", o.ShowPoints);
        s.SetInteger("Disp.PointSize", o.PointSize);
        s.SetBool("Disp.Whiskers", o.ShowWhiskers);
        s.SetDouble("Disp.WhiskerScale", o.WhiskerScale);
        s.SetBool("Disp.OverTol", o.ShowOverTolerance);
        s.SetBool("Disp.Excluded", o.ShowExcluded);
        s.SetBool("Disp.Outliers", o.ShowOutliers);
        s.SetBool("Disp.Corners", o.ShowCorners);
        s.SetBool("Disp.Comb", o.ShowCurvatureComb);
        s.SetDouble("Disp.CombScale", o.CombScale);
        s.SetInteger("Disp.CombDensity", o.CombDensity);
        s.SetBool("Disp.RadiusLabels", o.ShowRadiusLabels);
        s.SetBool("Disp.Chain", o.ShowChain);
        s.SetBool("Disp.Legend", o.ShowLegend);
        s.SetBool("Disp.Worst", o.ShowWorst);
    }
}
