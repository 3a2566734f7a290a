using AldeRex.Licensing;
using AldeRex.UI.ViewModels;

namespace AldeRex.Tests.UI;

/// <summary>Answers the pickers with what the test queued, confirms, and records what the pages
/// tell the user.</summary>
public sealed class TestUi : IUiServices
{
    public Queue<string?> Picks { get; } = new();
    public List<string> Messages { get; } = [];
    public List<string> Opened { get; } = [];
    public bool ConfirmAnswer { get; set; } = true;

    public string? PickFolder(string title, string? start = null) => Picks.Count > 0 ? Picks.Dequeue() : null;
    public string? PickFile(string title, string filter) => Picks.Count > 0 ? Picks.Dequeue() : null;
    public bool Confirm(string title, string message) => ConfirmAnswer;
    public void Inform(string title, string message) => Messages.Add(message);
    public void Error(string title, string message) => Messages.Add(message);
    public void Report(string title, Exception ex) => Messages.Add(ex.Message);
    public void OpenPath(string path) => Opened.Add(path);
    public void OnUi(Action action) => action();
    public void CopyText(string text) => Messages.Add(text);
    public void RestartAsAdministrator() { }
}

/// <summary>The program as App joins it: settings and licence in a temporary folder, a session and the shell.</summary>
public sealed class Program : IDisposable
{
    public TempDir Dir { get; } = new();
    public TestUi Ui { get; } = new();
    public Session Session { get; }
    public ShellViewModel Shell { get; }

    public Program(AldeRex.Core.ProductInfo? product = null)
    {
        AldeRex.Core.Products.Current = product ?? AldeRex.Core.Products.DataRecovery;
        var settings = AppSettings.Load(Dir["settings"]);
        settings.CasesRoot = Dir["cases"];
        Session = new Session(Ui, settings, new LicenseManager(Dir["licence"]));
        Shell = new ShellViewModel(Session);
    }

    /// <summary>Goes to the first menu page of this type.</summary>
    public T Page<T>() where T : class
    {
        foreach (var n in Shell.Nav)
        {
            Shell.Navigate(n.Key);
            if (Shell.Current is T page) return page;
        }
        throw new InvalidOperationException(typeof(T).Name + " is not in the menu");
    }

    public void Dispose()
    {
        AldeRex.Core.Products.Current = AldeRex.Core.Products.DataRecovery;
        Dir.Dispose();
    }
}
