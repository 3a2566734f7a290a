/*
 * Record of one mapped region with kind, verdict, marker count and sampling flag.
 */
namespace AldeRex.Ransomware
{
    public record MapBlock(long Offset, int Length, BlockKind Kind, Verdict Verdict, int Markers, bool Sampled);
}
