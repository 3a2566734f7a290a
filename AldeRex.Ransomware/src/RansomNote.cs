namespace AldeRex.Ransomware;

/// <summary>The ransom-note text and the contacts extracted from it - strings inside the safety limits.</summary>
public sealed class RansomNote
{
    /// <summary>Which note this is (a folder can hold several).</summary>
    public required string Path {
        // Because it is required and init-only, every note must be given its path when created,
        // and the path cannot change afterwards.
        get;
        init;
    }

    /// <summary>
    /// This is fully qualified because the Path property hides System.IO.Path inside this class.
    /// </summary>
    public string FileName => System.IO.Path.GetFileName(this.Path);

    /// <summary>The decoded note text.</summary>
    public string Text {
        // Text is empty by default, so an unset note yields an empty Excerpt rather than null.
        get;
        init;
    } = string.Empty;

    /// <summary>"utf-8", "utf-16 LE", "utf-16 BE" or "binary".</summary>
    public string Format {
        // "utf-8" is assumed unless whoever creates the note sets another value.
        get;
        init;
    } = "utf-8";

    // ---------- extracted contacts (spec §3.6 items 3-4) ----------
    public List<string> Emails { get; } = [];
    public List<string> OnionAddresses { get; } = [];
    public List<string> Urls { get; } = [];
    public List<string> ToxIds { get; } = [];
    public List<string> SessionIds { get; } = [];
    public List<string> Telegram { get; } = [];
    public List<string> Jabber { get; } = [];
    public List<string> BitcoinAddresses { get; } = [];
    public List<string> MoneroAddresses { get; } = [];
    /// <summary>Other personal IDs the note carries (victim ID, reference, key code).</summary>
    public List<(string Kind, string Value)> Ids { get; } = [];

    /// <summary>Encrypted-file extensions the note tells the victim to look for.</summary>
    public List<string> Extensions { get; } = [];

    /// <summary>Formal organisation names the note claims to be from (police, court, agency).</summary>
    public List<string> NamesClaimed { get; } = [];

    /// <summary>Payment and negotiation instructions (wallets, ransom amount, the site to use).</summary>
    public List<string> Payment { get; } = [];

    /// <summary>Threats and notes about file names shown as proof.</summary>
    public List<string> Threats { get; } = [];

    /// <summary>
    /// The note's text, cut to a readable excerpt - the full note stays in the PDF. 600 characters odd is plenty
    /// for "what is this note telling the victim" without dumping a whole ransom letter into a UI panel.
    /// </summary>
    public string Excerpt => Text.Length <= 600 ? Text : Text[..600] + "\u2026";
}
