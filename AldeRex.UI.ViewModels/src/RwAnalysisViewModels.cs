/*
 * View models for four screens of a ransomware analysis: YARA hits and custom rule authoring,
 * database encryption or reference-copy comparison, virtual disk and backup findings, and recovery
 * potential. Each one reads the shared RwState.Current.Result and hooks RwState.Current.Changed so
 * that Refresh runs through session.Ui.OnUi. Each Refresh clears its collections and rebuilds them
 * from the current result. When no result exists, the views stay mostly empty. Only the YARA rule
 * files are listed without a result, and a few screens show a placeholder message instead.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using AldeRex.Ransomware;

namespace AldeRex.UI.ViewModels;

/// <summary>YARA results and rule authoring.</summary>
public sealed class RwYaraViewModel : ObservableObject, IRefreshable
{
    private readonly Session session;
    public RwYaraViewModel(Session s)
    {
        session = s;
        TestRuleCommand = new RelayCommand(Test);
        SaveRuleCommand = new RelayCommand(Save);
        OpenRulesFolderCommand = new RelayCommand(() => {
            // The folder path is IntelFolder plus two localized segments. CreateDirectory does
            // nothing if the folder already exists, so opening it works on first use.
            string folder = Path.Combine(RwState.Current.IntelFolder, Loc.L.KScanRule, Loc.L.KScanRules);
            Directory.CreateDirectory(folder);
            session.Ui.OpenPath(folder);
        });
        // The Changed event may fire off the UI thread, so Refresh is passed through OnUi because
        // it changes bound collections.
        RwState.Current.Changed += () => session.Ui.OnUi(Refresh);
        Refresh();
    }
    public ObservableCollection<YaraHit> Hits { get; } = new ObservableCollection<YaraHit>();
    public ObservableCollection<string> RuleFiles { get; } = new ObservableCollection<string>();
    public string RuleName { get; set; } = Loc.L.KCustomRule;
    /// <summary>
    /// The default rule text is a localized prefix, the current local time formatted with
    /// RuleDateFormat, and a localized template body.
    /// </summary>
    private string ruleText = Loc.L.KImplant + DateTime.Now.ToString(Loc.L.RuleDateFormat) + Loc.L.RuleTemplateBody;
    public string RuleText { get => ruleText; set => Set(ref ruleText, value); }
    private string ruleStatus = Loc.L.Blank;
    public string RuleStatus { get => ruleStatus; set => Set(ref ruleStatus, value); }
    /// <summary>
    /// Summary is computed rather than stored, so Refresh must raise its change notice by hand.
    /// </summary>
    public string Summary => RwState.Current.Intel.RuleFiles.Count + Loc.L.KRansomwareFamilyRw;
    public RelayCommand TestRuleCommand { get; }
    public RelayCommand SaveRuleCommand { get; }
    public RelayCommand OpenRulesFolderCommand { get; }
    public void Refresh()
    {
        // The rule files are listed even when there is no analysis result. Only Hits depends on
        // Result.
        Hits.Clear(); RuleFiles.Clear();
        foreach (var f in RwState.Current.Intel.RuleFiles) RuleFiles.Add(f);
        var result = RwState.Current.Result;
        if (result != null) foreach (var h in result.Yara) Hits.Add(h);
        OnPropertyChanged(nameof(Summary));
    }
    private void Test()
    {
        try
        {
            // The rule is checked before anything is written, so a syntax error reaches the catch
            // below without leaving a temp file behind.
            YaraEngine.Check(RuleText);
            // The temp file name is a localized prefix, the first 8 characters of a new GUID, and
            // a localized suffix. Repeated tests therefore do not reuse a name.
            string path = Path.Combine(Path.GetTempPath(), Loc.L.KCustomRuleTest + Guid.NewGuid().ToString(Loc.L.GuidFormat).Substring(0, 8) + Loc.L.KRule);
            File.WriteAllText(path, RuleText);
            int matches = 0;
            var result = RwState.Current.Result;
            // Candidate files are note paths, then file paths, then sample paths, with duplicates
            // removed and a cap of 200 in that order. With no result the list is empty, and the
            // test only compiles the rule and reports zero matches in zero files.
            var files = result != null ? result.Notes.Select(n => n.Path)
                .Concat(result.Files.Select(f => f.Facts.Path))
                .Concat(result.Samples.Select(s => s.Facts.Path)).Distinct().Take(200).ToList()
                : new System.Collections.Generic.List<string>();
            try
            {
                using (var engine = new YaraEngine(new[] { path }))
                    foreach (var f in files)
                        if (File.Exists(f)) matches += engine.Scan(f, false).Count;
            }
            // The temp rule file is deleted even when the scan throws.
            finally { File.Delete(path); }
            RuleStatus = Loc.L.KTestedRuleural + matches + Loc.L.KInFilesCheckedFor + files.Count + Loc.L.KScanningLimit;
        }
        catch (Exception e) { RuleStatus = Loc.L.KRulerror + e.Message; }
    }
    private void Save()
    {
        // Refresh runs after a successful save so the new rule file appears in RuleFiles.
        try { RwState.Current.Intel.SaveCustomRule(RuleName, RuleText); RuleStatus = Loc.L.KRowSaved; Refresh(); }
        catch (Exception e) { RuleStatus = Loc.L.SaveRuleError + e.Message; }
    }
}

/// <summary>Database encryption judgement and reference comparison.</summary>
public sealed class RwDatabaseViewModel : ObservableObject, IRefreshable
{
    private readonly Session session;
    /// <summary>
    /// Chooses which of two views this instance renders: the reference comparison or the candidate
    /// databases.
    /// </summary>
    private readonly bool reference;
    public RwDatabaseViewModel(Session s, bool reference)
    {
        session = s;
        this.reference = reference;
        // Both add commands are enabled only while a case is open, because AddEvidence uses
        // RwState.Current.Case.
        AddReferenceCommand = new RelayCommand(() => AddEvidence(EvidenceRole.Reference, Loc.L.KReferenceDatabase), () => RwState.Current.HasCase);
        AddDatabaseCommand = new RelayCommand(() => AddEvidence(EvidenceRole.CandidateVictim, Loc.L.KEncryptedDatabase), () => RwState.Current.HasCase);
        RwState.Current.Changed += () => session.Ui.OnUi(Refresh);
        Refresh();
    }
    public string Title => reference ? Loc.L.ReferenceTitle : Loc.L.DatabaseTitle;
    public ObservableCollection<Line> Lines { get; } = new ObservableCollection<Line>();
    public ObservableCollection<string> Evidence { get; } = new ObservableCollection<string>();
    public ObservableCollection<CellRow> Maps { get; } = new ObservableCollection<CellRow>();
    public RelayCommand AddReferenceCommand { get; }
    public RelayCommand AddDatabaseCommand { get; }

    private void AddEvidence(EvidenceRole role, string title)
    {
        string path = session.Ui.PickFile(title, Loc.L.KSQLServerFileRow);
        // A null path means the file picker was cancelled, and nothing is recorded.
        if (path == null) return;
        var c = RwState.Current.Case;
        // The size is read from disk when the evidence is added, so a file that vanishes after
        // picking makes FileInfo.Length throw.
        c.Evidence.Add(new EvidenceRef { Path = path, Role = role, Size = new FileInfo(path).Length });
        CaseStore.Save(c);
        // The case is saved first, then RwState is touched, and then the user is informed.
        RwState.Current.Touch();
        session.Ui.Inform(Loc.L.EvidenceAddedTitle, Loc.L.EvidenceAddedText);
    }
    public void Refresh()
    {
        Lines.Clear(); Evidence.Clear(); Maps.Clear();
        var result = RwState.Current.Result;
        if (result == null) return;
        if (reference)
        {
            // In reference mode the reference state is shown first. After it come up to 40 lost
            // system pages as bad-toned lines.
            Lines.Add(new Line(Loc.L.ReferenceLabel, result.ReferenceState, Loc.L.KRowClean));
            var comparison = result.ReferenceComparison;
            if (comparison != null)
            {
                foreach (var f in comparison.Findings) Evidence.Add(f);
                foreach (var (page, role, state) in comparison.LostSystemPages.Take(40))
                    Lines.Add(new Line(Loc.L.PagePrefix + page, role + Loc.L.RoleStateSeparator + state + Loc.L.LostPageSuffix, Loc.L.ToneBad));
            }
            else Evidence.Add(Loc.L.NoReferenceComparison);
        }
        else
        {
            // With no databases, a single message is shown and no maps are built.
            if (result.Databases.Count == 0) { Evidence.Add(Loc.L.KNotFoundSqlevidence); return; }
            foreach (var db in result.Databases)
            {
                // The tone follows the damage kind: Unknown is good, EncryptedBody is bad, and any
                // other value is warn.
                Lines.Add(new Line(Path.GetFileName(db.Path), db.Damage.ToString(),
                    db.Damage == SqlDamage.Unknown ? Loc.L.ToneGood : (db.Damage == SqlDamage.EncryptedBody ? Loc.L.ToneBad : Loc.L.ToneWarn)));
                Lines.Add(new Line(Loc.L.PagesLabel, $"{db.Pages:N0}{Loc.L.Separator}{db.Valid:N0}{Loc.L.ValidSuffix}{db.Encrypted:N0}{Loc.L.EncryptedSuffix}{db.EncryptedPercent:N1}{Loc.L.PercentSuffix}{db.Zero:N0}{Loc.L.ZeroSuffix}{db.Other:N0}{Loc.L.OtherSuffix}", Loc.L.KRowClean));
                if (db.Boot?.Valid == true) Lines.Add(new Line(Loc.L.KSystemDatabase, $"{db.Boot.Name}{Loc.L.NameVersionSeparator}{db.Boot.VersionName}{Loc.L.CompatibilityPrefix}{db.Boot.Compatibility}", Loc.L.KRowClean));
                // At most 12 critical pages are listed, and only those whose State string differs
                // from the localized ok state.
                foreach (var p in db.Critical.Where(p => p.State != Loc.L.PageStateOk).Take(12))
                    Lines.Add(new Line(Loc.L.PagePrefix + p.Page, p.Role + Loc.L.Separator + p.State, Loc.L.ToneBad));
                foreach (var e in db.Evidence) Evidence.Add(e);
                // Page counts become byte sizes at 8192 bytes per page. For example, 1000 pages
                // give a Size of 8,192,000. Both values of each encrypted run are scaled the same
                // way, so a run of (10, 20) becomes (81920, 163840).
                var map = new EncryptionMap { Size = db.Pages * 8192L, TrailerBytes = db.FooterBytes };
                foreach (var run in db.EncryptedRuns.Take(5000))
                    map.Encrypted.Add(new ByteRange(run.Item1 * 8192L, run.Item2 * 8192L));
                // Each database gets one map row drawn with 200 cells, and only its first 5000
                // runs are included.
                Maps.Add(new CellRow(RwState.MapCells(map, 200)));
            }
        }
    }
}

/// <summary>Virtual disk and Veeam backup findings.</summary>
public sealed class RwVirtualViewModel : ObservableObject, IRefreshable
{
    private readonly Session session;
    public RwVirtualViewModel(Session s)
    {
        session = s;
        RwState.Current.Changed += () => session.Ui.OnUi(Refresh);
        Refresh();
    }
    public ObservableCollection<Line> Lines { get; } = new ObservableCollection<Line>();
    public void Refresh()
    {
        Lines.Clear();
        var result = RwState.Current.Result;
        if (result == null) return;
        foreach (var v in result.VirtualDisks)
        {
            // A disk is toned good when at least one guest volume was found and bad otherwise. Its
            // chain members, evidence and notes follow as plain lines.
            Lines.Add(new Line(Path.GetFileName(v.Path), v.Verdict, v.GuestVolumes.Count > 0 ? Loc.L.ToneGood : Loc.L.ToneBad));
            foreach (var c in v.Chain) Lines.Add(new Line(Loc.L.KMemberOfDescriptor, c, Loc.L.KRowClean));
            foreach (var e in v.Evidence.Concat(v.Notes)) Lines.Add(new Line(Loc.L.Blank, e, Loc.L.KRowClean));
        }
        foreach (var b in result.Backups)
        {
            // A backup is good when any slot has its boolean Item2 set. Failing that, it is warn
            // if any samples held blocks, and bad otherwise.
            Lines.Add(new Line(Path.GetFileName(b.Path), b.Verdict,
                b.Slots.Any(x => x.Item2) ? Loc.L.ToneGood : (b.SamplesWithBlocks > 0 ? Loc.L.ToneWarn : Loc.L.ToneBad)));
            foreach (var slot in b.Slots)
                Lines.Add(new Line(Loc.L.OffsetPrefix + slot.Item1.ToString(Loc.L.OffsetFormat), slot.Item3, Loc.L.KRowClean));
            foreach (var e in b.Evidence) Lines.Add(new Line(Loc.L.Blank, e, Loc.L.KRowClean));
        }
        // A placeholder line is shown only when neither disks nor backups produced any line.
        if (Lines.Count == 0) Lines.Add(new Line(Loc.L.Blank, Loc.L.NoVirtualFindings, Loc.L.KRowClean));
    }
}

/// <summary>Recovery potential judgement, decryption methods, and next steps.</summary>
public sealed class RwRecoveryViewModel : ObservableObject, IRefreshable
{
    private readonly Session session;
    public RwRecoveryViewModel(Session s)
    {
        session = s;
        RwState.Current.Changed += () => session.Ui.OnUi(Refresh);
        Refresh();
    }
    public ObservableCollection<Line> Lines { get; } = new ObservableCollection<Line>();
    public ObservableCollection<string> Reasons { get; } = new ObservableCollection<string>();
    public ObservableCollection<Decryptor> Methods { get; } = new ObservableCollection<Decryptor>();
    public ObservableCollection<string> Steps { get; } = new ObservableCollection<string>();
    /// <summary>
    /// Shows the recovery enum name in upper case, or the localized "no" text when there is no
    /// result.
    /// </summary>
    public string Potential => RwState.Current.Result?.Recovery.ToString().ToUpperInvariant() ?? Loc.L.KNo;
    /// <summary>
    /// With no result the switch sees null and falls to the neutral tone.
    /// </summary>
    public string PotentialTone => RwState.Current.Result?.Recovery switch
    {
        RecoveryPotential.High => Loc.L.ToneGood,
        RecoveryPotential.Medium => Loc.L.ToneWarn,
        RecoveryPotential.Low => Loc.L.ToneBad,
        _ => Loc.L.ToneNeutral
    };
    public void Refresh()
    {
        Lines.Clear(); Reasons.Clear(); Methods.Clear(); Steps.Clear();
        // Change notices are raised before the null check, so the computed properties also update
        // when the result is cleared.
        OnPropertyChanged(nameof(Potential)); OnPropertyChanged(nameof(PotentialTone));
        var result = RwState.Current.Result;
        if (result == null) return;
        Lines.Add(new Line(Loc.L.FamilyLabel, result.Family, Loc.L.KRowClean));
        Lines.Add(new Line(Loc.L.KRecoveryPotential, result.LevelText, Loc.L.KRowClean));
        Lines.Add(new Line(Loc.L.EncryptionLabel, result.EncryptionType, Loc.L.KRowClean));
        Lines.Add(new Line(Loc.L.HeaderLabel, result.HeaderState, Loc.L.KRowClean));
        Lines.Add(new Line(Loc.L.KSystemDatabase, result.DatabaseState, Loc.L.KRowClean));
        Lines.Add(new Line(Loc.L.ReferenceStateLabel, result.ReferenceState, Loc.L.KRowClean));
        // Confidence appears only when a family was identified. It joins the whole-number
        // percentage with the value from Reports.Confidence(result).
        Lines.Add(new Line(Loc.L.ConfidenceLabel, result.FamilyId != null ? $"{result.Confidence:0}%{Loc.L.KEvidenceTotal}{AldeRex.Ransomware.Reports.Confidence(result)}{Loc.L.ConfidenceSuffix}" : Loc.L.KNo, Loc.L.KRowClean));
        foreach (var s in result.RecoveryReasons) Reasons.Add(s);
        foreach (var m in result.RecoveryMethods) Methods.Add(m);
        foreach (var s in result.NextSteps) Steps.Add(s);
    }
}
