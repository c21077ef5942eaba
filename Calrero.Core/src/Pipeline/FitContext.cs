using System;
using System.Globalization;
using System.Threading;

namespace Calrero.Core.Pipeline
{
    /// <summary>Status update emitted by a running fit.</summary>
    public sealed class FitProgress
    {
        /// <summary>Short label for the current stage.</summary>
        public string Stage;

        /// <summary>Overall completion in [0,1] across all contours.</summary>
        public double Fraction;

        /// <summary>Index of the contour being processed.</summary>
        public int Contour;

        public int ContourCount;

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0} ({1:P0})", Stage, Fraction);
    }

    /// <summary>
    /// Thread-local progress and cancellation channel.  The pipeline consults this
    /// between units of work; it is a no-op when no fit is running, so calling
    /// <see cref="Report"/> from a hot loop costs one thread-static read.
    /// </summary>
    public static class FitContext
    {
        /// <summary>
        /// Every field is per thread, so fits running on different threads do not share token or
        /// progress.
        /// </summary>
        [ThreadStatic] private static CancellationToken _token;
        [ThreadStatic] private static Action<FitProgress> _progress;
        [ThreadStatic] private static bool _active;
        [ThreadStatic] private static int _contour;
        [ThreadStatic] private static int _contourCount;

        // Outer-progress range the current contour is allotted, so per-contour
        // stage fractions (0..1) map onto a slice of the whole job instead.
        [ThreadStatic] private static double _rangeStart;
        [ThreadStatic] private static double _rangeEnd;

        public static bool IsActive => _active;

        /// <summary>
        /// Resets the range to the full job and clears contour counters; SetRange narrows it later.
        /// </summary>
        internal static void Begin(CancellationToken token, Action<FitProgress> progress)
        {
            _token = token;
            _progress = progress;
            _active = true;
            _contour = 0;
            _contourCount = 0;
            _rangeStart = 0.0;
            _rangeEnd = 1.0;
        }

        /// <summary>
        /// The range and contour fields are not reset here; the next Begin resets them.
        /// </summary>
        internal static void End()
        {
            _token = CancellationToken.None;
            _progress = null;
            _active = false;
        }

        /// <summary>
        /// Throws <see cref="OperationCanceledException"/> if the caller asked the
        /// fit to stop.
        /// </summary>
        public static void ThrowIfCancelled()
        {
            // Outside a fit this does nothing, even if some token was cancelled.
            if (_active)
                _token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Example: contour 2 of 4 given 0.5..0.75 makes a stage halfway report 0.625 overall.
        /// </summary>
        internal static void SetRange(double start, double end, int contour = 0, int contourCount = 0)
        {
            _rangeStart = start;
            _rangeEnd = end;
            _contour = contour;
            _contourCount = contourCount;
        }

        /// <summary>Report progress through the current stage; <paramref name="localFraction"/> is 0..1 within it.</summary>
        internal static void Report(string stage, double localFraction = 0)
        {
            // Out-of-range fractions are clamped to 0..1 so the overall fraction stays inside the
            // contour's slice.
            if (!_active || _progress == null) return;
            if (localFraction < 0) localFraction = 0;
            else if (localFraction > 1) localFraction = 1;

            // A fresh object per call, so handlers may keep it.
            _progress(new FitProgress
            {
                Stage = stage,
                Fraction = _rangeStart + (_rangeEnd - _rangeStart) * localFraction,
                Contour = _contour,
                ContourCount = _contourCount,
            });
        }
    }
}
