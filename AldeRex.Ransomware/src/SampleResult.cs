/*
 * Pairs a sample's required file facts with PE info, which stays null until assigned.
 */
namespace AldeRex.Ransomware;

public sealed class SampleResult
{
    public required FileFacts Facts { get; init; }
    public PeInfo? Pe { get; set; }
}
