/*
 * An immutable record holding one YARA rule match and its metadata.
 */
namespace AldeRex.Ransomware;

public sealed record YaraHit(string Rule, string File, string Family, string Variant, string Description,
                             string Confidence, string Kind, string Source, string Reference, IReadOnlyList<string> Strings);
