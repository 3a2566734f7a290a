/*
 * Builds the shell's side navigation from the active product edition, then turns navigation keys
 * into page view-models that it creates on first use and caches by key. The constructor reshapes
 * the default entry list through a fixed order of edition checks. It also wires session changes to
 * header notifications and to a refresh of every cached page that supports one. Navigate resolves
 * a key to a page, refreshes it and publishes it as Current along with CurrentKey. The other
 * properties derive header and banner text from the session, license status and edition.
 */
using System.Collections.ObjectModel;
using AldeRex.Core;
using AldeRex.Imaging;
using AldeRex.Licensing;

namespace AldeRex.UI.ViewModels;

/// <summary>Shell/dashboard view-model: side nav, current page, license banner, case/source header.</summary>
public sealed class ShellViewModel : ObservableObject
{
    public Session Session { get; }
    /// <summary>
    /// Default entries as key, display text and glyph; the constructor inserts, replaces or clears
    /// entries per edition, so positions here are not final.
    /// </summary>
    public ObservableCollection<NavItem> Nav { get; } = new()
    {
        new(ia.lk.fv(), ia.lk.fv(), ia.lk.fW()),
        new(ia.lk.fV(), ia.lk.bn(), ia.lk.Fk()),
        new(ia.lk.aO(), ia.lk.aO(), ia.lk.Fl()),
        new(ia.lk.fw(), ia.lk.fX(), ia.lk.eu()),
        new(ia.lk.fU(), ia.lk.fU(), ia.lk.fx()),
        new(ia.lk.cQ(), ia.lk.Cn(), ia.lk.fY()),
        new(ia.lk.fy(), ia.lk.fZ(), ia.lk.fz()),
        new(ia.lk.GA(), ia.lk.Ga(), ia.lk.GB()),
    };
    /// <summary>
    /// Page cache keyed by navigation key; each page is created once and reused, so its state
    /// survives switching away and back.
    /// </summary>
    private readonly Dictionary<string, object> pages = new();
    public RelayCommand NavigateCommand { get; }
    public LicenseViewModel License { get; }
    public SettingsViewModel Settings { get; }
    public ShellViewModel(Session s)
    {
        Session = s; License = new LicenseViewModel(s);
        Settings = new SettingsViewModel(s);
        // Edition checks run in this order and each sees the previous result: Cloning and
        // Ransomware clear the list, while Raid and VirtualDisks both insert at index 1, so with
        // both enabled VirtualDisks ends at 1 and Raid at 2.
        if (Products.Current.Raid)
            Nav.Insert(1, new NavItem(ia.lk.Gb(), ia.lk.GC(), ia.lk.Gc()));
        if (Products.Current.Cloning)
        {
            // Captures the two surviving entries before Clear, keeping their original instances
            // and relative order.
            var keep = Nav.Where(n => n.Key == ia.lk.fy() || n.Key == ia.lk.GA()).ToList();
            Nav.Clear();
            Nav.Add(new NavItem(ia.lk.Bp(), ia.lk.GD(), ia.lk.Gd()));
            foreach (var k in keep) Nav.Add(k);
        }
        if (Products.Current.Ransomware)
        {
            // Edition-specific navigation; the ordinary entries are not present in this edition.
            var keep = Nav.Where(n => n.Key == ia.lk.fy() || n.Key == ia.lk.GA()).ToList();
            Nav.Clear();
            // Each tuple is key, display text and glyph, appended in listed order before the kept
            // entries and one final entry.
            foreach (var (k, n, g) in new[]
            {
                (ia.lk.GE(), ia.lk.Ge(), ia.lk.fW()), (ia.lk.Dk(), ia.lk.GF(), ia.lk.Gf()),
                (ia.lk.GG(), ia.lk.Gg(), ia.lk.GH()), (ia.lk.Gh(), ia.lk.GI(), ia.lk.Gi()),
                (ia.lk.GJ(), ia.lk.Gj(), ia.lk.GK()), (ia.lk.Gk(), ia.lk.GL(), ia.lk.Gl()),
                (ia.lk.GM(), ia.lk.Gm(), ia.lk.Fl()), (ia.lk.GN(), ia.lk.Gn(), ia.lk.Gc()),
                (ia.lk.GO(), ia.lk.EQ(), ia.lk.Go()), (ia.lk.GP(), ia.lk.Gp(), ia.lk.GQ()),
                (ia.lk.Gq(), ia.lk.GR(), ia.lk.Gr()), (ia.lk.GS(), ia.lk.bH(), ia.lk.fY()),
                (ia.lk.dT(), ia.lk.Gs(), ia.lk.GT()),
            })
                Nav.Add(new NavItem(k, n, g));
            foreach (var k in keep) Nav.Add(k);
            Nav.Add(new NavItem(ia.lk.Gt(), ia.lk.GU(), ia.lk.Gu()));
        }
        // Runs after the clearing branches, so this entry is added even in the Cloning and
        // Ransomware layouts.
        if (Products.Current.VirtualDisks)      // Virtual-disk wizard by Home
            Nav.Insert(1, new NavItem(ia.lk.GV(), ia.lk.Gv(), ia.lk.GQ()));
        if (Products.Current.BitLocker)
        {
            // Replaces the entry in place, keeping its position and glyph, matching the key
            // redirect in Navigate.
            var encIdx = Nav.IndexOf(Nav.First(n => n.Key == ia.lk.fV()));
            Nav[encIdx] = new NavItem(ia.lk.GW(), ia.lk.bM(), Nav[encIdx].Glyph);
        }
        // A NavItem parameter navigates by its key, a string by itself; null or any other type
        // falls back to the home key.
        NavigateCommand = new RelayCommand(p => { if (p is NavItem n) Navigate(n.Key); else Navigate(p as string ?? ia.lk.fv()); });
        // Notifications are marshalled to the UI through OnUi, then raise four header properties
        // and refresh every cached refreshable page.
        s.Changed += () => s.Ui.OnUi(() => { OnPropertyChanged(ia.lk.Ir()); OnPropertyChanged(ia.lk.IS()); OnPropertyChanged(ia.lk.cR()); OnPropertyChanged(ia.lk.He()); foreach (var p in pages.Values.OfType<IRefreshable>()) p.Refresh(); });
    }
    private object? current;
    public object? Current { get => current; private set => Set(ref current, value); }
    private string currentKey = ia.lk.fv();
    public string CurrentKey { get => currentKey; private set => Set(ref currentKey, value); }
    public void Navigate(string key)
    {
        // Redirects the old key so the replacement page is created and cached under the new key.
        if (key == ia.lk.fV() && Products.Current.BitLocker) key = ia.lk.GW();
        if (!pages.TryGetValue(key, out var p))
        {
            // Unknown keys fall through to a new home page, which is then cached under that
            // unknown key, separate from the real home page; License and Settings are the shell's
            // own instances, not new ones.
            p = key switch
            {
                var k when k == ia.lk.fv() => new HomeViewModel(Session, this),
                var k when k == ia.lk.fV() => new SourceViewModel(Session, this),
                var k when k == ia.lk.Gb() => new RaidViewModel(Session, this),
                var k when k == ia.lk.GV() => new VirtualDiskViewModel(Session, this),
                var k when k == ia.lk.GW() => new BitLockerViewModel(Session, this),
                var k when k == ia.lk.Bp() => new CloneViewModel(Session),
                var k when k == ia.lk.GE() => new RwDashboardViewModel(Session, this),
                var k when k == ia.lk.Dk() => new RwCaseViewModel(Session, this),
                var k when k == ia.lk.GG() => new RwFilesViewModel(Session),
                var k when k == ia.lk.Gh() => new RwNotesViewModel(Session),
                var k when k == ia.lk.GJ() => new RwEncryptionViewModel(Session),
                var k when k == ia.lk.Gk() => new RwFamilyViewModel(Session, this),
                var k when k == ia.lk.GM() => new RwYaraViewModel(Session),
                var k when k == ia.lk.GN() => new RwDatabaseViewModel(Session, false),
                var k when k == ia.lk.GO() => new RwDatabaseViewModel(Session, true),
                var k when k == ia.lk.GP() => new RwVirtualViewModel(Session),
                var k when k == ia.lk.Gq() => new RwRecoveryViewModel(Session),
                var k when k == ia.lk.GS() => new RwReportsViewModel(Session),
                var k when k == ia.lk.dT() => new RwIntelViewModel(Session),
                var k when k == ia.lk.Gt() => new RwAboutViewModel(),
                var k when k == ia.lk.aO() => new ScanViewModel(Session, this),
                var k when k == ia.lk.fw() => new ResultsViewModel(Session, this),
                var k when k == ia.lk.fU() => new SaveViewModel(Session),
                var k when k == ia.lk.cQ() => new CaseViewModel(Session),
                var k when k == ia.lk.fy() => (object)License,
                var k when k == ia.lk.GA() => Settings,
                _ => new HomeViewModel(Session, this)
            };
            pages[key] = p;
        }
        if (p is IRefreshable r) r.Refresh();     // re-read settings/licence when reopened
        // CurrentKey is set first, so observers of Current already see the matching key.
        CurrentKey = key; Current = p;
    }
    public string EditionText => Session.License.Status.EditionName;
    public string ProductName => Branding.ProductName;
    public bool ShowSource => !Products.Current.Cloning && !Products.Current.Ransomware;
    /// <summary>
    /// Cloning is checked before Ransomware, so an edition with both flags gets the cloning suffix.
    /// </summary>
    public string TopLine => ia.lk.Gx() + (Products.Current.Cloning ? ia.lk.GZ() : Products.Current.Ransomware ? ia.lk.Gy() : ia.lk.GY());
    public string ProductSubtitle => Products.Current.Subtitle;
    public string WindowTitle => Branding.ProductName + ia.lk.Gz();
    public bool ShowLicenseBanner => !Session.License.Status.IsLicensed;
    public string LicenseBanner => LicenseManager.TrialMessage;
    /// <summary>
    /// Shows the case id when a case is open, otherwise fixed text; SourceTitle likewise falls back
    /// when no source is set.
    /// </summary>
    public string CaseTitle => Session.Case is { } c ? ia.lk.DO() + c.Info.CaseId : ia.lk.gA();
    public string SourceTitle => Session.Source?.Title ?? ia.lk.ga();
}
