/*
 * Holds one proposed RaidLayout with its score and explanation text.
 */
namespace AldeRex.Raid
{
    public sealed record RaidCandidate(RaidLayout Layout, double Score, string Why);
}
