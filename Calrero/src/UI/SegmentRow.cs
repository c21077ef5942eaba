/*
 * Holds one table row: the display fields are preformatted strings, while the public CurveIndex
 * and SegmentIndex fields keep the numeric position of the segment the row shows.
 */
using System;
using Calrero.Core.Pipeline;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;

namespace Calrero.UI;

/// <summary>One row of the segments table.</summary>
public sealed class SegmentRow
{
    public string Curve { get; set; }
    public string Index { get; set; }
    public string Kind { get; set; }
    public string Length { get; set; }
    public string Radius { get; set; }
    public string Sweep { get; set; }
    public string Points { get; set; }
    public string MaxDev { get; set; }
    public string Rms { get; set; }
    public int CurveIndex;
    public int SegmentIndex;
}
