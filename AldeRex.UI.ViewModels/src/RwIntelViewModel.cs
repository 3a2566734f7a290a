/*
 * Backs the editor for ransomware family profiles. It mirrors the shared intel store from
 * RwState.Current into bindable lists, shows the selected profile as label and value rows, and
 * round-trips an editable profile through flat text fields. Selecting a profile, New and the case
 * prefill all load the edit fields through FillEditFields. Save parses the fields back, merges in
 * the stored values the editor does not show, and writes the result as a custom profile before
 * rebuilding the lists. Other code can set the static PrefillFromCase flag to ask for a draft
 * built from the current diagnosis on the next Refresh.
 */
using System.Text.RegularExpressions;
using AldeRex.Core;
using AldeRex.Ransomware;
using System.Collections.ObjectModel;

namespace AldeRex.UI.ViewModels;

public sealed class RwIntelViewModel : ObservableObject, IRefreshable
{
    /// <summary>設定しておくと次回表示で、診断結果から傾向ファイル下書きを作る。</summary>
    public static bool PrefillFromCase;

    public ObservableCollection<FamilyProfile> Families { get; } = new();
    public ObservableCollection<ExtensionEntry> Extensions { get; } = new();
    public ObservableCollection<Line> Details { get; } = new();

    private FamilyProfile? selected;
    private string status = UiStrings.a();
    private readonly Session session;
    /// <summary>
    /// Refresh runs at construction, so a pending PrefillFromCase request is consumed here if a
    /// diagnosis result already exists.
    /// </summary>
    public RwIntelViewModel(Session s) { session = s; NewCommand = new RelayCommand(New); SaveCommand = new RelayCommand(Save); ReloadCommand = new RelayCommand(Reload); Refresh(); }

    /// <summary>傾向集の件数サマリー。</summary>
    public string Summary => $"{RwState.Current.Intel.Families.Count}{UiStrings.Er()}{RwState.Current.Intel.Families.Count(g => g.Custom)}{UiStrings.ES()}{RwState.Current.Intel.Extensions.Count}{UiStrings.Es()}{RwState.Current.Intel.RuleFiles.Count}{UiStrings.ET()}{RwState.Current.Intel.Updated}{UiStrings.Cj()}";

    /// <summary>
    /// Each assignment rebuilds Details from scratch. The name, extensions, note names and keywords
    /// rows are always added, the other rows only when present or non-empty, and each decryptor
    /// gets its own row. The same profile is then loaded into the edit fields, so choosing a row
    /// overwrites any unsaved edits.
    /// </summary>
    public FamilyProfile? Selected { get => selected; set { Set(ref selected, value); Details.Clear(); if (value is null) { return; } Details.Add(new(UiStrings.Ey(), value.Name + (value.Custom ? UiStrings.Ez() : UiStrings.EZ()))); if (value.Aliases.Count > 0) { Details.Add(new(UiStrings.eA(), string.Join(UiStrings.Dh(), value.Aliases))); } if (value.Variants.Count > 0) { Details.Add(new(UiStrings.ea(), string.Join(UiStrings.eB(), value.Variants))); } Details.Add(new(UiStrings.eb(), string.Join(UiStrings.Dh(), value.Extensions.Select(e_ => e_.Kind == UiStrings.Il() ? UiStrings.IM() + e_.Value + UiStrings.IM() : e_.Value)))); if (value.FileNamePattern is not null) { Details.Add(new(UiStrings.eC(), value.FileNamePattern)); } Details.Add(new(UiStrings.ec(), string.Join(UiStrings.Dh(), value.NoteNames))); Details.Add(new(UiStrings.eD(), string.Join(UiStrings.Dh(), value.NoteKeywords))); if (value.Encryption.Length > 0) { Details.Add(new(UiStrings.Ep(), value.Encryption)); } if (value.Algorithms.Length > 0) { Details.Add(new(UiStrings.ed(), value.Algorithms)); } if (value.ObservedPattern is not null) { Details.Add(new(UiStrings.eE(), value.ObservedPattern)); } if (value.FooterBytes.Count > 0) { Details.Add(new(UiStrings.ee(), string.Join(UiStrings.Dh(), value.FooterBytes))); } foreach (var d in value.Decryptors) { Details.Add(new(UiStrings.eF(), d.Name + UiStrings.c() + d.Source + UiStrings.ef() + d.Compatibility)); } if (value.References.Count > 0) { Details.Add(new(UiStrings.eG(), string.Join(UiStrings.eB(), value.References))); } if (value.Indicators.Count > 0) { Details.Add(new(UiStrings.eg(), string.Join(UiStrings.Dh(), value.Indicators))); } if (value.FirstSeen.Length > 0) { Details.Add(new(UiStrings.eH(), value.FirstSeen)); } if (value.Notes is not null) { Details.Add(new(UiStrings.Cm(), value.Notes)); } FillEditFields(value); } }

    /// <summary>追加ファイルの編集欄。</summary>
    public string EId { get; set; } = UiStrings.a();
    public string EName { get; set; } = UiStrings.a();
    public string EVariant { get; set; } = UiStrings.a();
    public string EExtensions { get; set; } = UiStrings.a();
    public string ENoteNames { get; set; } = UiStrings.a();
    public string EKeywords { get; set; } = UiStrings.a();
    public string EIndicators { get; set; } = UiStrings.a();
    public string EPattern { get; set; } = UiStrings.a();
    public string EFooters { get; set; } = UiStrings.a();
    public string EHashes { get; set; } = UiStrings.a();
    public string ENotes { get; set; } = UiStrings.a();
    public string Status { get => status; set => Set(ref status, value); }

    public RelayCommand NewCommand { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand ReloadCommand { get; }

    /// <summary>内蔵＋追加ファイルを反映して一覧を再構築する。</summary>
    public void Refresh()
    {
        // Both lists are cleared and refilled, so observers see a full rebuild; custom profiles
        // sort ahead of built-in ones, then by name.
        Families.Clear();
        Extensions.Clear();
        foreach (var profile in RwState.Current.Intel.Families.OrderBy(g => g.Custom ? 0 : 1)
            .ThenBy(g => g.Name))
        {
            Families.Add(profile);
        }
        foreach (var entry in RwState.Current.Intel.Extensions)
        {
            Extensions.Add(entry);
        }
        // Summary is computed from the store, so it needs an explicit notification after the lists
        // are rebuilt.
        OnPropertyChanged(nameof(Summary));

        if (!PrefillFromCase)
        {
            return;
        }
        var result = RwState.Current.Result;
        // Without a diagnosis result the flag stays set, so the request waits for a later Refresh.
        if (result is null)
        {
            return;
        }
        // The flag is cleared before building, so the draft is made once per request.
        PrefillFromCase = false;
        // The id uses the dominant extension without its leading dots and lower-cased, e.g.
        // ".LOCKED" gives "locked" after the prefix; with no dominant extension a formatted
        // timestamp is used instead. An unrecognized family gets a name built from the extension,
        // and a recognized one keeps its family name. The observed pattern comes from the first
        // file with a positive level.
        var draft = new FamilyProfile
        {
            Id = UiStrings.Et() + (result.DominantExtension?.TrimStart('.').ToLowerInvariant()
                ?? DateTime.Now.ToString(UiStrings.EU())),
            Name = result.FamilyId is null
                    ? UiStrings.Eu() + (result.DominantExtension ?? UiStrings.EV()) + UiStrings.ak()
                    : result.Family,
            Created = DateTime.Now.ToString(UiStrings.DD()),
            Notes = UiStrings.Ev() + result.CaseId + UiStrings.EW() + result.EncryptionPattern,
            ObservedPattern = result.Files.Where(f_ => f_.Level > 0).Select(f_ => f_.Pattern)
                .FirstOrDefault(),
        };
        if (result.DominantExtension is not null)
        {
            draft.Extensions.Add(new ExtensionPattern
            {
                Kind = UiStrings.Ew(),
                Value = result.DominantExtension,
            });
        }
        foreach (var note in result.Notes)
        {
            // File names are regex-escaped because Save checks note names as regular expressions,
            // e.g. "README.txt" becomes "README\.txt" before the wrapping strings are added.
            draft.NoteNames.Add(UiStrings.EX() + Regex.Escape(note.FileName) + UiStrings.Ex());
        }
        foreach (var note in result.Notes)
        {
            // Contacts are gathered from every note in note order, without removing duplicates.
            draft.Indicators.AddRange(note.Emails);
            draft.Indicators.AddRange(note.OnionAddresses);
            draft.Indicators.AddRange(note.Telegram);
            draft.Indicators.AddRange(note.ToxIds);
        }
        // Only positive trailer sizes are kept, each distinct size once; files with no map or no
        // trailer are skipped.
        draft.FooterBytes.AddRange(result.Files.Where(f_ => f_.Map?.TrailerBytes > 0)
            .Select(f_ => f_.Map!.TrailerBytes!.Value).Distinct());
        draft.SampleHashes.AddRange(result.Samples.Select(s_ => s_.Facts.Sha256));

        // The draft is only loaded into the edit fields and is not stored; it is written only if
        // the user saves.
        FillEditFields(draft);
        Status = UiStrings.EY();
    }

    /// <summary>編集欄へ読み込む。</summary>
    private void FillEditFields(FamilyProfile g)
    {
        EId = g.Id;
        EName = g.Name;
        // Save splits extensions and footers on commas, variants on semicolons, and note names,
        // keywords, indicators and hashes on line breaks. The join strings here must produce those
        // separators for the fields to round-trip.
        EVariant = string.Join(UiStrings.eB(), g.Variants);
        EExtensions = string.Join(UiStrings.Dh(), g.Extensions.Select(e_ => e_.Kind == UiStrings.Il()
            ? UiStrings.IM() + e_.Value + UiStrings.IM() : e_.Value));
        ENoteNames = string.Join(UiStrings.dG(), g.NoteNames);
        EKeywords = string.Join(UiStrings.dG(), g.NoteKeywords);
        EIndicators = string.Join(UiStrings.dG(), g.Indicators);
        EPattern = g.ObservedPattern ?? UiStrings.a();
        EFooters = string.Join(UiStrings.Dh(), g.FooterBytes);
        EHashes = string.Join(UiStrings.dG(), g.SampleHashes);
        ENotes = g.Notes ?? UiStrings.a();
        // The edit properties are plain auto-properties with no notification of their own. After
        // loading, change events are raised for the eleven names in this array so the bound fields
        // refresh.
        foreach (var p_ in new[] { UiStrings.eh(), UiStrings.eI(), UiStrings.ei(), UiStrings.eJ(), UiStrings.ej(), UiStrings.eK(), UiStrings.ek(), UiStrings.eL(), UiStrings.el(), UiStrings.eM(), UiStrings.em() })
        {
            OnPropertyChanged(p_);
        }
    }

    /// <summary>
    /// Splits on any of the given characters, trims each piece and drops the empty ones, e.g. " a
    /// ;; b " split on ';' gives ["a", "b"].
    /// </summary>
    private static List<string> Tokens(string s, params char[] by) => s.Split(by, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    private void Save()
    {
        // Id and name must be non-blank; otherwise nothing is saved and the status reports it.
        if (EId.Trim().Length == 0 || EName.Trim().Length == 0) { Status = UiStrings.eN(); return; }
        FamilyProfile g = new() { Id = EId.Trim(), Name = EName.Trim(), Variants = Tokens(EVariant, ';'), Extensions = Tokens(EExtensions, ',').Select(v => v.StartsWith('/') && v.EndsWith('/') && v.Length > 2 ? new ExtensionPattern { Kind = UiStrings.Il(), Value = v[1..^1] } : new ExtensionPattern { Kind = UiStrings.Ew(), Value = v.StartsWith('.') ? v : UiStrings.Cj() + v }).ToList(), NoteNames = Tokens(ENoteNames, '\n', '\r'), NoteKeywords = Tokens(EKeywords, '\n', '\r'), Indicators = Tokens(EIndicators, '\n', '\r'), ObservedPattern = EPattern.Trim().Length > 0 ? EPattern.Trim() : null, FooterBytes = Tokens(EFooters, ',').Select(v => long.TryParse(v, out var x) ? x : -1L).Where(x => x > 0).ToList(), SampleHashes = Tokens(EHashes, '\n', '\r', ','), Notes = ENotes, Created = DateTime.Now.ToString(UiStrings.DD()) };
        // What the editor does not show is kept from the profile saved under this id, so saving
        // never drops it; extensions keep their kind and flags.
        if (RwState.Current.Intel.Find(g.Id) is { } old)
        {
            (g.Aliases, g.FileNamePattern, g.Algorithms, g.Encryption, g.Decryptors, g.References, g.FirstSeen, g.Created)
                = (old.Aliases, old.FileNamePattern, old.Algorithms, old.Encryption, old.Decryptors, old.References, old.FirstSeen, old.Created ?? g.Created);
            // Edited extensions are matched to the stored ones by value, ignoring case.
            foreach (var e in g.Extensions)
                if (old.Extensions.FirstOrDefault(o => o.Value.Equals(e.Value, StringComparison.OrdinalIgnoreCase)) is { } o)
                    (e.Kind, e.Specific, e.Note) = (o.Kind, o.Specific, o.Note);
        }
        // Every note name must compile as a regular expression. The first one that does not stops
        // the save before anything is written, and the status shows it.
        foreach (string p in g.NoteNames) { try { _ = new Regex(p); } catch (ArgumentException) { Status = UiStrings.en() + p + UiStrings.eO(); return; } }
        // After writing, Refresh rebuilds the lists so the saved profile appears among the custom
        // ones at the top.
        RwState.Current.Intel.SaveCustom(g); Status = UiStrings.eo() + g.Name + UiStrings.eP() + RwState.Current.IntelFolder + UiStrings.ep(); Refresh();
    }

    /// <summary>
    /// Loads a blank profile with a timestamped id into the edit fields only; the lists and the
    /// store stay untouched until Save.
    /// </summary>
    private void New() => FillEditFields(new FamilyProfile
    {
        Id = UiStrings.eQ() + DateTime.Now.ToString(UiStrings.EU()),
        Name = UiStrings.eq(),
    });

    private void Reload()
    {
        // The store is reread first so that Refresh rebuilds from the new contents.
        RwState.Current.Intel.Reload();
        Refresh();
    }
}
