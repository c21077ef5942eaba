using System;

namespace Calrero.Core.Pipeline
{
    /// <summary>
    /// Pipeline logging hook. Null unless a host installs one, so fits without a host
    /// logger only pay for the conditional checks.
    /// </summary>
    public static class Diagnostics
    {
        /// <summary>
        /// Write sends the message here. Verbose output needs both a host logger and the Verbose
        /// flag.
        /// </summary>
        public static Action<string> Log;

        public static bool Enabled => Log != null;

        /// <summary>
        /// When set, stages also log detail — each join the corner joiner rejects and
        /// each step the refiner accepts. Off by default.
        /// </summary>
        public static bool Verbose;

        public static void Write(string s)
        {
            Log?.Invoke(s);
        }
    }
}
