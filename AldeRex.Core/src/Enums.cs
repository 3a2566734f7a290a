namespace AldeRex.Core;

/// <summary>
/// Status of a recovery job through its lifecycle.
/// </summary>
public enum JobStatus
{
    /// <summary>Job has been created but not yet started.</summary>
    Queued,
    /// <summary>Job is analyzing the source file.</summary>
    Analyzing,
    /// <summary>Job is recovering data.</summary>
    Recovering,
    /// <summary>Job is repairing recovered data.</summary>
    Repairing,
    /// <summary>Job is validating the result.</summary>
    Validating,
    /// <summary>Job has completed successfully with no issues.</summary>
    Completed,
    /// <summary>Job completed with non-fatal warnings.</summary>
    CompletedWithWarnings,
    /// <summary>Job completed but some data could not be recovered.</summary>
    PartialRecovery,
    /// <summary>Job failed due to an unrecoverable error.</summary>
    Failed,
    /// <summary>Job was cancelled by the user before completion.</summary>
    Cancelled
}

/// <summary>
/// Risk category a user sees alongside candidates and reports.
/// </summary>
public enum Severity
{
    /// <summary>Informational finding, no action required.</summary>
    Info,
    /// <summary>Potential issue that should be reviewed.</summary>
    Warning,
    /// <summary>An actual error that was detected.</summary>
    Error,
    /// <summary>Critical finding that must be resolved before use.</summary>
    Critical
}

/// <summary>
/// Indicates how much of the source file can be recovered.
/// </summary>
public enum Recoverability
{
    /// <summary>Source file has not yet been assessed.</summary>
    NotAssessed,
    /// <summary>Source file is fully recoverable with high confidence.</summary>
    Recoverable,
    /// <summary>Source file is partially readable and some data may be recovered.</summary>
    PartiallyRecoverable,
    /// <summary>Source file is too damaged for any meaningful recovery.</summary>
    Unrecoverable
}

/// <summary>
/// How certain a candidate reconstruction is.
/// </summary>
public enum Confidence
{
    /// <summary>Verified entirely from a known-good structural record.</summary>
    Confirmed,
    /// <summary>Strong evidence, may have minor unverified aspects.</summary>
    Probable,
    /// <summary>Incomplete or missing evidence.</summary>
    Partial,
    /// <summary>Weak or no evidence.</summary>
    Uncertain
}

/// <summary>
/// Level of a piece of evidence.
/// </summary>
public enum EvidenceLevel
{
    /// <summary>Informational evidence with no impact on recovery.</summary>
    Info,
    /// <summary>Evidence indicating a non-trivial concern.</summary>
    Warning,
    /// <summary>Evidence indicating a definite error.</summary>
    Error
}
