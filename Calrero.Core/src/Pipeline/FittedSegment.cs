using System;
using System.Collections.Generic;
using Calrero.Core.Geometry;

namespace Calrero.Core.Pipeline
{
    /// <summary>One fitted piece of the curve.</summary>
    public sealed class FittedSegment
    {
        public SegmentKind Kind;

        public Vec2 Start;
        public Vec2 End;
        public Vec2 StartTangent;   // unit
        public Vec2 EndTangent;     // unit; for lines equals StartTangent

        public Vec2 Center;          // arcs only
        public double Radius;        // arcs only
        public double Sweep;         // signed, arcs only

        public double Length;
        public int PointCount;

        public double MaxDeviation;
        public double RmsDeviation;

        // Index of the sensed run this segment was fitted from.
        public int RunIndex;

        public bool ArcAboveLineRadius;

        /// <summary>
        /// Deviation of the points from their own least-squares line.
        /// </summary>
        public double LineDeviation = double.NaN;

        /// <summary>Straight segment joining runs.</summary>
        public bool IsConnector;

        /// <summary>Built at the intersection of two fitted pieces rather than fitted to points.</summary>
        public bool IsFillet;

        /// <summary>Signed curvature.  Zero for lines.</summary>
        public double Curvature => Kind == SegmentKind.Line || Radius <= 0
            ? 0.0 : (Sweep >= 0 ? 1.0 : -1.0) / Radius;

        /// <summary>
        /// Builds a temporary piece from start, tangent and curvature on each call; s is arc length
        /// from Start.
        /// </summary>
        public Vec2 PointAt(double s) =>
            new ChainSegment(Start, StartTangent, Curvature, Length).PointAt(s);

        public Vec2 TangentAt(double s) =>
            new ChainSegment(Start, StartTangent, Curvature, Length).TangentAt(s);
    }

    /// <summary>A detected corner and the rounding the fit applied to it.</summary>
    public sealed class CornerInfo
    {
        public Vec2 Vertex;
        public double AngleDeg;

        /// <summary>
        /// Radius the detector estimated for the turn.  This is only a starting
        /// point: the fillet that is actually emitted is found by search and can be
        /// larger, so read <see cref="FittedSegment.Radius"/> of the emitted arc for
        /// the radius the drawing will contain.
        /// </summary>
        public double EstimatedRadius;

        /// <summary>Points treated as outliers rather than corner geometry.</summary>
        public int ExcludedPoints;

        /// <summary>True where two geometric lines cross rather than being bridged by an arc.</summary>
        public bool Intersected;

        public int SegmentBefore;
    }

    /// <summary>The fitted curve for one input contour.</summary>
    public sealed class FittedCurve
    {
        public List<FittedSegment> Segments = new List<FittedSegment>();
        public List<CornerInfo> Corners = new List<CornerInfo>();

        public bool Closed;

        public double MaxDeviation;
        public double RmsDeviation;
        public int PointsOverTolerance;
        public int FittedPointCount;
        public int ArcsAboveLineRadius;

        public bool NoInflection;

        /// <summary>Tangent defect at the seam of a closed curve, in degrees.</summary>
        public double SeamTangentDefectDeg;

        public double MaxJointDefectDeg;

        public bool WithinTolerance;

        public List<FitMessage> Messages = new List<FitMessage>();

        // Per-point results in drawing order.
        public int[] PointOrder = System.Array.Empty<int>();
        public double[] PointS = System.Array.Empty<double>();
        public double[] Deviation = System.Array.Empty<double>();
        public Vec2[] Foot = System.Array.Empty<Vec2>();
        public int[] NearestSegment = System.Array.Empty<int>();
        public PointStatus[] Status = System.Array.Empty<PointStatus>();

        // Indices of input points excluded from geometry.
        public int[] ExcludedPoints = System.Array.Empty<int>();

        // Centreline in draw order.
        public Vec2[] OrderedChain = System.Array.Empty<Vec2>();

        public double TotalLength
        {
            // Recomputed on each read by summing over all segments.
            get { double t = 0; foreach (var s in Segments) t += s.Length; return t; }
        }

        public int LineCount
        {
            get { int c = 0; foreach (var s in Segments) if (s.Kind == SegmentKind.Line) c++; return c; }
        }

        public int ArcCount => Segments.Count - LineCount;
    }
}
