/*
 * Holds the outcome of fitting one run of points: the fitted chain segments with per-point
 * distances and assignments, tolerance and seam diagnostics, messages, and turns left unresolved.
 */
using System;
using System.Collections.Generic;
using Calrero.Core.Geometry;

namespace Calrero.Core.Pipeline
{
    /// <summary>
    /// Result of fitting a single run: fitted primitives + segmentation + diagnostics.
    /// </summary>
    public sealed class RunFitResult
    {
        /// <summary>
        /// Array fields start empty rather than null, so a result that was never filled can still
        /// be iterated.
        /// </summary>
        public ChainSegment[] Segments = System.Array.Empty<ChainSegment>();
        public double[] Distances = System.Array.Empty<double>();
        public int[] Assign = System.Array.Empty<int>();
        public double MaxDistance;
        public bool WithinTolerance;
        public bool InflectionAllowed;
        public bool[] AboveLineRadius = System.Array.Empty<bool>();
        public int ArcsAboveLineRadius;
        public double[] LineDeviation = System.Array.Empty<double>();
        public double SeamDefectRad;
        public double SeamGap;
        public bool FullCircle;
        public List<FitMessage> Messages = new List<FitMessage>();
        public List<UnresolvedTurn> UnresolvedTurns = new List<UnresolvedTurn>();
    }

    public sealed class UnresolvedTurn
    {
        public int From, To;
        public double TurnRad;
        public Vec2 Vertex;
    }
}
