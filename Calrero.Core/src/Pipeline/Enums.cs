namespace Calrero.Core.Pipeline
{
    public enum MessageSeverity { Info, Warning, Error }

    public enum SegmentKind { Line, Arc }

    /// <summary>Whether a contour may change the side it turns to. The plug-in casts its option list indexes to this.</summary>
    public enum SideRule { Auto, Strict, Off }

    /// <summary>Whether contours are closed. The plug-in casts its option list indexes to this.</summary>
    public enum ClosedMode { Auto, Open, Closed }

    /// <summary>How far a fit goes: the whole fit, or only finding the corners.</summary>
    public enum FitStage { Full, CornersOnly }

    /// <summary>What became of one input point. InCurve is the zero value, left on the points of a chain that CornersOnly does not fit.</summary>
    public enum PointStatus { InCurve, Unassigned, Duplicate, Isolated, Outlier, Unfitted, OverTolerance, Fitted }
}
