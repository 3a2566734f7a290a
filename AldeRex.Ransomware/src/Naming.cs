using System.Text.RegularExpressions;

namespace AldeRex.Ransomware;

/// <summary>The decomposition of one encrypted file's name (spec §9.12 essentials, §9.11 sweep).</summary>
public sealed record NameInfo(string FileName, string OriginalName, string? OriginalExtension,
    string? AppendedExtension, string? AppendedPart, string? EmbeddedId, string? EmbeddedEmail, string Pattern);

/// <summary>
/// Filename breakdown for the detail/sweep views - name, original extension, appended extension/part, any
/// embedded ID or email, and which naming pattern it matched. No reversal - the Original Name column leads with
/// a plain extension and a note.
/// </summary>
public static partial class Names
{
    // ---------- the three naming patterns ----------
    [GeneratedRegex(@"^(?<name>.+?)_id-(?<id>[A-Fa-f0-9]+)(?<mail>@[^\s@]+\.[A-Za-z]{2,})?(?<ext>\..+)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex IdName();

    [GeneratedRegex(@"^(?<name>.+?)_(?<known>\w+-(ReadMeToDecrypt|DECRYPT|Readme))(?<ext>\..+)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex KnownAppended();

    /// <summary>
    /// It is anchored at both ends and the name part is lazy, so the split comes at the first "_"
    /// after a name that has its own extension ("report.docx_x7"); "annual_report.docx" is left
    /// alone.
    /// </summary>
    [GeneratedRegex(@"^(?<name>.+?\.[^._]+)_(?<part>[\w@.-]+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex UnknownAppended();

    // ---------- parsing ----------
    public static NameInfo Parse(string fileName)
    {
        // The first pattern that matches wins. The unknown-text pattern goes last because it
        // matches any name with an extension, then "_" and word characters, dots, @ or hyphens.
        foreach ((Regex regex, string pattern) in new (Regex, string)[]
        {
            (IdName(), "id_email_appended"),
            (KnownAppended(), "known_extension_appended"),
            (UnknownAppended(), "unknown_text_appended"),
        })
        {
            Match match = regex.Match(fileName);
            if (!match.Success)
            {
                continue;
            }
            // For example, "report.docx_id-1A2B.xyz" matches the id pattern with name
            // "report.docx", which gives original extension ".docx" and appended part
            // "_id-1A2B.xyz".
            string name = match.Groups["name"].Value;
            string ext = match.Groups["ext"].Value;
            string? originalExtension = Extension(name);
            return new NameInfo(
                FileName: fileName,
                OriginalName: name,
                OriginalExtension: originalExtension,
                AppendedExtension: ext.Length > 0 ? ext : null,
                AppendedPart: fileName[name.Length..],
                EmbeddedId: match.Groups["id"].Success ? match.Groups["id"].Value : null,
                EmbeddedEmail: match.Groups["mail"].Success ? match.Groups["mail"].Value : null,
                Pattern: pattern);
        }

        // "Document.pdf.locky" pattern: because "Extensions" are actually appended to the original name (not
        // replacing it), the appended part is usually not a known encryptable type - only a whole-file-name
        // heuristic OF "original.original-ext.ransomext pattern" is left to try when the regex above doesn't
        // already match it.
        string[] parts = fileName.Split('.');
        // This fallback runs only when no regex matched. A dotless name, or two segments whose
        // second is a recognised format, goes straight to the plain result at the end.
        if (parts.Length >= 3 || (parts.Length == 2 && Formats.ForExtension(parts[1]) == Formats.Unknown))
        {
            // The scan runs right to left, so the rightmost recognised format marks where the
            // original name ends; a listed token never does, so "photo.png.locky" keeps ".locky"
            // as its appended extension. Segment 0 is never tested.
            for (int index = parts.Length - 1; index >= 1; index--)
            {
                if (Formats.ForExtension(parts[index]) != Formats.Unknown && !UnknownAppendedTokens.Contains(parts[index]))
                {
                    // If that is the last segment, nothing is treated as appended.
                    if (index == parts.Length - 1)
                    {
                        return new NameInfo(fileName, fileName, "." + parts[index], null, string.Empty, null, null,
                            "no_appended_extension");
                    }
                    // For example, "a.pdf.x1.x2" with pdf recognised and x1, x2 not gives original
                    // "a.pdf" and appended part ".x1.x2". It gets the multi-segment pattern
                    // because two segments follow.
                    string original = string.Join('.', parts[..(index + 1)]);
                    return new NameInfo(
                        FileName: fileName,
                        OriginalName: original,
                        OriginalExtension: "." + parts[index],
                        AppendedExtension: "." + parts[^1],
                        AppendedPart: fileName[original.Length..],
                        EmbeddedId: null,
                        EmbeddedEmail: null,
                        Pattern: parts.Length - 1 - index > 1 ? "full_multi_segment_extension" : "full_known_extension");
                }
            }
            // Only two-segment names reach this point with no segment matched.
            if (parts.Length == 2)
            {
                return new NameInfo(fileName, parts[0], null, "." + parts[1], "." + parts[1], null, null,
                    "half_known_extension");
            }
            // With three or more segments and none recognised, everything before the last dot is
            // the original name.
            return new NameInfo(fileName, string.Join('.', parts[..^1]), null, "." + parts[^1], "." + parts[^1], null,
                null, "half_unknown_extension");
        }

        return new NameInfo(fileName, fileName, parts.Length > 1 ? "." + parts[^1] : null, null, string.Empty, null,
            null, "no_appended_extension");
    }

    /// <summary>The extension of a name (from its last dot), or null when it has none.</summary>
    private static string? Extension(string name)
    {
        int dot = name.LastIndexOf('.');
        // A leading dot, as in ".profile", counts as no extension, while a trailing dot yields
        // ".".
        if (dot <= 0)
        {
            return null;
        }
        return name[dot..];
    }

    // ---------- the dominant naming among a set of files (the examples line) ----------
    /// <summary>The most common appended extension among a folder's encrypted names, with its file count.</summary>
    public static (string Extension, int Count)? Dominant(IEnumerable<NameInfo> names)
    {
        // Grouping ignores case and OrderByDescending is stable, so on a tie the group seen first
        // wins. The result is null when no name has an appended extension, including empty input.
        return names.Where(name => name.AppendedExtension is not null)
                    .GroupBy(name => name.AppendedExtension!, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(group => group.Count())
                    .FirstOrDefault() is { } best
            ? (best.Key, best.Count())
            : null;
    }

    /// <summary>
    /// Tokens are compared against whole dot-separated segments, ignoring case.
    /// </summary>
    private static readonly HashSet<string> UnknownAppendedTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "locked", "encrypt", "locky", "lockfile", "crypt", "enc", "lock", "TeslaCrypt", "SUPERCrypt", "CryptoWall",
        "TheTrumps", "zzzzz", "CTB", "ExpediterCrypt", "CHIP", "cry", "crypto", "SerbianCrypt", "KenCrypt",
        "ZULCrypt", "NBACrypt", "NullCrypt",
        "alfa", "ctbl", "ctb2", "CRYPTOSHIELD", "Alpha2019", "Haha", "lokked", "locklock", "suppppp",
        "hacked", "Stygian", "taotao", "dhjfg", "DXXD", "nuoa", "Wbdk", "8lock8", "Locker", "russia", "smtp",
    };
}
