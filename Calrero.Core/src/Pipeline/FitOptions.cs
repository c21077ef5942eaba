using System;

namespace Calrero.Core.Pipeline
{
    /// <summary>Options for a fitting run.  Lengths are in map units unless noted.</summary>
    public sealed class FitOptions
    {
        /// <summary>Allowable deviation of the fit from the input points.</summary>
        public double Tolerance { get; set; } = 10.0;

        /// <summary>Smallest turn, in degrees, that counts as a corner.</summary>
        public double CornerAngleDeg { get; set; } = 30.0;

        /// <summary>Smallest allowed arc radius.</summary>
        public double MinRadius { get; set; } = 10.0;

        /// <summary>Arcs with a larger radius than this are flagged.</summary>
        public double LineRadius { get; set; } = 150000.0;

        public double MaxGap { get; set; } = 100.0;

        public SideRule SideRule { get; set; }

        public ClosedMode Closed { get; set; }

        public bool IgnoreOutliers { get; set; } = true;

        public double OutlierDistance { get; set; } = 0;

        /// <summary>Upper bound on the number of segments fitted to one run.</summary>
        public int MaxSegmentsPerRun { get; set; } = 400;

        /// <summary>Minimum length of a fitted segment.</summary>
        public double MinSegmentLength { get; set; }

        /// <summary>Distance within which two consecutive drawing points are treated as duplicates.</summary>
        public double DuplicateDistance { get; set; } = 0.01;

        /// <summary>
        /// Shallow copy; all members are values or enums, so the copy is independent.
        /// </summary>
        public FitOptions Clone() => (FitOptions)MemberwiseClone();

        public void Validate()
        {
            // Written as !(x > 0) so NaN is rejected as well as zero and negatives.
            if (!(Tolerance > 0)) throw new ArgumentException("Tolerance must be positive");
            if (!(CornerAngleDeg > 0) || !(CornerAngleDeg < 180)) throw new ArgumentException("CornerAngle must be in (0,180)");
            // Zero is allowed here, unlike Tolerance and LineRadius; NaN passes these >= checks.
            if (MinRadius < 0) throw new ArgumentException("MinRadius must be >= 0");
            if (!(LineRadius > 0)) throw new ArgumentException("LineRadius must be positive");
            if (MaxGap < 0) throw new ArgumentException("MaxGap must be >= 0");
        }
    }

    public sealed class FitMessage
    {
        public MessageSeverity Severity;
        public string Code;
        public string Text;

        public FitMessage(MessageSeverity severity, string code, string text)
        { Severity = severity; Code = code; Text = text; }

        public override string ToString() => Severity + " " + Code + ": " + Text;
    }
}
