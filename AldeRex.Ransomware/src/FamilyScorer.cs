/*
 * Ranks known ransomware families against what a scan observed. Score walks every family in the
 * intel database and tests up to eight kinds of indicator against one ScoringInput. Each match
 * becomes an EvidenceItem on a FamilyCandidate, with a strength no greater than 1. Families with
 * no evidence are dropped. The rest get a score from per-kind weights in the intel scoring config
 * and a ConfidenceLevel from Level, and are returned sorted by score, then by the number of
 * distinct evidence kinds.
 */
using System.Text.RegularExpressions;

namespace AldeRex.Ransomware;

/// <summary>One indicator pointing at a family, with its relative strength.</summary>
public sealed record EvidenceItem(string FamilyId, string Kind, double Strength, string Text);

/// <summary>One family's accumulated score. The scan result is a ranked list of these, not a label.</summary>
public sealed class FamilyCandidate
{
    public required FamilyProfile Family { get; init; }

    private readonly List<EvidenceItem> _evidence = new();
    public List<EvidenceItem> Evidence => _evidence;

    /// <summary>
    /// Score and Confidence are filled in by FamilyScorer.Score; Score is capped at 99.
    /// </summary>
    public double Score { get; set; }
    public ConfidenceLevel Confidence { get; set; }
    /// <summary>
    /// Recomputed on every read by counting distinct Kind strings; Level and the ranking tie-break
    /// both use it.
    /// </summary>
    public int EvidenceKinds => Evidence.Select(e => e.Kind).Distinct().Count();

    /// <summary>Variant name, once one is known. Only YARA rules carry variant names.</summary>
    public string? Variant { get; set; }
}

/// <summary>Everything the scanner observed, in one bag. The scorer reads only these.</summary>
public sealed class ScoringInput
{
    public List<NameInfo> EncryptedNames { get; } = new();
    /// <summary>
    /// Drives the extension check and the "&lt;ext&gt;" note substitution;
    /// FilesWithDominantExtension below only appears in evidence text.
    /// </summary>
    public string? DominantExtension { get; set; }
    public int FilesWithDominantExtension { get; set; }
    public List<RansomNote> Notes { get; } = new();
    public List<YaraHit> Yara { get; } = new();
    public List<long> FooterSizes { get; } = new();
    public List<string> ObservedPatterns { get; } = new();
    public List<string> SampleSha256 { get; } = new();
}

/// <summary>
/// The scoring model. Source quality weights the score; names do not vote on it.
/// </summary>
public static class FamilyScorer
{
    /// <summary>
    /// Whole note file names, compared case-insensitively, that drop a non-"&lt;ext&gt;" note match
    /// to strength 0.25.
    /// </summary>
    private static readonly HashSet<string> GenericNoteNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ".encrypted", ".enc", ".locked", ".crypt", ".crypto", ".secure"
    };

    public static List<FamilyCandidate> Score(IntelDb intel, ScoringInput input)
    {
        // Supplies both the per-kind weights (W) and the confidence thresholds.
        var w = intel.Scoring;
        var result = new List<FamilyCandidate>();

        foreach (var fam in intel.Families)
        {
            var c = new FamilyCandidate { Family = fam };

            // 1. Dominant extension (weight 1.0 specific / 0.35 generic).
            if (input.DominantExtension is { } dom)
            {
                foreach (var ep in fam.Extensions)
                    if (ep.Matches(dom))
                    {
                        // Only the first matching extension pattern counts, because of the break
                        // below.
                        var weight = ep.Specific ? 1.0 : 0.35;
                        c.Evidence.Add(new(fam.Id, "extension", weight,
                            ep.Specific
                                ? $"dominant extension {dom} is a known marker of {fam.Name} ({input.FilesWithDominantExtension} files)"
                                : $"dominant extension {dom} matches {fam.Name} ({ep.Note ?? ep.Value}); generic, used by many"));
                        break;
                    }
            }

            // 2. Encrypted-file name pattern (resolved name -> regex).
            if (fam.FileNamePattern is { Length: > 0 } namePat)
            {
                // Strength is 0.6 + hits/50, capped at 1: 10 matching names give 0.8, and 20 or
                // more give 1.0.
                var hits = input.EncryptedNames.Count(n => Regex.IsMatch(n.FileName, namePat, RegexOptions.IgnoreCase));
                if (hits > 0)
                    c.Evidence.Add(new(fam.Id, "name_pattern_match", Math.Min(1.0, 0.6 + hits / 50.0),
                        $"{hits} encrypted-file name(s) match {fam.Name}'s name pattern"));
            }

            // 3. Note name. The first matching note decides.
            var noteNamed = false;
            foreach (var note in input.Notes)
            {
                foreach (var notePattern in fam.NoteNames)
                {
                    // "<ext>" substitutes the dominant extension.
                    var specific = notePattern.Contains("<ext>");
                    // Skipping here means the null-forgiving read of DominantExtension on the next
                    // line only runs when one is set.
                    if (specific && input.DominantExtension is null) continue;
                    // The leading dot is trimmed and the rest escaped, so ".lock" is inserted as
                    // the literal text "lock".
                    var pattern = specific ? notePattern.Replace("<ext>", Regex.Escape(input.DominantExtension!.TrimStart('.'))) : notePattern;
                    if (Regex.IsMatch(note.FileName, pattern, RegexOptions.IgnoreCase))
                    {
                        // "<ext>" patterns give 1.0; other patterns give 0.8, or 0.25 when the
                        // note name is in GenericNoteNames.
                        var weight = specific ? 1.0 : (GenericNoteNames.Contains(note.FileName) ? 0.25 : 0.8);
                        c.Evidence.Add(new(fam.Id, "ransom_note",
                            weight,
                            specific
                                ? $"ransom note {note.FileName} plus {input.DominantExtension} matches {fam.Name} note convention"
                                : $"ransom note {note.FileName} matches {fam.Name}" + (weight < 0.5 ? " (a very common note name)" : "")));
                        noteNamed = true;
                        break;
                    }
                }
                // Only the first note with any match adds ransom_note evidence, and later notes
                // are not examined.
                if (noteNamed) break;
            }

            // Note keywords.
            foreach (var note in input.Notes)
            {
                // A keyword with any lowercase letter matches case-insensitively; all-uppercase
                // keywords must match exactly. Strength is 0.55 + 0.25 per keyword, capped: one
                // keyword gives 0.8, two or more give 1.0.
                var matched = fam.NoteKeywords.Where(k => note.Text.Contains(k, k.Any(char.IsLower)
                    ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)).ToList();
                if (matched.Count > 0)
                {
                    c.Evidence.Add(new(fam.Id, "ransom_note_keywords", Math.Min(1.0, 0.55 + 0.25 * matched.Count),
                        $"note {note.FileName} contains phrases: " + string.Join(", ", matched.Select(m => "\"" + m + "\""))));
                }
            }

            // 4. YARA hits on this family's extractors.
            foreach (var h in input.Yara.Where(h => h.Family.Equals(fam.Id, StringComparison.OrdinalIgnoreCase)))
            {
                // Any other value, including a missing one, maps to 0.4.
                var conf = h.Confidence switch { "high" => 1.0, "medium" => 0.7, _ => 0.4 };
                // The "bytes" kind is shared with the sample-hash check, so at scoring time only
                // the stronger of the two counts.
                c.Evidence.Add(new(fam.Id, h.Kind == "bytes" ? "bytes" : "ransomware_yara", conf,
                    $"rule {h.Rule} decrypts {Path.GetFileName(h.File)}" +
                    (h.Variant.Length > 0 ? $" variant '{h.Variant}'" : "")));
                // Only fill an unknown variant; never overwrite one.
                if (h.Variant.Length > 0)
                    c.Variant ??= h.Variant;
            }

            // 5. Footer size.
            if (fam.FooterBytes.Count > 0 && input.FooterSizes.Any(fam.FooterBytes.Contains))
                c.Evidence.Add(new(fam.Id, "footer_size", 1.0,
                    $"a file ends with a known {fam.Name} footer length ({string.Join(", ", fam.FooterBytes)})"));

            // 6. Observed format string.
            if (fam.ObservedPattern is { Length: > 0 } fp &&
                input.ObservedPatterns.Any(p => p.Contains(fp, StringComparison.OrdinalIgnoreCase)))
                c.Evidence.Add(new(fam.Id, "footer_size", 0.7,
                    $"observed {fam.Name} file-pattern {fp} in the YARA corpus"));

            // 7. Known sample hash — the strongest single indicator there is (a hash, not a guess).
            if (fam.SampleHashes.Count > 0 &&
                input.SampleSha256.Any(h => fam.SampleHashes.Contains(h, StringComparer.OrdinalIgnoreCase)))
                c.Evidence.Add(new(fam.Id, "bytes", 1.0,
                    $"matches a known {fam.Name} sample by SHA-256"));

            // 8. IoC strings among the notes' contact identifiers.
            var searchable = input.Notes.SelectMany(n => n.Emails.Concat(n.OnionAddresses).Concat(n.ToxIds).Concat(n.Telegram)).ToList();
            // Each family indicator is tested as a case-insensitive substring of every email,
            // onion address, Tox ID and Telegram handle from all notes.
            var iocHits = fam.Indicators.Where(iocStr => searchable.Any(s => s.Contains(iocStr, StringComparison.OrdinalIgnoreCase))).ToList();
            if (iocHits.Count > 0)
                c.Evidence.Add(new(fam.Id, "ioc_match", 1.0,
                    $"{fam.Name} indicator strings present: " + string.Join(", ", iocHits)));

            // Families without evidence are not returned at all. For the rest, each kind
            // contributes its weight times its strongest item. For example, one extension item at
            // 1.0 plus keyword items at 0.8 and 1.0 gives W("extension") +
            // W("ransom_note_keywords"), with the total capped at 99.
            if (c.Evidence.Count == 0) continue;

            // Score = weight(kind) * strength, but each kind counts once — several name matches are
            // not several kinds of corroboration.
            c.Score = Math.Min(99, c.Evidence.GroupBy(e => e.Kind).Sum(g => w.W(g.Key) * g.Max(e => e.Strength)));
            result.Add(c);
        }

        // Levels are assigned only after all scores exist, though each depends only on its own
        // candidate and the config.
        foreach (var c in result)
            c.Confidence = Level(c, w);

        // Equal scores are ordered by more distinct evidence kinds first.
        return result
            .OrderByDescending(c => c.Score)
            .ThenByDescending(c => c.EvidenceKinds)
            .ToList();
    }

    public static ConfidenceLevel Level(FamilyCandidate c, ScoringConfig w)
    {
        // Reads a threshold from the config, or uses the given default when the key is absent.
        double T(string key, double fallback) => w.Thresholds.TryGetValue(key, out var v) ? v : fallback;

        // Confirmed needs both the score threshold and at least three distinct kinds. With the
        // default thresholds, a score of 95 from two kinds is only High, and because scores are
        // capped at 99, a confirmed threshold above 99 can never be met.
        return
            c.Score >= T("confirmed", 90) && c.EvidenceKinds >= 3 ? ConfidenceLevel.Confirmed :
            c.Score >= T("high", 60) ? ConfidenceLevel.High :
            c.Score >= T("medium", 40) ? ConfidenceLevel.Medium :
            c.Score >= T("low", 20) ? ConfidenceLevel.Low : ConfidenceLevel.Unknown;
    }
}
