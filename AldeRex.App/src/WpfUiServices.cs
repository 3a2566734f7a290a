using System.Diagnostics;
using System.IO;
using System.Windows;
using AldeRex.UI.ViewModels;
using Microsoft.Win32;

namespace AldeRex.UI;

/// <summary>The program's dialogs, clipboard and shell through WPF and Win32. Every Inform and
/// Error text is kept in Messages; in self-test mode no modal box opens and Confirm answers yes.</summary>
public sealed class WpfUiServices : IUiServices
{
    private readonly bool selfTest;
    private readonly List<string> messages = new();

    public WpfUiServices(bool selfTest = false) => this.selfTest = selfTest;

    public IReadOnlyList<string> Messages => messages;

    public string? PickFolder(string title, string? start = null)
    {
        var d = new OpenFolderDialog { Title = title };
        if (start != null && Directory.Exists(start)) d.InitialDirectory = start;
        return d.ShowDialog() == true ? d.FolderName : null;
    }

    public string? PickFile(string title, string filter)
    {
        var d = new OpenFileDialog { Title = title };
        // A filter the dialog rejects leaves it showing all files.
        try { d.Filter = filter; } catch (ArgumentException) { }
        return d.ShowDialog() == true ? d.FileName : null;
    }

    public bool Confirm(string title, string message)
    {
        return selfTest || MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    public void Inform(string title, string message) => Show(title, message, MessageBoxImage.Information);

    public void Error(string title, string message) => Show(title, message, MessageBoxImage.Error);

    private void Show(string title, string message, MessageBoxImage icon)
    {
        messages.Add(title + ": " + message);
        if (!selfTest) MessageBox.Show(message, title, MessageBoxButton.OK, icon);
    }

    public void OpenPath(string path)
    {
        if (!selfTest) Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    public void OnUi(Action action) => Application.Current.Dispatcher.Invoke(action);

    public void CopyText(string text) => Clipboard.SetText(text);

    public void RestartAsAdministrator()
    {
        try
        {
            var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" };
            foreach (var a in Environment.GetCommandLineArgs().Skip(1)) start.ArgumentList.Add(a);
            Process.Start(start);
            Application.Current.Shutdown();
        }
        // The user declined the elevation prompt; the program keeps running as it is.
        catch (System.ComponentModel.Win32Exception) { }
    }

    public void Report(string title, Exception ex) => Error(title, ex.Message);
}
