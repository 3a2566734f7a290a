/*
 * Gathers scored layout candidates and log text, exposing the top-scoring layout.
 */
using System.Collections.Generic;
using System.Linq;

namespace AldeRex.Raid
{
    public sealed class RaidDetection
    {
        public List<RaidCandidate> Candidates { get; } = new();
        public List<string> Log { get; } = new();
        /// <summary>
        /// Null if empty; ties keep the earliest-added candidate, since the sort is stable.
        /// </summary>
        public RaidLayout Best => Candidates.OrderByDescending(c => c.Score).FirstOrDefault()?.Layout;
    }
}
