namespace AldeRex.Ransomware;

/// <summary>The texts of the analysis result and its assessment; the formats are ToString formats.</summary>
internal static class Strings
{
    public const string Unavailable = "(not available)";
    public const string Unknown = "(unknown)";
    public const string KnownNone = "(no known family)";
    public const string NotChecked = "not checked";
    public const string Level0 = "Level 0: no encryption found";
    public const string Level1 = "Level 1: signature only";
    public const string Level2 = "Level 2: weak, under 60% encrypted";
    public const string Level3 = "Level 3: medium, 60-95% encrypted";
    public const string Level4 = "Level 4: strong, 95% or more encrypted";
    public const string Level5 = "Level 5: encrypted more than once";
    public const string LevelUnknown = "unknown level";

    // Keys: the name pattern Names.Parse gives for several appended segments, and the SQL evidence
    // lines that describe encrypted page runs.
    public static string DoubleExtensionPattern() => "full_multi_segment_extension";
    public static string PageEvidencePrefix() => LangWords.lw.KD();
    public static string PageEvidenceMarker() => LangWords.lw.Kc();

    public static string IntegerFormat() => "N0";
    public static string FractionFormat() => "P0";
    public static string PartialFractionFormat() => "P1";
    public static string PercentFormat() => "0.0";
    public static string WholePercentFormat() => "0";

    public static string Blank() => "";
    public static string LabelSeparator() => ": ";
    public static string ListSeparator() => ", ";
    public static string EvidenceSeparator() => "; ";
    public static string CountOpen() => " (";
    public static string CountOf() => " of ";
    public static string FindingSuffix() => " pairs)";
    public static string LevelCountSeparator() => " × level ";

    public static string RenamedEvidenceSuffix() => " files carry several appended extensions: encrypted more than once";
    public static string FamiliesEvidencePrefix() => "families with at least moderate confidence: ";
    public static string FamiliesEvidenceSuffix() => " (more than one attacker)";
    public static string LevelEvidencePrefix() => "levels: ";
    public static string LevelEvidenceFraction() => "; encrypted share by size ";
    public static string LevelEvidenceSuffix() => "";

    public static string HeadRunPrefix() => "head only, the first ";
    public static string HeadRunCount() => " bytes (";
    public static string HeadRunSuffix() => " files)";
    public static string HeadPattern() => "head only";
    public static string FullPattern() => "whole file";
    public static string TailPattern() => "tail only";
    public static string HeadAndTailPattern() => "head and tail";
    public static string SizeDependentPattern() => "depends on file size";
    public static string PeriodicPattern() => "periodic blocks";
    public static string SparsePattern() => "sparse blocks";
    public static string UnknownPattern() => "irregular";
    public static string NoPattern() => "no encryption pattern";
    public static string SamplePrefix() => " (e.g. ";
    public static string SampleSuffix() => ")";
    public static string SmallFullFilesSuffix() => " small files are encrypted whole: the scheme depends on file size";
    public static string DatabasePatternPrefix() => "database pages: ";

    public static string XorTypePrefix() => "weak XOR with a ";
    public static string XorTypeSuffix() => "-byte repeating key";
    public static string EcbTypePrefix() => "block cipher in ECB mode, ";
    public static string EcbTypeBlockSuffix() => "-byte blocks";
    public static string EcbTypeKeyNote() => ", with a wrapped key in the trailer";
    public static string BlockTypePrefix() => "hybrid: ";
    public static string BlockTypeSuffix() => " with a wrapped key in the trailer";
    public static string StreamCipher() => "stream cipher";
    public static string BlockCipher() => "block cipher (CBC/CTR-like)";
    public static string UnknownCipherWithTrailer() => "unknown cipher, with a trailer that may hold a wrapped key";
    public static string UnknownCipher() => "unknown cipher";
    public static string NoEncryption() => "no encryption";

    public static string TrailerSizePrefix() => "every trailer is ";
    public static string TrailerSizeSuffix() => " bytes";
    public static string TrailerSizesPrefix() => "trailer sizes: ";
    public static string TrailerSizesSuffix() => " bytes";
    public static string FamilyAlgorithmsPrefix() => "known algorithms of ";
    public static string FamilyAlgorithmsSuffix() => "";
    public static string HeaderStateSuffix() => " files)";
    public static string HeaderStateUnknown() => "no encrypted files to judge";

    public static string DatabaseIntact() => "intact";
    public static string DatabaseEncryptedPrefix() => "encrypted, ";
    public static string DatabaseEncryptedSuffix() => "% of the pages";
    public static string DatabasePagesValid() => " pages valid (";
    public static string DatabaseDamageSuffix() => "%)";
    public static string DatabaseMostlyValid() => " of the pages are valid: most data can be read";
    public static string DatabasePartlyValid() => " of the pages are valid: some data can be read";
    public static string DatabaseLost() => ": too few valid pages to read data";

    public static string XorRecoveryReason() => "the XOR key can be recovered from a pair of original and encrypted file";
    public static string DecryptorReasonPrefix() => "a decryptor is known for ";
    public static string DecryptorReasonSuffix() => "";
    public static string PartialEncryptionReasonPrefix() => "only ";
    public static string PartialEncryptionReasonSuffix() => " of the data is encrypted";
    public static string FullEncryptionReason() => "the files are encrypted whole";
    public static string ReferenceComparisonReason() => "a clean reference database allows a page comparison";
    public static string GuestVolumesReason() => " files readable in the guest volumes";
    public static string RenamedOnlyReason() => " files were only renamed, not encrypted";
    public static string NoEncryptionReason() => "no encryption was found";
    public static string RecoveryDisclaimer() => "This is an assessment, not a guarantee: work on copies only.";

    public static string ExtensionIndicatorPrefix() => "appended extension ";
    public static string ExtensionIndicatorCount() => " (";
    public static string ExtensionIndicatorSuffix() => " files)";
    public static string NoteIndicatorPrefix() => "note ";
    public static string NoteEmails() => "; e-mail: ";
    public static string NoteTelegram() => "; Telegram: ";
    public static string NoteToxId() => "; Tox ID";
    public static string NoteOnionPrefix() => "; ";
    public static string NoteOnionSuffix() => " onion address(es)";
    public static string TrailerIndicatorPrefix() => "trailer sizes ";
    public static string TrailerIndicatorSuffix() => " bytes";
    public static string PatternIndicatorPrefix() => "pattern: ";

    public static string UnknownFamilyStep1() => "Keep the ransom note and a few encrypted files with their originals, if any exist.";
    public static string UnknownFamilyStep2() => "Look up the note's contacts and the appended extension in public ransomware trackers.";
    public static string UnknownFamilyStep3() => "Add a sample of the ransomware binary to the case, if one was found.";
    public static string UnknownFamilyStep4() => "Check backups, shadow copies and virtual-disk snapshots for unencrypted data.";
    public static string UnknownFamilyStep5() => "Record the new family in the intelligence database once it is known.";
    public static string KnownFamilyStepPrefix() => "Check the current public guidance for ";
    public static string KnownFamilyStepSuffix() => " before any recovery attempt.";
    public static string DecryptorStep() => "Test the listed decryptor on copies of a few files first.";
    public static string DatabaseStep() => "Extract the valid database pages into a new database.";
    public static string LargeFileStep() => "Large files are only partly encrypted: carve their unencrypted parts.";
}
