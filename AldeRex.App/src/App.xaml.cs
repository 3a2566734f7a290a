using System.Windows;
using System.Windows.Media;
using AldeRex.App.Views;
using AldeRex.Core;
using AldeRex.Licensing;
using AldeRex.UI;
using AldeRex.UI.ViewModels;

namespace AldeRex.App;

/// <summary>The program's start: picks the edition, joins the session and shell, shows the main window.</summary>
public partial class App : Application
{
    private static readonly ProductInfo[] editions =
    {
        Products.DataRecovery, Products.RaidRecovery, Products.VmwareRecovery,
        Products.CloneImage, Products.RansomwareStudio, Products.BitLockerRecovery,
    };

    /// <summary>The value after key in args, or null when key is absent or last.</summary>
    public static string? Arg(string[] args, string key)
    {
        var i = Array.IndexOf(args, key);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The edition is chosen before anything reads Products.Current.
        if (Arg(e.Args, "--product") is string id)
            Products.Current = editions.FirstOrDefault(p => p.Id == id) ?? Products.DataRecovery;
        var selfTest = Arg(e.Args, "--self-test");
        var ui = new WpfUiServices(selfTest != null);
        var session = new Session(ui, AppSettings.Load(), new LicenseManager());
        var shell = new ShellViewModel(session);
        ApplyTheme(session.Settings.DarkTheme);
        shell.Settings.ThemeChanged += ApplyTheme;
        var win = new MainWindow { DataContext = shell };
        MainWindow = win;
        win.Show();
        // The first page is the edition's first menu entry (Clone and Ransomware have no Home).
        shell.NavigateCommand.Execute(shell.Nav[0]);
        _ = shell.License.RevalidateAsync();
        if (selfTest != null) await SelfTest.RunAsync(win, shell, selfTest, e.Args);
    }

    private void ApplyTheme(bool dark)
    {
        Resources["Paper"] = new SolidColorBrush(dark ? Color.FromRgb(0x1E, 0x1E, 0x1E) : Colors.White);
        Resources["Ink"] = new SolidColorBrush(dark ? Color.FromRgb(0xE8, 0xE8, 0xE8) : Color.FromRgb(0x20, 0x20, 0x20));
        Resources["Panel"] = new SolidColorBrush(dark ? Color.FromRgb(0x2D, 0x2D, 0x2D) : Color.FromRgb(0xF0, 0xF0, 0xF0));
    }
}
