namespace AldeRex.UI.ViewModels;

/// <param name="Path">File the key was read from.</param>
/// <param name="Id">ID of the protector it belongs to (null if it couldn't be read).</param>
/// <param name="RecoveryPassword">The recovery password.</param>
/// <param name="IsStartupKey">True for a startup key file, false for a recovery key.</param>
public sealed record FoundKey(string Path, System.Guid? Id, string RecoveryPassword, bool IsStartupKey)
{
    /// <summary>
    /// A startup key shows only its file name and folder, never the password. A recovery password
    /// drops the ID part when Id is null; otherwise it shows the uppercased first group of the
    /// GUID.
    /// </summary>
    public string Text => IsStartupKey
        ? $"Startup key → {System.IO.Path.GetFileName(Path)} — {System.IO.Path.GetDirectoryName(Path)}"
        : $"Recovery password{(Id is { } id ? " ID " + id.ToString().ToUpperInvariant().Split('-')[0] : "")}: {RecoveryPassword} — {System.IO.Path.GetFileName(Path)}";
}
