/*
 * Per-file outcome: facts and name are required and init-only, while the map, level and state
 * texts are set later.
 */
namespace AldeRex.Ransomware;

public sealed class FileResult
{
    public required FileFacts Facts { get; init; }
    public required NameInfo Name { get; init; }

    public EncryptionMap? Map { get; set; }
    public string ContentState { get; set; } = Strings.Unavailable;

    public EncryptionLevel Level { get; set; }

    /// <summary>
    /// Recomputed on every read from Map; gives the unavailable text while Map is null.
    /// </summary>
    public string Pattern => Map?.Describe() ?? Strings.Unavailable;

    public string HeaderState { get; set; } = Strings.Unavailable;
}
