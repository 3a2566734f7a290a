namespace AldeRex.Disk;

/// <summary>Dateibasierte Quellen.</summary>
public static class DiskImage
{
    /// <summary>
    /// Every file goes through VirtualDiskChain, which can supply the parent of a differencing
    /// disk.
    /// </summary>
    public static IBlockSource Open(string path) => VirtualDiskChain.Open(path);

    public static string Filter => Messages.bQ();

    /// <summary>What the clone page writes: a fixed VHD (raw data and its footer), or a raw copy.</summary>
    public const string Extension = ".vhd";
    public const string RawExtension = ".dd";
}
