namespace AldeRex.Disk;

/// <summary>
/// Represents a BitLocker key protector.
/// </summary>
public sealed record BitLockerProtector(System.Guid Id, BitLockerProtection Type, System.DateTime Created)
{
    /// <summary>
    /// Gets the short display name for the protector type.
    /// </summary>
    public string TypeText => Type switch
    {
        BitLockerProtection.ClearKey => "Clear Key",
        BitLockerProtection.Tpm => "TPM",
        BitLockerProtection.StartupKey => "Startup Key",
        BitLockerProtection.TpmAndPin => "TPM And PIN",
        BitLockerProtection.RecoveryPassword => "Recovery Password",
        BitLockerProtection.Password => "Password",
        _ => $"Unknown (0x{(ushort)Type:X4})"
    };

    /// <summary>
    /// Gets the protector identifier formatted as a GUID string.
    /// </summary>
    public string IdText => Id.ToString("B").ToUpperInvariant();
}
