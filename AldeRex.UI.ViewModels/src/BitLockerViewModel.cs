using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using AldeRex.Disk;
using AldeRex.FileSystems;

namespace AldeRex.UI.ViewModels;

/// <summary>
/// Find the BitLocker volumes of a disk image, find the recovery keys and startup keys (.BEK) in a
/// folder and match them to the volumes' protectors, unlock a volume, and use its decrypted view as
/// the source.
/// </summary>
public sealed partial class BitLockerViewModel : ObservableObject
{
    private readonly Session session;
    private readonly ShellViewModel shell;
    private BitLockerRow? selected;
    private string status = "Open a disk image that holds BitLocker volumes.";

    public BitLockerViewModel(Session s, ShellViewModel shell)
    {
        session = s;
        this.shell = shell;
        OpenImageCommand = new RelayCommand(() => { if (session.Ui.PickFile("Open a disk image", DiskImage.Filter) is { } p) Open(p); });
        FindKeysCommand = new RelayCommand(() => { if (session.Ui.PickFolder("Where are the recovery keys?") is { } d) FindKeys(d); });
        UnlockCommand = new RelayCommand(() => Unlock(Selected!), () => Selected is not null);
        UseCommand = new RelayCommand(Use, () => Selected?.IsUnlocked == true);
    }

    public ObservableCollection<BitLockerRow> Volumes { get; } = new();
    public ObservableCollection<FoundKey> Keys { get; } = new();
    public RelayCommand OpenImageCommand { get; }
    public RelayCommand FindKeysCommand { get; }
    public RelayCommand UnlockCommand { get; }
    public RelayCommand UseCommand { get; }
    /// <summary>A recovery password typed by hand (48 digits).</summary>
    public string RecoveryPassword { get; set; } = "";
    public string Status { get => status; private set => Set(ref status, value); }

    public BitLockerRow? Selected
    {
        get => selected;
        set { Set(ref selected, value); UnlockCommand.Refresh(); UseCommand.Refresh(); }
    }

    /// <summary>The BitLocker volumes of an image: in its partitions, or the whole image, or, when
    /// neither is one, found by their metadata.</summary>
    public void Open(string path)
    {
        Volumes.Clear();
        try
        {
            var disk = DiskImage.Open(path);
            var parts = PartitionTable.Read(disk).Select(p => (p.Offset, p.Length, Where: $"{Path.GetFileName(path)} {p.Display}")).ToList();
            if (parts.Count == 0) parts.Add((0, disk.Length, Path.GetFileName(path)));
            foreach (var (offset, length, where) in parts)
                if (BitLockerVolume.Detect(disk.Read(offset, 512))) Add(disk, offset, length, where);
            if (Volumes.Count == 0)
                foreach (var volumeStart in BitLockerVolume.SearchBlocks(disk).Select(b => b.VolumeStart).Distinct())
                    Add(disk, volumeStart, disk.Length - volumeStart, $"{Path.GetFileName(path)} at {volumeStart:N0}");
            Status = $"{Volumes.Count} BitLocker volume(s) found.";
            Selected = Volumes.FirstOrDefault();
        }
        catch (Exception e) when (e is IOException or InvalidDataException or NotSupportedException or UnauthorizedAccessException)
        {
            Status = "Could not read the image: " + e.Message;
        }
    }

    private void Add(IBlockSource disk, long offset, long length, string where)
    {
        try
        {
            var volume = BitLockerVolume.Open(new SubSource(disk, offset, length, where));
            var row = new BitLockerRow { Where = where, Offset = offset, Length = length, Volume = volume };
            if (volume.Protectors.Any(p => p.Type == BitLockerProtection.ClearKey)) row.Unlock = v => v.UnlockClearKey();
            else row.State = "Locked: needs a key";
            Volumes.Add(row);
        }
        catch (InvalidDataException e) { Status = $"{where}: {e.Message}"; }
    }

    [GeneratedRegex(@"\b\d{6}(?:-\d{6}){7}\b")]
    private static partial Regex RecoveryKey();

    [GeneratedRegex(@"[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}")]
    private static partial Regex Identifier();

    /// <summary>Recovery-key text files (their identifier and 48-digit key) and .BEK startup keys
    /// (the identifier of their key entry) under a folder.</summary>
    public void FindKeys(string folder)
    {
        Keys.Clear();
        foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
        {
            var info = new FileInfo(file);
            if (info.Length > 1 << 20) continue;
            if (info.Extension.Equals(".bek", StringComparison.OrdinalIgnoreCase))
            {
                var bek = File.ReadAllBytes(file);
                // The key entry follows the 48-byte header: its value type (9) at +4, its GUID at +8.
                if (bek.Length >= 72 && BinaryPrimitives.ReadUInt16LittleEndian(bek.AsSpan(52)) == 9)
                    Keys.Add(new FoundKey(file, new Guid(bek.AsSpan(56, 16)), "", true));
                continue;
            }
            var text = File.ReadAllText(file);
            foreach (Match key in RecoveryKey().Matches(text))
                Keys.Add(new FoundKey(file, Identifier().Match(text) is { Success: true } id ? Guid.Parse(id.Value) : null, key.Value, false));
        }
        foreach (var row in Volumes.Where(r => !r.IsUnlocked)) Unlock(row);
        Status = $"{Keys.Count} key(s) found; {Volumes.Count(r => r.IsUnlocked)} of {Volumes.Count} volume(s) unlocked.";
    }

    /// <summary>Tries the keys found for the volume's protectors, then the typed recovery password.</summary>
    private void Unlock(BitLockerRow row)
    {
        var ids = row.Volume.Protectors.Select(p => p.Id).ToHashSet();
        var tries = Keys.Where(k => k.Id is { } id && ids.Contains(id))
            .Select(k => (Func<BitLockerVolume, BitLockerDecryptedSource>)(k.IsStartupKey
                ? v => v.UnlockWithStartupKey(File.ReadAllBytes(k.Path))
                : v => v.UnlockWithRecoveryPassword(k.RecoveryPassword)))
            .ToList();
        if (RecoveryPassword.Trim().Length > 0) tries.Add(v => v.UnlockWithRecoveryPassword(RecoveryPassword));
        foreach (var attempt in tries)
        {
            using var plain = attempt(row.Volume);
            if (plain is null) continue;
            row.Unlock = attempt;
            row.State = "Unlocked: " + plain.How;
            row.Contents = FileSystemDetector.Identify(plain) ?? "no known file system";
            row.Changed();
            UseCommand.Refresh();
            if (ReferenceEquals(row, Selected)) Status = row.State;
            return;
        }
        if (ReferenceEquals(row, Selected) && tries.Count > 0) Status = "None of the keys opens this volume.";
    }

    private void Use()
    {
        var row = Selected!;
        session.Source = new RecoverySource { Block = row.Unlock!(row.Volume), Kind = SourceKind.Image, Title = row.Where + " (decrypted)" };
        session.Note("Working on the decrypted volume " + row.Where);
        shell.Navigate(ModuleNav.DataRecovery);
    }
}
