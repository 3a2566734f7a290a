/*
 * Reads a suspected ransom note, turns its bytes into text, gives it one of four format labels,
 * strips markup for two of them, and runs fixed compiled patterns over the result to fill a
 * RansomNote with deduplicated contact, payment and identifier values. Decode picks the encoding,
 * StripRtf and StripHtml produce plain text, and AddUnique trims and deduplicates most extracted
 * values. LooksLikeNoteName is a separate filename filter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace AldeRex.Ransomware;

public static class Notes
{
    /// <summary>
    /// The Bitcoin and Monero patterns leave these options out, so they match case-sensitively.
    /// </summary>
    private static readonly RegexOptions NoteOptions = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant;
    static readonly Regex EmailRegex = new(la.lw.GV(), NoteOptions);
    static readonly Regex OnionRegex = new(la.lw.Gv(), NoteOptions);
    static readonly Regex UrlRegex = new(la.lw.GW(), NoteOptions);
    static readonly Regex ToxRegex = new(la.lw.Gw(), NoteOptions);
    static readonly Regex SessionRegex = new(la.lw.GX(), NoteOptions);
    static readonly Regex TelegramRegex = new(la.lw.Gx(), NoteOptions);
    static readonly Regex TelegramHandleRegex = new(la.lw.GY(), NoteOptions);
    static readonly Regex JabberRegex = new(la.lw.Gy(), NoteOptions);
    static readonly Regex BitcoinRegex = new(la.lw.GZ(), RegexOptions.Compiled);
    static readonly Regex MoneroRegex = new(la.lw.Gz(), RegexOptions.Compiled);
    static readonly Regex IdRegex = new(la.lw.gA(), NoteOptions);
    static readonly Regex ExtensionRegex = new(la.lw.ga(), NoteOptions);
    static readonly Regex PaymentRegex = new(la.lw.gB(), NoteOptions);
    static readonly Regex ThreatRegex = new(la.lw.gb(), NoteOptions);

    /// <summary>
    /// Both tests must pass: the name must end with one of seven suffixes and contain one of
    /// nineteen probes. Because the name is lowercased first, an uppercase probe or suffix could
    /// never match.
    /// </summary>
    public static bool LooksLikeNoteName(string fileName)
    {
        var f = fileName.ToLowerInvariant();
        string[] probes =
        [
            la.lw.fZ(), la.lw.fz(), la.lw.GA(), la.lw.Ga(), la.lw.GB(), la.lw.Gb(), la.lw.GC(), la.lw.Gc(),
            la.lw.GD(), la.lw.Gd(), la.lw.GE(), la.lw.Ge(), la.lw.GF(), la.lw.Gf(), la.lw.GG(), la.lw.Gg(),
            la.lw.GH(), la.lw.Gh(), la.lw.GI()
        ];
        return (f.EndsWith(la.lw.Gi()) || f.EndsWith(la.lw.GJ()) || f.EndsWith(la.lw.Gj()) ||
                f.EndsWith(la.lw.GK()) || f.EndsWith(la.lw.Gk()) || f.EndsWith(la.lw.GL()) || f.EndsWith(la.lw.Gl())) &&
               probes.Any(f.Contains);
    }

    public static RansomNote Parse(string path)
    {
        // Keeps at most the first 4 MiB (4L << 20 = 4,194,304 bytes) of the file.
        var raw = File.ReadAllBytes(path).AsSpan(0, (int)Math.Min(new FileInfo(path).Length, 4L << 20));
        var text = Decode(raw.ToArray());
        // Checks run in priority order: the extension-or-prefix test chooses the label later sent
        // to StripRtf, then a pattern test chooses the StripHtml label, then a test on the trimmed
        // start, and anything else gets the default.
        var fmt = path.EndsWith(la.lw.Gk(), StringComparison.OrdinalIgnoreCase) || text.StartsWith(la.lw.Eu())
                      ? la.lw.Et()
                      : Regex.IsMatch(text, la.lw.GM(), RegexOptions.IgnoreCase)
                            ? la.lw.EL()
                            : text.TrimStart().StartsWith(la.lw.Gm())
                                  ? la.lw.EM()
                                  : la.lw.EI();
        var plain = fmt == la.lw.Et()
                        ? StripRtf(text)
                        : fmt == la.lw.EL()
                            ? StripHtml(text)
                            : text;
        var note = new RansomNote { Path = path, Text = plain.Trim(), Format = fmt };
        // Some searches run over the stripped text and the raw decoded text joined by a separator,
        // so values that markup removal dropped can still be found. The rest search the plain text
        // only.
        var hay = plain + la.lw.GN() + text;
        foreach (Match m in OnionRegex.Matches(hay)) AddUnique(note.OnionAddresses, m.Value);
        foreach (Match m in EmailRegex.Matches(hay)) AddUnique(note.Emails, m.Value);
        foreach (Match m in UrlRegex.Matches(hay))
            if (!m.Value.Contains(la.lw.Gn(), StringComparison.OrdinalIgnoreCase)) AddUnique(note.Urls, m.Value);
        foreach (Match m in ToxRegex.Matches(plain)) AddUnique(note.ToxIds, m.Value);
        foreach (Match m in SessionRegex.Matches(plain)) AddUnique(note.SessionIds, m.Value);
        foreach (Match m in TelegramRegex.Matches(hay)) AddUnique(note.Telegram, m.Value);
        // A fixed prefix goes before the captured handle, so handles land in the same list as full
        // Telegram matches.
        foreach (Match m in TelegramHandleRegex.Matches(plain)) AddUnique(note.Telegram, la.lw.GO() + m.Groups[la.lw.ES()].Value);
        foreach (Match m in JabberRegex.Matches(plain)) AddUnique(note.Jabber, m.Groups[la.lw.Go()].Value);
        foreach (Match m in BitcoinRegex.Matches(plain)) AddUnique(note.BitcoinAddresses, m.Value);
        foreach (Match m in MoneroRegex.Matches(plain)) AddUnique(note.MoneroAddresses, m.Value);
        foreach (Match m in IdRegex.Matches(plain))
        {
            var id = m.Groups[la.lw.GP()].Value;
            // An id needs at least six characters and must not be a repeat. An all-letter id also
            // needs twelve. For example, "ABC123" is kept, "ABCDEFG" is dropped and "ABCDEFGHIJKL"
            // is kept.
            if (id.Length >= 6 && !note.Ids.Any(x => x.Item2 == id))
                if (!id.All(char.IsLetter) || id.Length >= 12)
                    note.Ids.Add((Regex.Replace(m.Groups[la.lw.Gp()].Value.Trim(), la.lw.GQ(), la.lw.aO()), id));
        }
        foreach (Match m in ExtensionRegex.Matches(plain)) AddUnique(note.Extensions, m.Groups[la.lw.Gq()].Value);
        // Only the first eight payment and threat matches are considered.
        foreach (Match m in PaymentRegex.Matches(plain).Take(8)) AddUnique(note.Payment, m.Value);
        foreach (Match m in ThreatRegex.Matches(plain).Take(8)) AddUnique(note.Threats, m.Value);
        // Iterates over a copy so that removing values that also appear as Jabber IDs does not
        // disturb the loop. The Contains test here is case-sensitive.
        foreach (var e in note.Emails.ToList()) if (note.Jabber.Contains(e)) note.Emails.Remove(e);
        return note;
    }

    public static string Decode(byte[] b)
    {
        // A byte-order mark decides the encoding and is skipped before decoding.
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
        int nuls = 0;
        // Counts zero bytes at odd positions within the first 4000 bytes, which is where UTF-16LE
        // ASCII text puts its high bytes.
        for (int i = 1; i < Math.Min(b.Length, 4000); i += 2) if (b[i] == 0) nuls++;
        // For 100 bytes there are 50 odd positions and the threshold is 100/2*0.6 = 30, so 31 or
        // more zero bytes means UTF-16LE without a byte-order mark.
        if (b.Length > 8 && nuls > Math.Min(b.Length, 4000) / 2 * 0.6) return Encoding.Unicode.GetString(b);
        // Strict UTF-8 throws on invalid sequences. Latin-1 then maps every byte to a character,
        // so decoding cannot fail.
        try { return new UTF8Encoding(false, true).GetString(b); } catch (DecoderFallbackException) { return Encoding.Latin1.GetString(b); }
    }

    /// <summary>
    /// Three pattern removals or replacements run first, then entity decoding. Angle brackets
    /// produced by decoding are therefore not removed as tags by those earlier steps.
    /// </summary>
    private static string StripHtml(string h) => Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(Regex.Replace(h, la.lw.GR(), la.lw.aO(), RegexOptions.IgnoreCase | RegexOptions.Singleline), la.lw.Gr(), la.lw.GN(), RegexOptions.IgnoreCase), la.lw.GS(), la.lw.aO())), la.lw.Gs(), la.lw.aO());

    private static string StripRtf(string h)
    {
        // Each match of the first pattern becomes one character by parsing group 1 as hexadecimal;
        // "e9" becomes 233, which is 'é'.
        var s = Regex.Replace(Regex.Replace(Regex.Replace(h, la.lw.GT(), m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString(), RegexOptions.IgnoreCase), la.lw.Gt(), la.lw.GN()), la.lw.GU(), la.lw.A(), RegexOptions.IgnoreCase);
        return s.Replace(la.lw.Gm(), la.lw.A()).Replace(la.lw.Gu(), la.lw.A());
    }

    internal static void AddUnique(List<string> list, string item)
    {
        item = item.Trim().TrimEnd('.', ',', ';');
        if (item.Length > 0 && !list.Contains(item, StringComparer.OrdinalIgnoreCase)) list.Add(item);
    }
}
