/*
 * Declares the interfaces view models use for folder and file picking, confirmations, messages,
 * error reporting, clipboard, opening paths and running work through OnUi, plus a refresh contract
 * and a three-value source enum.
 */
using System;
using System.Runtime.CompilerServices;

namespace AldeRex.UI.ViewModels;

public interface IRefreshable
{
    void Refresh();
}

public interface IUiServices
{
    /// <summary>
    /// Both pickers return a nullable string, so callers must handle a null result before using the
    /// path.
    /// </summary>
    string? PickFolder(string title, string? start = null);
    string? PickFile(string title, string filter);
    bool Confirm(string title, string message);
    void Inform(string title, string message);
    void Error(string title, string message);
    void OpenPath(string path);
    void OnUi(Action action);
    void CopyText(string text);
    void RestartAsAdministrator();
    /// <summary>Shows a failure to the user.</summary>
    void Report(string title, Exception ex);
}

public enum SourceKind
{
    Disk,
    Drive,
    Image,
}
