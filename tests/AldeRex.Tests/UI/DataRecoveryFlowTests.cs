using AldeRex.Core;
using AldeRex.Licensing;
using AldeRex.UI;
using AldeRex.UI.ViewModels;
using AldeRex.Tests.FileSystems;

namespace AldeRex.Tests.UI;

public class DataRecoveryFlowTests
{
    /// <summary>A FAT16 image with a text file, a folder, a deleted file, and a PNG in its free space.</summary>
    private static string Image(TempDir dir)
    {
        var img = dir["card.img"];
        File.WriteAllText(dir["readme.txt"], "Hello from the card.\n");
        File.WriteAllBytes(dir["gone.bin"], Fs.Bytes(20_000, 50));
        Tool.Run("truncate", "-s", "16M", img);
        Tool.Run("mkfs.vfat", "-F", "16", "-n", "CARD", img);
        Tool.Run("mcopy", "-i", img, dir["readme.txt"], "::/readme.txt");
        Tool.Run("mmd", "-i", img, "::/Photos");
        Tool.Run("mcopy", "-i", img, dir["gone.bin"], "::/Gone file.bin");
        Tool.Run("mdel", "-i", img, "::/Gone file.bin");
        using (var f = new FileStream(img, FileMode.Open)) { f.Position = 14 << 20; f.Write(Samples.Png(32, 32)); }
        return img;
    }

    private static async Task<ResultsViewModel> Scan(Program p, bool deep)
    {
        var scan = p.Page<ScanViewModel>();
        scan.Deep = deep;
        await scan.StartCommand.ExecuteAsync();
        return Assert.IsType<ResultsViewModel>(p.Shell.Current);
    }

    [Fact]
    public async Task An_image_is_scanned_browsed_ticked_and_saving_is_refused_unlicensed()
    {
        using var p = new Program();
        p.Ui.Picks.Enqueue(Image(p.Dir));
        p.Page<SourceViewModel>().UseImageCommand.Execute(null);
        Assert.IsType<ScanViewModel>(p.Shell.Current);
        Assert.Equal("card.img", p.Session.Source!.Title);

        var results = await Scan(p, deep: false);
        var volume = Assert.Single(results.Tree);
        Assert.Equal("CARD", volume.Volume!.FileSystem.Label);
        results.SelectedNode = volume;
        Assert.Equal(new[] { "Photos", "Gone file.bin", "readme.txt" }, results.Rows.Select(r => r.Name));
        var gone = results.Rows.Single(r => r.Name == "Gone file.bin");
        Assert.Equal("Deleted", gone.Status);

        results.SelectedRow = results.Rows.Single(r => r.Name == "readme.txt");
        Assert.Equal("Hello from the card.\n", results.PreviewText);

        gone.IsChecked = true;
        results.Rows.Single(r => r.Name == "readme.txt").IsChecked = true;
        Assert.Equal(2, p.Session.Selection.Count);
        Assert.Equal(20_000 + 21, p.Session.Selection.Bytes);
        Assert.All(p.Session.Selection.Files, f => Assert.Equal("card.img", f.relative));

        results.RecoverCommand.Execute(null);
        var save = Assert.IsType<SaveViewModel>(p.Shell.Current);
        save.Destination = p.Dir["out"];
        await save.SaveCommand.ExecuteAsync();
        Assert.Contains(LicenseManager.Explain(Feature.Save), p.Ui.Messages);
        Assert.False(Directory.Exists(p.Dir["out"]));
    }

    [Fact]
    public async Task A_deep_scan_shows_the_carved_node_and_the_case_page_writes_the_report()
    {
        using var p = new Program();
        p.Session.Source = new RecoverySource { Block = AldeRex.Disk.DiskImage.Open(Image(p.Dir)), Title = "card.img" };
        var results = await Scan(p, deep: true);
        var carved = Assert.Single(results.Tree, n => n.Title.StartsWith("FILE"));
        carved.IsExpanded = true;
        var png = Assert.Single(carved.Children);
        Assert.Equal("png", png.CarvedCategory);
        results.SelectedNode = png;
        var row = Assert.Single(results.Rows);
        results.SelectedRow = row;
        Assert.Equal(Samples.Png(32, 32), results.PreviewImage);

        p.Shell.Navigate(ModuleNav.Report);
        var page = Assert.IsType<CaseViewModel>(p.Shell.Current);
        page.CustomerName = "Ada";
        page.ReportCommand.Execute(null);
        var report = Assert.Single(Directory.GetFiles(p.Session.Case!.Reports));
        Assert.Equal(report, Assert.Single(p.Ui.Opened));
        var html = File.ReadAllText(report);
        Assert.Contains("Ada", html);
        Assert.Contains("Recovered from unallocated space", html);
        Assert.Contains(p.Session.Case.Log.Entries, e => e.Message.Contains(report));
    }

    [Fact]
    public async Task The_licence_page_refuses_a_garbage_key_and_online_activation_fails_without_a_server()
    {
        using var p = new Program();
        var licence = p.Page<LicenseViewModel>();
        Assert.DoesNotContain("--", licence.KeyHint);
        licence.SignedKey = "DRL-garbage";
        licence.ActivateKeyCommand.Execute(null);
        Assert.Contains("damaged", licence.Message);
        Assert.True(p.Shell.ShowLicenseBanner);

        licence.PurchaseCode = "ABCD-1234";
        await licence.ActivateOnlineCommand.ExecuteAsync();
        Assert.Contains("could not be reached", licence.Message);
        Assert.Null(p.Session.License.PurchaseCode);
    }

    [Fact]
    public void A_changed_cases_root_is_read_back_by_a_new_session()
    {
        using var p = new Program();
        p.Ui.Picks.Enqueue(p.Dir["elsewhere"]);
        p.Page<SettingsViewModel>().ChooseCasesRootCommand.Execute(null);
        var again = new Session(new TestUi(), AppSettings.Load(p.Dir["settings"]), new LicenseManager(p.Dir["licence"]));
        Assert.Equal(p.Dir["elsewhere"], again.Settings.CasesRoot);
        Assert.Equal(p.Dir["elsewhere"], again.EnsureCase().Root[..p.Dir["elsewhere"].Length]);
    }
}
