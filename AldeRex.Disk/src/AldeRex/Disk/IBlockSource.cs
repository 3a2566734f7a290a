/*
 * Declares a disposable, read-only source of bytes addressed by offset, with a name, length and
 * sector size, plus BitLocker protection kinds.
 */
namespace AldeRex.Disk;
public interface IBlockSource : IDisposable
{
    string Name { get; }
    long Length { get; }
    int SectorSize { get; }
    int ReadAt(long offset, Span<byte> into);
}
public enum BitLockerProtection : ushort
{ 
    ClearKey = 0,
    Tpm = 0x100,
    StartupKey = 0x200,
    TpmAndPin = 0x500,
    RecoveryPassword = 0x800,
    Password = 0x2000
}
