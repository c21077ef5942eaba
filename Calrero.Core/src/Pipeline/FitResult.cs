/*
 * Collects what a fit produced: the fitted curves, arrays indexed by input point, and the messages
 * raised along the way. The summary properties recompute from Curves, InputStatus or Messages on
 * every read, so they reflect whatever those hold at that moment.
 */
using System;
using System.Collections.Generic;
using Calrero.Core.Geometry;

namespace Calrero.Core.Pipeline
{
    /// <summary>
    /// Outcome of a fit: the fitted curves, the status of every input point
    /// and the messages raised on the way.
    /// </summary>
    public sealed class FitResult
    {
        public double ElapsedMs;
        public double EstimatedSpacing;
        public double EstimatedNoise;
        public int InputCount;

        public List<FittedCurve> Curves = new List<FittedCurve>();
        public int[] DroppedPoints = Array.Empty<int>();
        public int[] DuplicatePoints = Array.Empty<int>();
        /// <summary>
        /// The per-point arrays start empty rather than null, so Count returns 0 until InputStatus
        /// is filled.
        /// </summary>
        public PointStatus[] InputStatus = Array.Empty<PointStatus>();
        public double[] InputDeviation = Array.Empty<double>();
        public Vec2[] InputFoot = Array.Empty<Vec2>();
        public int[] InputCurve = Array.Empty<int>();
        public List<FitMessage> Messages = new List<FitMessage>();

        public bool HasErrors
        {
            get
            {
                // Stops at the first message with Error severity.
                foreach (FitMessage message in Messages)
                    if (message.Severity == MessageSeverity.Error)
                        return true;
                return false;
            }
        }

        public double MaxDeviation
        {
            get
            {
                // Starting at zero means an empty Curves list reports 0.
                double max = 0.0;
                foreach (FittedCurve curve in Curves)
                    if (curve.MaxDeviation > max)
                        max = curve.MaxDeviation;
                return max;
            }
        }

        public bool WithinTolerance
        {
            get
            {
                foreach (FittedCurve curve in Curves)
                    if (!curve.WithinTolerance)
                        return false;
                // With no curves the loop passes trivially, so this returns false rather than
                // true: zero curves never count as within tolerance.
                return Curves.Count > 0;
            }
        }

        public int PointsOverTolerance
        {
            get
            {
                // Sums each curve's own count of points over tolerance.
                int total = 0;
                foreach (FittedCurve curve in Curves)
                    total += curve.PointsOverTolerance;
                return total;
            }
        }

        public int Count(PointStatus status)
        {
            int total = 0;
            foreach (PointStatus s in InputStatus)
                if (s == status)
                    total++;
            return total;
        }
    }
}
