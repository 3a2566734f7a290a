/*
 * Presents one recovery result, either a file-system entry or a carved file, as a row of display
 * text: size, type, status, recovery chance, tone and details. Most properties read the entry
 * first and fall back to the carved file when there is no entry. Check state is not stored in the
 * row; the owning results view model keeps it, keyed on Key.
 */
using System;
using AldeRex.Recovery;
using AldeRex.FileSystems;
using AldeRex.Carving;

namespace AldeRex.UI.ViewModels;

public sealed class FileRow : ObservableObject
{
    private readonly ResultsViewModel _owner;
    private readonly VolumeResult _volume;
    private readonly FsEntry _entry;
    private readonly CarvedFile _carved;

    public FileRow(ResultsViewModel owner, VolumeResult volume, FsEntry entry, CarvedFile carved)
    {
        this._owner = owner;
        _volume = volume;
        _entry = entry;
        _carved = carved;
    }

    public VolumeResult Volume => _volume;

    public FsEntry Entry => _entry;

    public CarvedFile Carved => _carved;

    /// <summary>
    /// The entry wins, so the carved file is the key only when Entry is null.
    /// </summary>
    public object Key => (object?)Entry ?? Carved;

    public string Name => Entry?.Name ?? Carved!.Name;

    public bool IsDirectory => Entry?.IsDirectory == true;

    public string Glyph => IsDirectory ? "" /* folder */ : "" /* file  */;

    /// <summary>
    /// Directories have no size; otherwise the entry's size is used, or, without an entry, the
    /// carved media length.
    /// </summary>
    public long? Size => IsDirectory ? null : (Entry?.Size ?? Carved!.Media.Length);

    public string SizeText
    {
        get
        {
            if (Size is not { } size)
            {
                return Strings.EmDash;
            }

            // Sizes under 1024 show as plain bytes. For example, 1536 gives "1.5 KB" and 3145728
            // gives "3.0 MB".
            if (size < 1024L * 1024)
            {
                return size < 1024 ? $"{size} B" : $"{size / 1024.0:0.0} KB";
            }

            return $"{size / 1048576.0:0.0} MB";
        }
    }

    public DateTime? Modified => Entry?.Modified;

    public string Type => Entry is null
        ? Carved!.Media.Kind
        : IsDirectory ? Strings.Folder : ResultsViewModel.CategoryOf(Entry.Extension);

    /// <summary>
    /// A carved file always shows Carved. A deleted entry on an imported volume shows FromScan
    /// rather than Deleted.
    /// </summary>
    public string Status => Carved is not null
        ? Strings.Carved
        : Entry!.Deleted
            ? Volume?.Origin == VolumeOrigin.Imported ? Strings.FromScan : Strings.Deleted
            : Strings.Present;

    public string Chance => Entry is { IsDirectory: false }
        ? Entry.Chance switch
        {
            RecoveryChance.Good => Strings.LikelyGood,
            RecoveryChance.Partial => Strings.SomePartsRecovered,
            RecoveryChance.Fragmented => Strings.ByContent,
            RecoveryChance.Gone => Strings.Overwritten,
            _ => Strings.NameOnlyContentsNot,
        }
        : Carved is not null ? Strings.Bad : Strings.EmDash;

    /// <summary>
    /// Without an entry the tone is Bad. Chance is checked before the deleted flag, so a Partial
    /// entry is Good even when deleted.
    /// </summary>
    public string Tone => Entry is { } f
        ? f.Chance is RecoveryChance.Partial ? Strings.Good
            : f.Chance is RecoveryChance.Fragmented or RecoveryChance.Gone ? Strings.Ok
            : f.Deleted ? Strings.Bad : Strings.Faint
        : Strings.Bad;

    public string Details => Entry?.Note ?? (Carved is null
        ? Strings.EmDash
        : $"{Carved.Media.Resolution} · @ {Carved.Media.Offset:N0}");

    public string PathText => Entry?.Path ?? Strings.EmDash;

    /// <summary>Restore-selection checkbox.</summary>
    public bool IsChecked
    {
        get => this._owner.IsChecked(Key);
        set { this._owner.SetChecked(Key, value); OnPropertyChanged(Strings.pathName); }
    }

    /// <summary>
    /// Raises the same notification as the IsChecked setter, so a view can refresh after check
    /// state changes outside this row.
    /// </summary>
    public void Changed() => OnPropertyChanged(Strings.pathName);
}
