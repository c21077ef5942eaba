using System.Collections.Generic;
using Calrero.Core.Geometry;

namespace Calrero.Core.Pipeline
{
    /// <summary>
    /// One representative point standing in for a group of raw samples,
    /// carrying the indices of the raw points it covers.
    /// </summary>
    public sealed class Representative
    {
        public Vec2 Position;
        /// <summary>
        /// Each raw index belongs to one representative, so every raw point lands in exactly one
        /// chain, the unassigned list or the isolated list.
        /// </summary>
        public List<int> RawIndices = new List<int>();
    }
}
