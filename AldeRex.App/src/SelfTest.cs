/*
 * Runs a scripted UI self-test of the WPF shell, with the command-line switches choosing the
 * stages: license activation, loading an image or image chain, assembling RAID members and
 * scanning an image directly. It then visits every navigation entry and exercises the results,
 * save and report pages. Each stage navigates the shell and casts shell.Current to the view model
 * that navigation is expected to produce. WaitForRender lets the dispatcher settle before each PNG
 * screenshot. Log lines collect in memory and are written with a completion marker at the end, an
 * exception inside the main sequence writes an error file instead, and the application shuts down
 * in both cases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AldeRex.App.Views;
using AldeRex.UI.ViewModels;
using AldeRex.UI;
using AldeRex.Disk;

namespace AldeRex.App;

/// <summary>界面自检：按命令行参数依次驱动各模块，截图并记录结果。</summary>
public static class SelfTest
{
    /// <summary>全部检查完成后退出进程。args：--activate 许可文件 / --image 文件 / --seed-chain 目录 /
    /// --seed-chain-select 序号 / --deep-test / --aswr 成员镜像… / --missing N / --scan 镜像 / --save-to 目录。</summary>
    public static async Task RunAsync(Window win, ShellViewModel shell, string outDir, string[] args)
    {
        // This runs outside the try, so a failure here propagates without an error file and
        // without the shutdown call.
        Directory.CreateDirectory(outDir);
        var s = shell.Session;
        var log = new List<string>();
        try
        {
            if (App.Arg(args, "--activate") is string lic)
            {
                // The file contents are trimmed before activation; if Activate returns null, the
                // current status message is logged in its place.
                log.Add($"license.activate: {s.License.Activate(File.ReadAllText(lic).Trim()) ?? s.License.Status.Message}");
            }
            // When both switches are present, the --image value wins; the check below only looks
            // at whether the --seed-chain switch exists.
            var image = App.Arg(args, "--image") ?? App.Arg(args, "--seed-chain");
            // The stage is skipped unless the navigation list offers the virtual-disk module.
            if (image != null && shell.Nav.Any(n => n.Key == ModuleNav.VirtualDisk))
            {
                shell.Navigate(ModuleNav.VirtualDisk);
                var vc = (VirtualDiskViewModel)shell.Current!;
                if (args.Contains("--seed-chain"))
                vc.LoadFolder(image);
                else
                vc.Load(image);
                // The selection applies only when the text parses and the index is below the chain
                // count.
                if (App.Arg(args, "--seed-chain-select") is string selected && int.TryParse(selected, out var index) && index < vc.Chain.Count)
                    vc.SelectedRow = vc.Chain[index];
                await WaitForRender();
                SaveShot(win, Path.Combine(outDir, "alderex-01-chain.png"));
                log.Add($"stack.chain: {vc.ChainTitle} / {vc.Status} / {string.Join(" | ", vc.Preview)} / notes: {string.Join(" | ", vc.Notes)}");
                // Executing UseCommand navigates to the scan module, which is why the current view
                // model is then cast to ScanViewModel.
                if (vc.UseCommand.CanExecute(null))
                {
                    vc.UseCommand.Execute(null);
                    var sc = (ScanViewModel)shell.Current!;
                    // Deep must be set before StartCommand runs, because the scan reads it when it
                    // starts.
                    sc.Deep = args.Contains("--deep-test");
                    await sc.StartCommand.ExecuteAsync();
                    await WaitForRender();
                    SaveShot(win, Path.Combine(outDir, "alderex-02-run.png"));
                    log.Add($"scan.run: {sc.Status}");
                }
            }
            // All values after --aswr up to the next switch are collected, so "--aswr a.img b.img
            // --missing 1" gives two members.
            var members = Args(args, "--aswr");
            if (members.Count > 0 && shell.Nav.Any(n => n.Key == ModuleNav.RaidSet))
            {
                shell.Navigate(ModuleNav.RaidSet);
                var raid = (RaidViewModel)shell.Current!;
                foreach (var m in members) raid.AddMember(DiskImage.Open(m), Path.GetFileName(m));
                // int.Parse throws on non-numeric text, which ends the run through the catch
                // block.
                if (App.Arg(args, "--missing") is string miss) raid.Missing = int.Parse(miss);
                await raid.DetectCommand.ExecuteAsync();
                await WaitForRender();
                SaveShot(win, Path.Combine(outDir, "alderex-03-raid.png"));
                log.Add($"raid.detect: {raid.CurrentText} / {string.Join(" | ", raid.Preview)}");
                if (raid.UseCommand.CanExecute(null))
                {
                    raid.UseCommand.Execute(null);
                    var sc = (ScanViewModel)shell.Current!;
                    sc.Deep = args.Contains("--deep-test");
                    await sc.StartCommand.ExecuteAsync();
                    log.Add($"scan.run: {sc.Status}");
                }
            }
            if (App.Arg(args, "--scan") is string direct)
            {
                // Replaces the session source directly, so DataRecovery opens on this image
                // without going through the disk modules.
                s.Source = new RecoverySource { Block = DiskImage.Open(direct), Kind = SourceKind.Image, Title = Path.GetFileName(direct), ImagePath = direct };
                shell.Navigate(ModuleNav.DataRecovery);
                var sc = (ScanViewModel)shell.Current!;
                sc.Deep = args.Contains("--deep-test");
                await sc.StartCommand.ExecuteAsync();
                log.Add($"scan.run: {sc.Status}");
            }
            foreach (var n in shell.Nav)
            {
                shell.Navigate(n.Key);
                await WaitForRender();
                // Files are numbered by navigation position with two digits, so the third entry
                // becomes "03-" followed by its key.
                SaveShot(win, Path.Combine(outDir, $"{shell.Nav.IndexOf(n) + 1:00}-{n.Key}.png"));
            }
            // The results, save and report stages run only if an earlier scan left a result in the
            // session.
            if (s.Result != null)
            {
                shell.Navigate(ModuleNav.Results);
                var rc = (ResultsViewModel)shell.Current!;
                // 先切到一条真实结果：目录树 -> 文件 -> 右侧属性 / 预览 / 摘要
                var folder = rc.Tree.FirstOrDefault();
                if (folder != null)
                {
                    folder.IsExpanded = true;
                    // Each volume node is expanded and considered together with its direct
                    // children, and the folder holding the most non-directory entries is ranked
                    // first.
                    var folders = rc.Tree.Where(n => n.Volume != null)
                        .SelectMany(n => { n.IsExpanded = true; return n.Children.Prepend(n); })
                        .Where(n => n.Folder != null)
                        .OrderByDescending(n => n.Folder!.Children.Count(c => !c.IsDirectory))
                        .ToList();
                    rc.SelectedNode = folders.FirstOrDefault() ?? folder;
                    foreach (var r in rc.Rows.Take(10)) r.IsChecked = true;
                    rc.SelectedRow = rc.Rows.FirstOrDefault(r => !r.IsDirectory);
                    // Polls up to 15 times at 150 ms, about 2.25 seconds, until a preview image or
                    // text appears.
                    for (var n = 0; n < 15; n++)
                    {
                        await Task.Delay(150);
                        if (rc.PreviewImage != null || rc.PreviewText.Length > 0) break;
                    }
                    await WaitForRender();
                    SaveShot(win, Path.Combine(outDir, "alderex-09-results-selected.png"));
                    log.Add($"results.selection: {rc.Summary} / {rc.CheckedText}");
                }
                // Carved results are found by a top-level node whose title starts with "FILE".
                var carvedFolder = rc.Tree.FirstOrDefault(n => n.Title.StartsWith("FILE"));
                if (carvedFolder != null)
                {
                    carvedFolder.IsExpanded = true;
                    // Prefers the "odt" category and falls back to the first child.
                    rc.SelectedNode = carvedFolder.Children.FirstOrDefault(n => n.CarvedCategory == "odt") ?? carvedFolder.Children.FirstOrDefault();
                    rc.SelectedRow = rc.Rows.FirstOrDefault(r => r.Name.EndsWith(".odt")
                        || r.Name.EndsWith(".png")) ?? rc.Rows.FirstOrDefault();
                    for (var n = 0; n < 15; n++)
                    {
                        await Task.Delay(150);
                        if (rc.PreviewImage != null || rc.PreviewText.Length > 0) break;
                    }
                    await WaitForRender();
                    SaveShot(win, Path.Combine(outDir, "alderex-10-recovery-view.png"));
                }
                if (carvedFolder != null)
                {
                    // Selecting each category and checking all of its rows marks every carved file
                    // for the recover command.
                    foreach (var node in carvedFolder.Children)
                    {
                        rc.SelectedNode = node;
                        rc.CheckAllCommand.Execute(null);
                    }
                }
                // Executing RecoverCommand navigates to the save page, so the view model that
                // follows is a SaveViewModel.
                if (App.Arg(args, "--save-to") is string dir && rc.RecoverCommand.CanExecute(null))
                {
                    rc.RecoverCommand.Execute(null);
                    var sv = (SaveViewModel)shell.Current!;
                    sv.Destination = dir;
                    await sv.SaveCommand.ExecuteAsync();
                    await WaitForRender();
                    SaveShot(win, Path.Combine(outDir, "alderex-11-save.png"));
                    log.Add($"save.run: {sv.Status}");
                }
                shell.Navigate(ModuleNav.Report);
                if (shell.Current is CaseViewModel cv)
                cv.ReportCommand.Execute(null);
            }
            // Adds the messages gathered by the UI service; the cast requires the session's Ui to
            // be a WpfUiServices.
            log.AddRange(((WpfUiServices)s.Ui).Messages);
            File.WriteAllLines(Path.Combine(outDir, "alderex-self-test.txt"), log);
            // The done marker is written only after the log has been written.
            File.WriteAllText(Path.Combine(outDir, "alderex-self-test-done.txt"), "completed");
        }
        catch (Exception e)
        {
            File.WriteAllText(Path.Combine(outDir, "alderex-self-test-error.txt"), e.ToString());
        }
        // Reached after both success and a caught failure, so the process always exits once the
        // try has started.
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Scans the whole array, so a repeated switch adds its values to the same list.
    /// </summary>
    private static List<string> Args(string[] a, string k)
    {
        var l = new List<string>();
        for (var i = 0; i < a.Length; i++) if (a[i] == k)
        {
            for (var j = i + 1; j < a.Length && !a[j].StartsWith("--", StringComparison.Ordinal); j++) l.Add(a[j]);
        }
        return l;
    }

    /// <summary>
    /// Four rounds each queue an empty operation at ApplicationIdle priority and then wait 120 ms,
    /// giving pending binding, layout and rendering work time to finish before a capture.
    /// </summary>
    private static async Task WaitForRender()
    {
        for (var i = 0; i < 4; i++)
        {
            await Dispatcher.CurrentDispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            await Task.Delay(120);
        }
    }

    private static void SaveShot(Window win, string file)
    {
        // The pixel size is the window's DIP size times the DPI scale, so a 1200-unit-wide window
        // at 150% yields a 1800-pixel-wide PNG.
        var dpi = VisualTreeHelper.GetDpi(win);
        var bmp = new RenderTargetBitmap((int)(win.ActualWidth * dpi.DpiScaleX), (int)(win.ActualHeight * dpi.DpiScaleY),
                                         dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bmp.Render(win);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bmp));
        // File.Create overwrites any screenshot left by an earlier run.
        using var fs = File.Create(file);
        png.Save(fs);
    }

}
