using System.Diagnostics;
using AldeRex.Disk;
using App.Text;
using Microsoft.Win32.SafeHandles;

namespace AldeRex.Imaging;

/// <summary>
/// Schreibziel: physischer Datenträger. Vor dem Öffnen wird diskpart für den
/// Zieldatenträger ausgeführt.
/// </summary>
public sealed class DiskTarget : IWriteTarget
{
    private readonly SafeFileHandle handle;

    public PhysicalDiskInfo Disk { get; }
    public string Name => $"Datenträger {Disk.Number}: {Disk.Model}";
    public long Capacity => Disk.Size;
    public int SectorSize => Disk.SectorSize;

    public DiskTarget(PhysicalDiskInfo disk, Action<string>? log = null)
    {
        Disk = disk;
        // This check comes before diskpart runs, so the system disk is never touched.
        if (disk.IsSystem) throw new InvalidOperationException("Auf den Systemdatenträger kann nicht geschrieben werden.");
        log?.Invoke($"{StringTable.GetString33()}{disk.Number}{StringTable.GetString34()}");
        // diskpart must finish before the handle is opened. If it fails, the constructor throws
        // and no handle exists.
        DismountVolumes(disk.Number);
        // WriteThrough makes every write reach the device before Write returns. Finish then only
        // flushes.
        handle = File.OpenHandle(disk.Path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite,
            FileOptions.WriteThrough, 0);
    }

    public void Write(long offset, ReadOnlySpan<byte> data) => RandomAccess.Write(handle, data, offset);

    public void Finish(long size) => RandomAccess.FlushToDisk(handle);

    public IBlockSource OpenForReading() => Disks.OpenDisk(Disk);

    /// <summary>Handle nach dem Abbild freigeben und diskpart erneut für den Datenträger ausführen.</summary>
    public void Release()
    {
        handle.Dispose();
        // A diskpart failure after release is swallowed, so the finished image is still reported
        // as done.
        try { Diskpart($"{StringTable.GetString42()}{Disk.Number}"); }
        catch (InvalidOperationException) { }
    }

    public void Dispose() => handle.Dispose();

    /// <summary>diskpart-Skript für den Zieldatenträger ausführen.</summary>
    private static void DismountVolumes(int number) =>
        Diskpart($"{StringTable.GetString35()}{number}{StringTable.GetString36()}{StringTable.GetString37()}{number}{StringTable.GetString38()}{number}{StringTable.GetString39()}{StringTable.GetString40()}{number}{StringTable.GetString41()}");

    private static void Diskpart(string script)
    {
        script = StringTable.GetString43() + script;
        var si = new ProcessStartInfo(StringTable.GetString44(), StringTable.GetString45() + script + StringTable.GetString46())
            { RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
        using var p = Process.Start(si)!;
        // The error stream is read in the background while the output is read to the end, so
        // neither full pipe can stall diskpart.
        var error = p.StandardError.ReadToEndAsync();
        p.StandardOutput.ReadToEnd();
        string err = error.Result;
        // If the wait times out, ExitCode throws, because the process has not exited.
        p.WaitForExit(120_000);
        // A zero exit code is not enough on its own: any error text naming the Virtual Disk
        // Service also counts as a failure.
        if (p.ExitCode != 0 || err.Contains("Virtual Disk Service")) throw new InvalidOperationException("diskpart: " + err.Trim());
    }
}
