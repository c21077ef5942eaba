/*
 * Draws one FitSession's fit preview in Rhino viewports as temporary display, never as document
 * objects. Every draw call first checks that the viewport's document is the session's document. It
 * then reads the session's Preview and Display afresh, so a new result or a changed display flag
 * shows on the next redraw. CalculateBoundingBox widens the scene extents by the comb height or
 * whisker length so they are not clipped. PostDrawObjects draws its layers in a fixed order, with
 * later layers painting over earlier ones, and shows only a status legend while a fit runs without
 * a preview.
 */
using System.Collections.Generic;
using System.Drawing;
using Calrero.Core.Pipeline;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace Calrero
{
    /// <summary>
    /// Draws the preview produced by <see cref="FitSession"/>:
    /// fitted curves, curvature comb, outliers and over-tolerance spots.
    /// Present in every viewport; temporary geometry, nothing ends up in the document until
    /// the user accepts.
    /// </summary>
    public sealed class CalreroConduit : DisplayConduit
    {
        /// <summary>
        /// The session is the only source of drawn data; the conduit keeps no copy of the preview.
        /// </summary>
        readonly FitSession _session;

        /// <summary>
        /// The conduit is global (it draws in every viewport): only the document that owns
        /// the session may draw or extend the bounding box.
        /// </summary>
        bool IsMine(DrawEventArgs e)
        {
            // A draw call without a document counts as a match, so it is not filtered out.
            RhinoDoc doc = e.RhinoDoc;
            return doc == null || doc.RuntimeSerialNumber == _session.DocSerial;
        }

        public CalreroConduit(FitSession session)
        {
            _session = session;
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            base.CalculateBoundingBox(e);
            if (!IsMine(e)) { return; }
            // The preview is read once into a local, so the validity check and the use refer to
            // the same object.
            PreviewData preview = _session.Preview;
            if (preview != null && preview.Bounds.IsValid)
            {
                BoundingBox bbox = preview.Bounds;
                double pad = preview.CombHeight;
                if (_session.Display.ShowWhiskers)
                {
                    pad = System.Math.Max(pad, preview.WorstDeviationMm * _session.ToDoc
                      * _session.Display.WhiskerScale);
                }
                if (pad > 0) { bbox.Inflate(pad); }
                e.IncludeBoundingBox(bbox);
            }
            else if (_session.Points.Count > 0)
            {
                // Without a valid preview, the raw session points still extend the box.
                e.IncludeBoundingBox(new BoundingBox(_session.Points));
            }
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            base.PostDrawObjects(e);
            if (!IsMine(e))
            { return; }
            PreviewData preview = _session.Preview;
            DisplayOptions o = _session.Display;
            DisplayPipeline d = e.Display;

            // With no preview, only a status line is drawn, and only while a fit is running.
            if (preview == null)
            {
                if (_session.IsRunning)
                { DrawLegend(e, new[] { "Calrero: " + _session.Status + "  (Esc or Cancel in the panel to stop)" }); }
                return;
            }

            // Point chains
            if (o.ShowChain)
            {
                foreach (Polyline chain in preview.Chains)
                { d.DrawPolyline(chain, Palette.Chain); }
            }

            // Deviation whiskers (optional)
            if (o.ShowWhiskers)
            {
                // Whiskers are grouped by bucket, and each bucket uses the colour at the same
                // index in Palette.BucketColors, so there must be no more buckets than colours.
                for (int bucket = 0; bucket < preview.Whiskers.Length; bucket++)
                {
                    if (preview.Whiskers[bucket].Count > 0)
                    { d.DrawLines(preview.Whiskers[bucket], Palette.BucketColors[bucket]); }
                }
            }

            if (o.ShowPoints && preview.Cloud.Count > 0)
            { d.DrawPointCloud(preview.Cloud, System.Math.Max(1, o.PointSize)); }

            if (o.ShowCurves)
            {
                foreach (PreviewSegment s in preview.Segments)
                {
                    Color color;
                    // Colours are chosen in order: connectors first, then straight segments, then
                    // arcs. Arcs are split by curvature sign when ColorArcsBySign is on, and zero
                    // curvature takes the counter-clockwise colour.
                    if (s.Source.IsConnector) { color = Palette.Connector; }
                    else if (!s.IsArc) { color = Palette.Line; }
                    else if (o.ColorArcsBySign) { color = s.Source.Curvature >= 0 ? Palette.ArcCcw : Palette.ArcCw; }
                    else { color = Palette.Arc; }
                    d.DrawCurve(s.Geometry, color, 3);
                }

                // Highlight the selected curve or segment.
                if (_session.SelectedCurve >= 0)
                {
                    // The selection is drawn as a wider pass over the normal curves. A
                    // SelectedSegment below zero highlights every segment of the selected curve.
                    foreach (PreviewSegment s in preview.Segments)
                    {
                        if (s.CurveIndex != _session.SelectedCurve
                          || (_session.SelectedSegment >= 0 && s.SegmentIndex != _session.SelectedSegment))
                        { continue; }
                        d.DrawCurve(s.Geometry, Palette.Selected, 7);
                        if (_session.SelectedSegment >= 0 && s.IsArc)
                        {
                            FittedSegment src = s.Source;
                            var mid = src.PointAt(src.Length * 0.5);
                            Point3d labelAt = _session.ResultPlane.PointAt(mid.X * _session.ToDoc,
                              mid.Y * _session.ToDoc, _session.ResultElevation);
                            d.DrawDot(labelAt, "R " + _session.FormatLength(src.Radius, 1),
                              Palette.Selected, Color.Black);
                        }
                    }
                    if (_session.SelectedSegment >= 0 && _session.SelectedWorstPoint.IsValid)
                    {
                        // The tolerance comes from the options that produced the result when they
                        // exist, so the colour matches the fit on screen rather than an option
                        // edited since.
                        double tol = (_session.ResultOptions ?? _session.Options).Tolerance;
                        Color worstColor = _session.SelectedWorstMm > tol ? Palette.Over : Palette.Selected;
                        // The line from the foot to the point shows the worst deviation of the
                        // selected segment, in the over-tolerance colour when it exceeds the
                        // tolerance.
                        if (_session.SelectedWorstFoot.IsValid)
                        { d.DrawLine(_session.SelectedWorstFoot, _session.SelectedWorstPoint, worstColor, 2); }
                        d.DrawPoint(_session.SelectedWorstPoint, PointStyle.RoundSimple, 7, worstColor);
                        d.DrawDot(_session.SelectedWorstPoint, "max " + _session.FormatLength(_session.SelectedWorstMm, 3),
                          worstColor, worstColor == Palette.Over ? Color.White : Color.Black);
                    }
                }
            }

            if (o.ShowCurvatureComb)
            {
                // Both comb directions are drawn in separate colours, and each empty list is
                // skipped.
                if (preview.CombCcw.Count > 0) { d.DrawLines(preview.CombCcw, Palette.CombCcw); }
                if (preview.CombCw.Count > 0) { d.DrawLines(preview.CombCw, Palette.CombCw); }
                foreach (Polyline envelope in preview.CombEnvelopes)
                { d.DrawPolyline(envelope, Palette.Chain); }
            }

            if (o.ShowExcluded && preview.Excluded.Count > 0)
            { d.DrawPoints(preview.Excluded, PointStyle.RoundSimple, 4, Palette.Excluded); }

            if (o.ShowOutliers && preview.Outliers.Count > 0)
            { d.DrawPoints(preview.Outliers, PointStyle.X, 5, Palette.Outlier); }

            if (o.ShowOverTolerance && preview.OverTolerance.Count > 0)
            { d.DrawPoints(preview.OverTolerance, PointStyle.RoundSimple, 6, Palette.Over); }

            if (o.ShowCorners && preview.Corners.Count > 0)
            { d.DrawPoints(preview.Corners, PointStyle.X, 9, Palette.Corner); }

            if (o.ShowRadiusLabels)
            {
                foreach (KeyValuePair<Point3d, string> label in preview.RadiusLabels)
                { d.DrawDot(label.Key, label.Value, Color.FromArgb(240, 240, 240), Color.Black); }
            }

            // The worst-point dot needs a valid point and a positive deviation, and it turns to
            // the over-tolerance colour above the tolerance.
            if (o.ShowWorst && preview.WorstPoint.IsValid && preview.WorstDeviationMm > 0)
            {
                d.DrawDot(preview.WorstPoint, "max " + _session.FormatLength(preview.WorstDeviationMm, 2),
                  preview.WorstDeviationMm > (_session.ResultOptions ?? _session.Options).Tolerance ? Palette.Over : Color.Black,
                  Color.White);
            }

            if (o.ShowLegend)
            { DrawLegend(e, preview.Legend); }
        }

        static void DrawLegend(DrawEventArgs e, IList<string> lines)
        {
            // An empty legend draws nothing and skips the background lookup.
            if (lines.Count == 0) { return; }
            Color bg = Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor;
            // Luma weights choose dark text on light backgrounds. White gives 255, above 140, so
            // the text is dark; a 40-grey gives 40, so the text is light.
            double lum = 0.299 * bg.R + 0.587 * bg.G + 0.114 * bg.B;
            Color textColor = lum > 140 ? Color.FromArgb(30, 30, 30) : Color.FromArgb(235, 235, 235);
            const float LineHeight = 18;
            // The block is aligned to the bottom: a 12 px margin plus 13 px text height, plus one
            // line step for each extra line. A 600 px viewport with 3 lines gives top = 600 - 25 -
            // 36 = 539; if the lines would not fit, top is clamped to 12.
            float top = e.Viewport.Size.Height - 12 - 13 - (lines.Count - 1) * LineHeight;
            if (top < 12) { top = 12; }
            foreach (string line in lines)
            {
                e.Display.Draw2dText(line, textColor, new Point2d(12, top), false, 13);
                top += LineHeight;
            }
        }
    }
}
