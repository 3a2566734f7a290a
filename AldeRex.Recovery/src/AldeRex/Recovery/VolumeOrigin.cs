namespace AldeRex.Recovery;

/// <summary>
/// Indicates how a volume was created.
/// </summary>
public enum VolumeOrigin
{
    /// <summary>Volume detected from an existing filesystem signature.</summary>
    Existing,

    /// <summary>Volume reconstructed from a lost partition record.</summary>
    LostPartition,

    /// <summary>Volume inferred from formatted records.</summary>
    FormattedRecords,

    /// <summary>The name the file list uses for a volume rebuilt from found records.</summary>
    Imported = FormattedRecords,
}
