namespace AldeRex.UI.ViewModels;

/// <summary>A disk offered by the 'find device' picker.</summary>
public sealed record FoundDisk(string Path, string Text);
