using System;
using System.Threading;
using AldeRex.Disk;

namespace AldeRex.FileSystems;

/// <summary>File system identification and format disclaimers.</summary>
public static class FileSystemDetector
{
    /// <summary>Identifies a volume's file system by reading its first 512 bytes.</summary>
    public static string? Identify(IBlockSource vol)
    {
        // Anything shorter cannot hold a boot sector, so no format check is attempted.
        if (vol.Length < 512)
        {
            return null;
        }

        var head = vol.Read(0, 512);
        // NTFS and exFAT are tried before FAT because the FAT test is looser and could also accept
        // their boot sectors.
        if (NtfsFileSystem.Detect(head))
        {
            return "NTFS";
        }

        if (ExFatFileSystem.Detect(head))
        {
            return "exFAT";
        }

        if (FatFileSystem.Detect(head))
        {
            return "FAT";
        }

        // And from the backup boot sector at the end of volume
        if (vol.Length > 512 && NtfsFileSystem.Detect(vol.Read(vol.Length - 512, 512)))
        {
            return "NTFS";
        }

        return null;
    }

    /// <summary>Opens a volume with the file system driver that matches its boot sector.</summary>
    public static IFileSystem Open(IBlockSource vol, IProgress<string>? progress = null,
        CancellationToken ct = default) =>
        Identify(vol) switch
        {
            "NTFS" => NtfsFileSystem.Open(vol, progress, ct),
            "exFAT" => ExFatFileSystem.Open(vol, progress, ct),
            "FAT" => FatFileSystem.Open(vol, progress, ct),
            _ => throw new InvalidDataException("Unknown file system (not NTFS, exFAT or FAT)."),
        };
}
