/*
 * Presents the current ransomware analysis held in RwState.Current in four view models: per-file
 * details with a paged hex dump, ransom notes with their extracted indicators, the encryption
 * summary with original/encrypted pairs, and the family verdict with its candidates. Each view
 * model subscribes to RwState.Current.Changed in its constructor and routes the handler through
 * session.Ui.OnUi to Refresh. Refresh clears its collections and refills them from the latest
 * Result. Selection setters chain into ShowSelected, which rebuilds the detail collections. For
 * files, ShowSelected then reads a 4096-byte window from disk for the hex text.
 */
using System.Collections.ObjectModel;
using System.Text;
using AldeRex.Ransomware;

namespace AldeRex.UI.ViewModels;

// === Dateien & Hex ===

public sealed class RwFilesViewModel : ObservableObject, IRefreshable
{
    private readonly Session session;
    private readonly ObservableCollection<RwFileRow> files = [];
    private readonly ObservableCollection<Line> facts = [];
    private readonly ObservableCollection<double> entropy = [];
    public ObservableCollection<RwFileRow> Files => files;
    public ObservableCollection<Line> Facts => facts;
    public ObservableCollection<double> Entropy => entropy;
    public RelayCommand HexPrevCommand { get; }
    public RelayCommand HexNextCommand { get; }
    public RelayCommand HexEndCommand { get; }
    private RwFileRow? selected;
    private string[] cells = [];
    private string hex = Strings.Empty, pattern = Strings.Empty;
    /// <summary>
    /// Start of the 4096-byte window shown in Hex; the paging commands compute their targets from
    /// it.
    /// </summary>
    private long hexOffset;

    public RwFilesViewModel(Session s)
    {
        session = s;
        // Steps back one page, clamped at zero; at offset 1000, Max(0, -3096) gives 0.
        HexPrevCommand = new RelayCommand(() => ShowHex(Math.Max(0, hexOffset - 4096)));
        // Not clamped to the file size; past the end, Read returns 0 and the dump comes out empty.
        HexNextCommand = new RelayCommand(() => ShowHex(hexOffset + 4096));
        // Jumps to the last full page, rounded down to a 16-byte row. For Size 10005: 5909 / 16 *
        // 16 = 5904. Files under 4096 bytes give a negative value, which is clamped to 0.
        HexEndCommand = new RelayCommand(() => { if (selected != null) ShowHex(Math.Max(0, (selected.Result.Facts.Size - 4096) / 16 * 16)); });
        // Subscribed before the first Refresh, so later analysis results rebuild the list.
        RwState.Current.Changed += RwChanged;
        Refresh();
    }

    public void Refresh()
    {
        Files.Clear();
        var analysis = RwState.Current.Result;
        // Most severe level first, then by name, so the first row is the strongest finding.
        if (analysis != null)
            foreach (var file in analysis.Files.OrderByDescending(f => f.Level).ThenBy(f => f.Facts.Name))
                Files.Add(new RwFileRow { Result = file });
        // Goes through the setter, so the details are rebuilt. With an empty list this selects
        // null and clears the details.
        SelectedFile = Files.FirstOrDefault();
    }

    /// <summary>
    /// ShowSelected runs whatever Set returns, so assigning the same row rebuilds the details and
    /// resets the hex view to offset 0.
    /// </summary>
    public RwFileRow? SelectedFile { get => selected; set { Set(ref selected, value); ShowSelected(); } }
    public string[] Cells { get => cells; private set => Set(ref cells, value); }
    public string Hex { get => hex; private set => Set(ref hex, value); }
    /// <summary>
    /// Computed from hexOffset and selected, so it has no backing field; it is empty while nothing
    /// is selected.
    /// </summary>
    public string HexTitle => selected != null ? string.Format(Strings.RwHexTitle, hexOffset, hexOffset, selected.Result.Facts.Size) : Strings.Empty;
    public string Pattern { get => pattern; private set => Set(ref pattern, value); }

    private void ShowSelected()
    {
        Facts.Clear();
        Entropy.Clear();
        if (selected == null)
        {
            Cells = [];
            Hex = Strings.Empty;
            Pattern = Strings.Empty;
            return;
        }
        var file = selected.Result;
        Facts.Add(new Line(Strings.Path, file.Facts.Path));
        Facts.Add(new Line(Strings.Size, string.Format(Strings.UnitBytes, file.Facts.Size)));
        // An empty hash means it was not computed, and a placeholder text is shown instead.
        Facts.Add(new Line("SHA-256", file.Facts.Sha256.Length > 0 ? file.Facts.Sha256 : Strings.RwNotComputed));
        Facts.Add(new Line("SHA-1", file.Facts.Sha1));
        Facts.Add(new Line("MD5", file.Facts.Md5));
        Facts.Add(new Line(Strings.RwOriginalExt, file.Name.OriginalExtension ?? Strings.RwNone));
        Facts.Add(new Line(Strings.RwAppendedExt, file.Name.AppendedExtension ?? Strings.RwNone));
        Facts.Add(new Line(Strings.RwDetectedFormat, file.Facts.DetectedFormat ?? Strings.Unknown));
        Facts.Add(new Line(Strings.Header, file.Facts.HeaderHex));
        Facts.Add(new Line(Strings.HeaderState, file.HeaderState));
        Facts.Add(new Line(Strings.Entropy, string.Format(Strings.RwEntropyValue, file.Facts.Entropy)));
        Facts.Add(new Line(Strings.Verdict, AnalysisResult.LevelName(file.Level)));
        Facts.Add(new Line(Strings.RwContent, file.ContentState, selected.Tone));
        // With no map, the null-conditional yields null, the comparison is false and the row is
        // skipped.
        if (file.Map?.TrailerBytes > 0)
            Facts.Add(new Line(Strings.RwGarbageTail, string.Format(Strings.UnitBytes, file.Map.TrailerBytes)));
        if (file.Facts.AsciiStrings.Count > 0)
            Facts.Add(new Line(Strings.RwStrings, string.Join(Crypto.E.Get(1), file.Facts.AsciiStrings.Where(s => s.Length >= 8).Take(8))));

        Cells = RwState.MapCells(file.Map, 200);
        // Both map accesses are null-conditional, so with no map this evaluates to an empty
        // string. Evidence entries are appended after the description.
        Pattern = file.Map?.Describe() + (file.Map?.Evidence.Count > 0 ? Crypto.E.Get(360) + string.Join(Crypto.E.Get(360), file.Map.Evidence.Select(e => Crypto.E.Get(169) + e)) : Strings.Empty);
        if (file.Map is { Blocks.Count: > 0 })
        {
            var blocks = file.Map.Blocks;
            // Downsamples the block map to at most 240 bars.
            var count = Math.Min(240, blocks.Count);
            for (var i = 0; i < count; i++)
            {
                // Picks evenly spaced blocks; the long cast keeps i * Count from overflowing int.
                // With 600 blocks: i=1 gives index 2 and i=239 gives index 597.
                var b = blocks[(int)((long)i * blocks.Count / count)];
                // Bar heights are fixed per block kind and scaled by 7, not measured entropy:
                // Encrypted 56, Sparse 52.5, Empty 1.4, Intact 31.5, any other kind 42.
                Entropy.Add(b.Kind switch { BlockKind.Encrypted => 8d, BlockKind.Sparse => 7.5, BlockKind.Empty => 0.2, BlockKind.Intact => 4.5, _ => 6d } * 7);
            }
        }

        // Every new selection starts the dump at the beginning of the file.
        ShowHex(0);
    }

    private void ShowHex(long offset)
    {
        if (selected == null) return;
        hexOffset = offset;
        var output = new StringBuilder();
        try
        {
            // FileShare.ReadWrite lets the file be read while another process holds it open for
            // writing.
            using var stream = new FileStream(selected.Result.Facts.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            stream.Position = offset;
            var buffer = new byte[4096];
            var read = stream.Read(buffer);
            // Each row holds an offset label, 16 hex bytes with an extra gap after the eighth,
            // then the printable characters.
            for (var i = 0; i < read; i += 16)
            {
                output.Append((offset + i).ToString(Strings.RwHexOffsetFormat)).Append(Crypto.E.Get(252));
                for (var j = 0; j < 16; j++)
                    output.Append(i + j < read ? $"{buffer[i + j]:X2} " : Strings.Empty).Append(j == 7 ? " " : Strings.Empty);
                output.Append(' ');
                for (var j = 0; j < 16 && i + j < read; j++)
                    output.Append(buffer[i + j] is >= 32 and < 127 ? (char)buffer[i + j] : '.');
                output.Append('\n');
            }
        }
        catch (IOException ex)
        {
            output.Append(ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            output.Append(ex.Message);
        }
        Hex = output.ToString();
        OnPropertyChanged(Crypto.E.Get(664));
    }

    /// <summary>
    /// Refresh mutates bound collections, so it is run through session.Ui.OnUi rather than directly
    /// on the raising thread.
    /// </summary>
    private void RwChanged() => session.Ui.OnUi(Refresh);
}

public sealed class RwNotesViewModel : ObservableObject, IRefreshable
{
    private readonly Session session;
    private readonly ObservableCollection<RansomNote> notes = [];
    private readonly ObservableCollection<Line> indicators = [];
    private RansomNote? selected;
    public ObservableCollection<RansomNote> Notes => notes;
    public ObservableCollection<Line> Indicators => indicators;

    public RwNotesViewModel(Session s)
    {
        session = s;
        RwState.Current.Changed += RwChanged;
        Refresh();
    }

    /// <summary>
    /// Like the file view, the setter rebuilds the indicator list on every assignment.
    /// </summary>
    public RansomNote? SelectedNote { get => selected; set { Set(ref selected, value); ShowSelected(); } }
    public string Text => selected?.Text ?? Strings.Empty;
    public void Refresh()
    {
        Notes.Clear();
        var analysis = RwState.Current.Result;
        if (analysis != null)
            foreach (var note in analysis.Notes)
                Notes.Add(note);
        SelectedNote = Notes.FirstOrDefault();
    }

    private void ShowSelected()
    {
        Indicators.Clear();
        // Raised before the null return, so the notification also fires when the selection is
        // cleared.
        OnPropertyChanged(Crypto.E.Get(665));
        var note = selected;
        if (note == null) return;
        Indicators.Add(new Line(Strings.File, note.FileName + Crypto.E.Get(127) + note.Format + Crypto.E.Get(44)));
        // Joins the values of one group and adds a row only when the result is non-empty, so empty
        // categories stay hidden.
        void Add(string title, IEnumerable<string> values)
        {
            var text = string.Join(Crypto.E.Get(123), values);
            if (text.Length > 0) Indicators.Add(new Line(title, text));
        }
        Add(Strings.RwHints, note.Ids.Select(i => i.Item1 + Crypto.E.Get(162) + i.Item2));
        Add(Strings.RwMails, note.Emails);
        Add("Onion", note.OnionAddresses);
        Add("Telegram", note.Telegram);
        Add("TOX", note.ToxIds);
        Add("Session", note.SessionIds);
        Add(Strings.RwJabber, note.Jabber);
        Add("BTC", note.BitcoinAddresses);
        Add("XMR", note.MoneroAddresses);
        // Links are capped at 10; payment terms and threats below are capped at 4 each.
        Add(Strings.RwLinks, note.Urls.Take(10));
        Add(Strings.RwExtensions, note.Extensions);
        Add(Strings.RwPaymentTerms, note.Payment.Take(4));
        Add(Strings.RwThreats, note.Threats.Take(4));
        var families = RwState.Current.Intel.Families.Where(
            f => f.NoteKeywords.Any(k => note.Text.Contains(k, StringComparison.OrdinalIgnoreCase) && k.Length > 3))
            .Select(f => f.Name).ToList();
        if (families.Count > 0)
            Indicators.Add(new Line(Strings.RwFamilyIndicators, string.Join(Crypto.E.Get(123), families) + Strings.RwNotMatch, Tone.Warn));
    }

    private void RwChanged() => session.Ui.OnUi(Refresh);
}

public sealed class RwEncryptionViewModel : ObservableObject, IRefreshable
{
    private readonly Session session;
    private readonly ObservableCollection<Line> summary = [];
    private readonly ObservableCollection<string> evidence = [];
    private readonly ObservableCollection<PairRowVm> pairs = [];
    private readonly ObservableCollection<RwFileRow> files = [];
    public ObservableCollection<Line> Summary => summary;
    public ObservableCollection<string> Evidence => evidence;
    public ObservableCollection<PairRowVm> Pairs => pairs;
    public ObservableCollection<RwFileRow> Files => files;

    public RwEncryptionViewModel(Session s)
    {
        session = s;
        RwState.Current.Changed += RwChanged;
        Refresh();
    }

    public void Refresh()
    {
        Summary.Clear();
        Evidence.Clear();
        Pairs.Clear();
        Files.Clear();
        var analysis = RwState.Current.Result;
        // Without a result, every collection stays empty after the clears above.
        if (analysis == null) return;
        Summary.Add(new Line(Strings.Verdict, analysis.LevelText));
        Summary.Add(new Line(Strings.RwEncryptionType, analysis.EncryptionType));
        Summary.Add(new Line(Strings.RwPattern, analysis.EncryptionPattern));
        Summary.Add(new Line(Strings.Header, analysis.HeaderState));
        foreach (var line in analysis.TypeEvidence)
            Evidence.Add(line);
        foreach (var pair in analysis.Pairs)
            Pairs.Add(new PairRowVm(pair));
        // Lists only files rated above None, largest first, capped at 40.
        foreach (var file in analysis.Files
                     .Where(f => f.Level > EncryptionLevel.None)
                     .OrderByDescending(f => f.Facts.Size)
                     .Take(40))
            Files.Add(new RwFileRow { Result = file });
    }

    private void RwChanged() => session.Ui.OnUi(Refresh);
}

/// <summary>
/// Read-only wrapper; every property is recomputed on each read, so Cells calls MapCells again on
/// every access.
/// </summary>
public sealed class PairRowVm(PairResult p)
{
    public PairResult P => p;
    public string Title => Path.GetFileName(P.Original) + Strings.RwPairArrow + Path.GetFileName(P.Encrypted);
    public string Text => string.Format(Crypto.E.Get(1254), P.Diff.ChangedFraction, P.Diff.Changed.Count, P.Diff.Pattern.Describe(), P.Diff.Crypto.Cipher);
    public string[] Cells => RwState.MapCells(P.Diff.Pattern, 200);
    public IEnumerable<string> Findings => P.Diff.Crypto.Findings.Select(a => a.Title + Crypto.E.Get(162) + a.Evidence);
}

// === Familie & Profil ===

public sealed class RwFamilyViewModel : ObservableObject, IRefreshable
{
    private readonly Session session;
    private readonly ShellViewModel shell;
    private readonly ObservableCollection<CandidateSummary> candidates = [];
    private readonly ObservableCollection<string> unique = [];
    public ObservableCollection<CandidateSummary> Candidates => candidates;
    public ObservableCollection<string> Unique => unique;
    public RelayCommand CreateProfileCommand { get; }

    public RwFamilyViewModel(Session s, ShellViewModel shell)
    {
        session = s;
        this.shell = shell;
        CreateProfileCommand = new RelayCommand(() =>
        {
            // The static flag is set before navigating, so the target view model can see it once
            // navigation happens.
            RwIntelViewModel.PrefillFromCase = true;
            shell.Navigate(ia.lk.dT());
        }, () => RwState.Current.HasResult);
        RwState.Current.Changed += RwChanged;
        Refresh();
    }

    public string Family => RwState.Current.Result?.Family ?? Strings.Unknown;
    public string Variant => RwState.Current.Result?.Variant ?? Strings.Unknown;
    /// <summary>
    /// A numeric confidence is shown only when a family id was assigned; otherwise Unknown.
    /// </summary>
    public string Confidence => RwState.Current.Result is { FamilyId: not null } r
        ? $"{r.Confidence:0}{Crypto.E.Get(170)}{AldeRex.Ransomware.Reports.Confidence(r)}"
        : Strings.Unknown;
    /// <summary>
    /// True only when a result exists without a family id. With no result at all it is false, while
    /// Family still reads Unknown.
    /// </summary>
    public bool IsUnknown => RwState.Current.Result is { FamilyId: null } r;

    public void Refresh()
    {
        Candidates.Clear();
        Unique.Clear();
        // These notifications come before the null return, so bound text also updates when the
        // result is cleared.
        OnPropertyChanged(Crypto.E.Get(806));
        OnPropertyChanged(Crypto.E.Get(1678));
        OnPropertyChanged(Crypto.E.Get(538));
        OnPropertyChanged(Crypto.E.Get(434));
        CreateProfileCommand.Refresh();
        var analysis = RwState.Current.Result;
        if (analysis == null) return;
        foreach (var candidate in analysis.Candidates)
            Candidates.Add(candidate);
        foreach (var indicator in analysis.UniqueIndicators)
            Unique.Add(indicator);
    }

    private void RwChanged() => session.Ui.OnUi(Refresh);
}
