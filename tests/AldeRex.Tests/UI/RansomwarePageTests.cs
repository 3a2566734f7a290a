using AldeRex.Core;
using AldeRex.Licensing;
using AldeRex.Ransomware;
using AldeRex.Tests.Ransomware;
using AldeRex.UI.ViewModels;

namespace AldeRex.Tests.UI;

/// <summary>The workbench of the ransomware edition on the evidence set of the Ransomware part's
/// tests; its intel folder (the user's) holds the test's own family.</summary>
public class RansomwarePageTests(RansomCaseFixture fx) : IClassFixture<RansomCaseFixture>
{
    [Fact]
    public async Task A_case_is_created_analysed_read_page_by_page_and_a_saved_profile_keeps_its_fields()
    {
        using var p = new Program(Products.RansomwareStudio);
        RwState.Current.IntelFolder = fx.Dir["intel"];
        RwState.Current.Intel.Reload();

        var cases = p.Page<RwCaseViewModel>();
        Assert.Equal(p.Session.Settings.CasesRoot, RwState.Current.CasesRoot);
        // The buttons ask again whether they may run when what they depend on changes.
        var asked = new List<(object?, bool)>();
        EventHandler ask = (c, _) => asked.Add((c, ((System.Windows.Input.ICommand)c!).CanExecute(null)));
        cases.CreateCommand.CanExecuteChanged += ask;
        cases.Customer = "Ada";
        Assert.Contains((cases.CreateCommand, true), asked);
        cases.CreateCommand.Execute(null);
        Assert.StartsWith(p.Dir["cases"], RwState.Current.Case!.Folder);
        cases.Add(fx.Dir["evidence"], true);
        cases.Add(fx.Dir["HOW_TO_RESTORE.txt"], false, EvidenceRole.Note);
        cases.Add(fx.Dir["sample.dll"], false, EvidenceRole.Sample);
        cases.SelectedCase = cases.Cases.Single();
        cases.SelectedEvidence = cases.Evidence[0];
        cases.DeleteCommand.CanExecuteChanged += ask;
        cases.RemoveCommand.CanExecuteChanged += ask;
        await cases.AnalyzeAsync();
        // While the analysis ran, the case and its evidence could be neither deleted nor removed.
        Assert.Contains((cases.DeleteCommand, false), asked);
        Assert.Contains((cases.RemoveCommand, false), asked);

        var dashboard = Assert.IsType<RwDashboardViewModel>(p.Shell.Current);
        Assert.Equal("XyzLock", dashboard.Headline);
        Assert.Contains(dashboard.Stats, l => l.Value == ".xyz (1)" || l.Value.Contains(".xyz"));

        var files = p.Page<RwFilesViewModel>();
        Assert.Contains(files.Files, f => f.Result.Facts.Name == "report.pdf.xyz");
        var pairs = p.Page<RwEncryptionViewModel>().Pairs;
        Assert.Equal(CipherClass.WeakXor, Assert.Single(pairs).P.Diff.Crypto.Cipher);
        var family = p.Page<RwFamilyViewModel>();
        Assert.Equal("XyzLock", family.Family);
        Assert.Contains(family.Candidates, c => c.FamilyId == "xyzlock");
        var databases = (RwDatabaseViewModel)Navigate(p, typeof(RwDatabaseViewModel));
        Assert.Contains(databases.Lines, l => l.Label == "shop.mdf" && l.Value == nameof(SqlDamage.MetadataDamage));
        var guest = p.Page<RwVirtualViewModel>();
        Assert.Contains(guest.Lines, l => l.Label == "guest.vmdk" && l.Tone == "Ok");
        var recovery = p.Page<RwRecoveryViewModel>();
        Assert.DoesNotContain(recovery.Lines, l => l.Value.Contains("00 %") || l.Value.Contains("000%"));

        p.Page<RwReportsViewModel>().GenerateCommand.Execute(null);
        Assert.Contains(LicenseManager.Explain(Feature.RansomwareReports), p.Ui.Messages);
        Assert.False(Directory.Exists(Path.Combine(RwState.Current.Case.Folder, "reports")));

        // The family is edited and saved: the fields the editor does not show stay.
        var intel = p.Page<RwIntelViewModel>();
        intel.Selected = intel.Families.Single(f => f.Id == "xyzlock");
        intel.EKeywords = "ENCRYPTED BY XYZLOCK\nxyzlock";
        intel.SaveCommand.Execute(null);
        var saved = RwState.Current.Intel.Find("xyzlock")!;
        Assert.True(saved.Custom);
        Assert.Equal("XyzLock decryptor", Assert.Single(saved.Decryptors).Name);
        Assert.True(Assert.Single(saved.Extensions).Specific);

        await p.Page<RwCaseViewModel>().AnalyzeAsync();
        Assert.Contains(RwState.Current.Result!.RecoveryMethods, d => d.Name == "XyzLock decryptor");
    }

    /// <summary>The database page in database mode (the first of its two menu entries).</summary>
    private static object Navigate(Program p, Type type)
    {
        foreach (var n in p.Shell.Nav)
        {
            p.Shell.Navigate(n.Key);
            if (p.Shell.Current!.GetType() == type) return p.Shell.Current;
        }
        throw new InvalidOperationException();
    }
}
