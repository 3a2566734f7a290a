using System.Linq;

namespace AldeRex.UI.ViewModels;

public sealed class BitLockerRow : ObservableObject
{
    /// <summary>Disk / partition the volume lives on.</summary>
    public required string Where { get; init; }
    public required long Offset { get; init; }
    public required long Length { get; init; }
    public required AldeRex.Disk.BitLockerVolume Volume { get; init; }

    public string Method => Volume.MethodText;
    public string Size => AldeRex.Disk.PhysicalDiskInfo.SizeText(Length);
    /// <summary>
    /// A default Created means no creation date was read, so the cell stays empty instead of
    /// showing the earliest representable date.
    /// </summary>
    public string Created => Volume.Created != default
        ? Volume.Created.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
        : "";
    public string Description => Volume.Description;
    /// <summary>
    /// One "type: id" line per protector. RecoveryKeyIds below keeps only the text before the first
    /// dash of each ID, so "1A2B3C4D-5E6F-…" shows as "1A2B3C4D". It is an empty string when there
    /// is no recovery-password protector.
    /// </summary>
    public System.Collections.Generic.IEnumerable<string> Protectors
        => Volume.Protectors.Select(c => $"{c.TypeText}: {c.IdText}");
    /// <summary>Just the ID prefix of each recovery-password protector.</summary>
    public string RecoveryKeyIds => string.Join(", ",
        Volume.Protectors.Where(c => c.Type == AldeRex.Disk.BitLockerProtection.RecoveryPassword)
                         .Select(c => c.IdText.TrimStart('{').Split('-')[0]));

    /// <summary>True when the volume has no clear key, startup key or password
    /// protector, so only the recovery password can open it.</summary>
    public bool OnlyRecoveryKeyOutside => !Volume.Protectors.Any(c =>
        c.Type is AldeRex.Disk.BitLockerProtection.ClearKey
                  or AldeRex.Disk.BitLockerProtection.StartupKey
                  or AldeRex.Disk.BitLockerProtection.Password);

    /// <summary>Builds a readable source over the decrypted partition.</summary>
    public System.Func<AldeRex.Disk.BitLockerVolume, AldeRex.Disk.BitLockerDecryptedSource>? Unlock { get; set; }

    public string State
    {
        get => _state;
        set => Set(ref _state, value);
    }

    public string Contents
    {
        get => _contents;
        set => Set(ref _contents, value);
    }

    private string _state = "Haslo nepotřeba — dvojklik pro dešifrování";
    private string _contents = "";

    /// <summary>
    /// This turns true as soon as an Unlock factory is assigned, not once decryption has actually
    /// run.
    /// </summary>
    public bool IsUnlocked => Unlock is not null;

    /// <summary>Nudges the table to re-read the data-bound properties after a
    /// change from the outside.</summary>
    public void Changed() => OnPropertyChanged(null);
}
