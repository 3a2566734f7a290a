/*
 * Links an original file and its encrypted counterpart to a required, init-only DiffResult.
 */
namespace AldeRex.Ransomware;

public sealed class PairResult
{
    public string Original { get; set; } = Strings.Unavailable;
    public string Encrypted { get; set; } = Strings.Unavailable;
    public required DiffResult Diff { get; init; }
}
