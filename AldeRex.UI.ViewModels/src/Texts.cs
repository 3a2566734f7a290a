using AldeRex.Core;

namespace AldeRex.UI.ViewModels;

// The named texts of the pages. Members used as keys say so: tone names the views turn into
// colours, formats, path parts, and keys that must equal a value of another table.

/// <summary>Tone names; the views give each its colour.</summary>
internal static class Tone
{
    public const string Warn = "Warn";
}

internal static class AppText
{
    public const string Empty = "";
    public const string SystemDiskWarning = "This is the system disk, the one Windows runs from. Reading it is safe, but recovered files must not be saved onto it. Continue?";
}

internal static class Strings
{
    // File list (FileRow).
    public const string EmDash = "—";
    public const string Folder = "Folder";
    public const string Carved = "Found by content";
    public const string FromScan = "From found records";
    public const string Deleted = "Deleted";
    public const string Present = "Present";
    public const string LikelyGood = "Likely intact";
    public const string SomePartsRecovered = "Partly overwritten";
    public const string ByContent = "Only by content";
    public const string Overwritten = "Overwritten";
    public const string NameOnlyContentsNot = "Name only, contents not";
    // Tone names.
    public const string Good = "Good";
    public const string Ok = "Ok";
    public const string Bad = "Bad";
    public const string Faint = "Faint";
    /// <summary>The property that shows a row's tick.</summary>
    public const string pathName = nameof(FileRow.IsChecked);
    public const string Empty = "";

    // Ransomware file pages.
    public const string RwHexTitle = "Offset {0:N0} (0x{1:X}) of {2:N0} bytes";
    public const string Path = "Path";
    public const string Size = "Size";
    public const string UnitBytes = "{0:N0} bytes";
    public const string RwNotComputed = "not computed";
    public const string RwOriginalExt = "Original extension";
    public const string RwNone = "none";
    public const string RwAppendedExt = "Appended extension";
    public const string RwDetectedFormat = "Detected format";
    public const string Unknown = "unknown";
    public const string Header = "Header (hex)";
    public const string HeaderState = "Header state";
    public const string Entropy = "Entropy";
    public const string RwEntropyValue = "{0:0.000} bits/byte";
    public const string Verdict = "Verdict";
    public const string RwContent = "Content";
    public const string RwGarbageTail = "Trailer";
    public const string RwStrings = "Strings";
    public const string RwHexOffsetFormat = "X8";
    public const string File = "File";
    public const string RwHints = "IDs";
    public const string RwMails = "E-mail";
    public const string RwJabber = "Jabber";
    public const string RwLinks = "Links";
    public const string RwExtensions = "Extensions";
    public const string RwPaymentTerms = "Payment";
    public const string RwThreats = "Threats";
    public const string RwFamilyIndicators = "Families";
    public const string RwNotMatch = " (note phrases; not a verdict)";
    public const string RwEncryptionType = "Encryption type";
    public const string RwPattern = "Pattern";
    public const string RwPairArrow = " → ";

    // Clone page.
    public const string Clone_FormatRaw = "Raw image (.dd)";
    public const string Clone_FormatCompressed = "Virtual hard disk (.vhd)";
    public const string Common_Dash = "·";
    public const string Common_Comma = ", ";
    public const string Common_Period = ".";
    public const string Common_DiskCouldNotBeRead = "The source could not be read";
    public const string Common_TrialCapAppend = " (trial: the first 2 GiB only)";
    public const string Ui_DiskListFailed = "Could not list the disks: ";
    public const string Ui_Ready = "Ready.";
    public const string Ui_ReadyTitle = "Clone";
    public const string UiTone_Info = "Info";
    public const string UiTone_Ok = "Ok";
    public const string UiTone_Warning = "Warn";
    public const string UiTone_Alert = "Alert";
    public const string Clone_NoDest = "(no destination)";
    public const string Clone_NoSource = "(no source)";
    public static string Clone_Summary(string from, string to) => $"{from} → {to}";
    public const string Clone_Why_NoSource = "Choose the source disk.";
    public const string Clone_Why_SourceGone = "Choose a source image file that exists.";
    public const string Clone_Why_NoDest = "Choose the destination disk.";
    public const string Clone_Why_DestSystem = "The destination is the system disk.";
    public const string Clone_Why_DestIsSource = "The destination is the source disk.";
    public const string Clone_Why_NoDestFolder = "Choose the folder for the image.";
    public const string Clone_Why_NoFileName = "Give the image a file name.";
    public static string Clone_Speed(string done, string size, double fraction, double mbPerSecond) => $"{done} of {size} ({fraction:P1}) at {mbPerSecond:0.0} MB/s";
    public static string Clone_Remaining(TimeSpan left) => $", about {left:hh\\:mm\\:ss} left";
    public const string Clone_Tail_BadSuffix = " unreadable";
    public const string Clone_Tail_None = "";
    public const string Clone_CellDone = "█";
    public const string Clone_CellBad = "✖";
    public const string Clone_CellSkipped = "░";
    public const string Clone_LogSource = "clone";
    public const string Clone_DestToSmallTitle = "The destination will not do";
    public static string Clone_DestToSmallBody(int disk, string has, string needs) => $"Disk {disk} holds {has}; the copy needs {needs}.";
    public const string Clone_ConfirmDiskTitle = "Overwrite the disk?";
    public static string Clone_ConfirmDiskBody(string disk, string source) => $"Everything on {disk} will be overwritten with {source}. Continue?";
    public static string Clone_NotEnoughSpace(string needs, string free) => $"The copy needs {needs}; the destination has {free} free.";
    public static string Clone_StartedBody(string from, string to, string trial) => $"Copying {from} to {to}{trial}.";
    public static string Clone_Log_Copied(TimeSpan elapsed, string copied, string unreadable) => $"Copied {copied} in {elapsed:hh\\:mm\\:ss}; {unreadable}.";
    public static string Clone_SectorsUnreadable(long sectors) => $"{sectors:N0} sectors unreadable";
    public const string Clone_Log_NoneUnreadable = "no unreadable sectors";
    public static string Clone_Log_Stopped(string copied) => $"Stopped after {copied}.";
    public const string Clone_Verifying = "Verifying the copy…";
    public const string Clone_Verify_Ok = "The copy matches the source";
    public static string Clone_Verify_ChecksumSuffix(string sha256) => $", SHA-256 {sha256}";
    public static string Clone_Verify_SkippedSuffix(string skipped) => $"; {skipped} unreadable in the source not compared";
    public const string Clone_Log_VerifyStopped = "Verification stopped.";
    public static string Clone_Verify_Failed(int sectors) => $"The copy differs from the source in {sectors:N0} sectors.";
    public static string Clone_DiskReleased(int disk) => $"Disk {disk} released.";
    public const string Clone_Failed = "The copy failed: ";
    public const string Clone_PassCloned = "Done";
    public const string Clone_PassFailed = "Done, but the copy does not match";
    public const string Clone_PassStopped = "Stopped";
    public static string Clone_StatsFinished(string copied, string size, TimeSpan elapsed) => $"{copied} of {size} in {elapsed:hh\\:mm\\:ss}";
    public const string Clone_ResultStopped = "Stopped; start again to resume from the rescue map.";
    public const string Clone_ResultPerfect = "The copy is complete";
    public const string Clone_ResultVerified = " and verified";
    public const string Clone_ResultTrialNote = " The trial copies the first 2 GiB only.";
    public static string Clone_ResultHoles(long sectors) => $"The copy is complete but {sectors:N0} unreadable sectors are zeros in it.";
    public const string Clone_ResultFailed = "The copy does not match the source.";
    public static string Clone_Report_Identification(string product, string version) => $"{product} {version}";
    public static string Clone_Report_Started(DateTime started) => $"Started:   {started:yyyy-MM-dd HH:mm:ss}";
    public static string Clone_Report_Elapsed(TimeSpan elapsed) => $"Elapsed:   {elapsed:hh\\:mm\\:ss}";
    public static string Clone_Report_From(string from) => $"Source:    {from}";
    public static string Clone_Report_To(string to) => $"Copy:      {to}";
    public static string Clone_Report_Size(long size, string text, string trial) => $"Size:      {size:N0} bytes ({text}){trial}";
    public const string Clone_Report_TrialCap = " (trial cap)";
    public static string Clone_Report_Result_Line(string result, string resumed) => $"Result:    {result}{resumed}";
    public const string Clone_Report_Result_Completed = "completed";
    public const string Clone_Report_Result_Stopped = "stopped";
    public const string Clone_Report_Result_Resumed = " (resumed)";
    public static string Clone_Report_Copied(long bytes) => $"Copied:    {bytes:N0} bytes";
    public static string Clone_Report_Holes(long bytes, long sectors) => $"Unreadable: {bytes:N0} bytes ({sectors:N0} sectors), written as zeros";
    public static string Clone_Report_Verify(string verdict, long compared, long skipped) => $"Verify:    {verdict}; {compared:N0} bytes compared, {skipped:N0} skipped";
    public const string Clone_Verify_Verified = "verified";
    public const string Clone_Verify_Stopped = "stopped";
    public static string Clone_Report_Sha256(string sha256) => $"SHA-256:   {sha256}";
    public static string Clone_Report_Note(string note) => $"Note:      {note}";
    public const string Report_BadBlocks_Title = "Unreadable regions:";
    public static string Report_BadBlocks_Line(long at, long length, long sector) => $"  at {at:N0} (sector {sector:N0}), {length:N0} bytes";
    public static string Report_BadBlocks_More(int more) => $"  … and {more:N0} more";
    public const string Report_Log_Title = "Log:";
    /// <summary>Path part: the reports folder of a case.</summary>
    public const string Report_Reports_Dir = "Reports";
    /// <summary>Path part: the name of a clone report.</summary>
    public static string Report_Save_Name(DateTime at) => $"clone-report-{at:yyyyMMdd-HHmmss}.txt";
    public const string Clone_PickSource = "Choose the source image";
    public const string Clone_PickFolder = "Choose the folder for the image";
}

/// <summary>The texts of the virtual-disk page, and (L) of the ransomware pages.</summary>
internal static class Loc
{
    public const string Ready = "Open a virtual disk, or a folder that holds some.";
    public const string NoChain = "No virtual disk open";
    public const string Sep = " — ";
    /// <summary>Marks a disk nothing else in the folder builds on; SelfContained and LevelsInside carry it.</summary>
    public const string Top = "top";
    public const string SelfContained = "top, self-contained";
    public static string LevelsResolved(int n) => $"{n} parent level(s) resolved";
    public static string LevelsInside(int n) => $"top, {n} parent level(s)";
    public const string InsideAnotherDisk = "a parent of another disk";
    public const string OpenVirtualDisk = "Open a virtual disk";
    public const string OpenVirtualDiskFolder = "Open a folder of virtual disks";
    public const string NoVirtualDisks = "No virtual disks in that folder.";
    public static string VirtualDisksFound(int n) => $"{n} virtual disk(s) found.";
    /// <summary>The category of the case-log lines.</summary>
    public const string VimLoad = "virtual disk";
    public static string VimLoadDetail(string path, string chain) => $"Opened {path}: {chain}";
    public const string DetailSep = ": ";
    public const string VisibleToTheApp = " as the program sees it";
    public const string EntireImage = "The whole image";
    /// <summary>The partition type text PartitionTable gives an encrypted partition.</summary>
    public static string EncryptedPartition => AldeRex.Disk.Messages.BQ();
    public const string IsNotReadable = "is not readable";
    public const string FsCouldNotIdentify = "no known file system";
    public const string FsRecognized = " file system";
    public const string FsCouldNotRead = "could not be read: ";
    public const string VisibleFileSystems = "file system(s) visible";
    public const string LevelOpenPrefix = "Level ";
    public const string InHeadOf = " of ";
    public const string ReadOnlySuffix = " is open, read-only.";
    public const string CouldNotOpenLevel = "This level cannot be opened: ";
    public static string VimOpenedLevel(string top, string file, string role) => $"{top}: using {file} ({role}) for recovery";
    public const string WhereToSaveDescriptor = "Where to save the rebuilt descriptor";
    public const string DescriptorSavedTo = "Descriptor saved to ";
    public const string LicenseRequired = "Licence required";
    public const string WhereToRebuildLevel = "Where to write the level as a raw image";
    // Path parts of an exported level: name, separator, tag, extension.
    public const string Rebuilt = "rebuilt";
    public const string RebuildSep = "-";
    public const string Dd = ".dd";
    public const string WritingProgress = "Writing… ";
    public static string LevelWritten(string path, long written) => $"Wrote {written:N0} bytes to {path}.";
    public const string LevelWriteStopped = "Stopped; the partial file was left as it is.";
    // The extensions (lower case, with the dot) of virtual disks, and the names of the files
    // that only belong to one (extents, deltas, snapshots' data).
    public const string VirtualDiskExt1 = ".vmdk";
    public const string VirtualDiskExt2 = ".vhd";
    public const string VirtualDiskExt3 = ".vhdx";
    public const string VirtualDiskExt4 = ".avhd";
    public const string VirtualDiskExt5 = ".avhdx";
    public const string BackingFilePattern = @"-(flat|delta|sesparse|ctk|s\d{3}|f\d{3})\.vmdk$";

    internal static class L
    {
        // Path parts of the custom rules folder, as IntelDb writes it, and of a rule test.
        public const string KScanRule = "Rules";
        public const string KScanRules = "Custom";
        public const string KCustomRule = "custom_rule";
        public const string KCustomRuleTest = "rule-test-";
        public const string KRule = ".yar";
        public const string GuidFormat = "N";
        public const string RuleDateFormat = "yyyyMMdd";
        /// <summary>The start of a new rule; the date and the body follow.</summary>
        public const string KImplant = "rule custom_";
        public const string RuleTemplateBody = "\n{\n  meta:\n    severity_level = \"suspicious_activity\"\n    attack_type = \"note\"\n  strings:\n    $a = \"your files are encrypted\" nocase\n  condition:\n    $a\n}\n";
        public const string Blank = "";
        public const string KRansomwareFamilyRw = " rule file(s) loaded";
        public const string KTestedRuleural = "The rule matched ";
        public const string KInFilesCheckedFor = " time(s) in ";
        public const string KScanningLimit = " file(s) (200 at most).";
        public const string KRulerror = "Rule error: ";
        public const string KRowSaved = "Rule saved.";
        public const string SaveRuleError = "Not saved: ";
        public const string KReferenceDatabase = "Choose a clean reference database";
        public const string KEncryptedDatabase = "Choose an encrypted database";
        public const string ReferenceTitle = "Reference comparison";
        public const string DatabaseTitle = "Databases";
        /// <summary>File-dialog filter.</summary>
        public const string KSQLServerFileRow = "SQL Server data files (*.mdf;*.ndf)|*.mdf;*.ndf|All files (*.*)|*.*";
        public const string EvidenceAddedTitle = "Evidence added";
        public const string EvidenceAddedText = "Run the analysis again to include it.";
        public const string ReferenceLabel = "Reference";
        public const string PagePrefix = "Page ";
        public const string RoleStateSeparator = ": ";
        public const string LostPageSuffix = " (lost)";
        public const string NoReferenceComparison = "No reference database was compared.";
        public const string KNotFoundSqlevidence = "No database files in this case.";
        public const string PagesLabel = "Pages";
        public const string Separator = " · ";
        public const string ValidSuffix = " valid, ";
        public const string EncryptedSuffix = " encrypted (";
        public const string PercentSuffix = "%), ";
        public const string ZeroSuffix = " zero, ";
        public const string OtherSuffix = " other";
        public const string KSystemDatabase = "Database";
        public const string NameVersionSeparator = ", ";
        public const string CompatibilityPrefix = ", compatibility ";
        /// <summary>The state the database analysis gives a valid page.</summary>
        public static string PageStateOk => AldeRex.Ransomware.LangWords.lw.jv();
        public const string KMemberOfDescriptor = "Chain";
        public const string OffsetPrefix = "Slot at 0x";
        public const string OffsetFormat = "X";
        public const string NoVirtualFindings = "No virtual disks or backups in this case.";
        public const string KNo = "—";
        public const string FamilyLabel = "Family";
        public const string KRecoveryPotential = "Recovery potential";
        public const string EncryptionLabel = "Encryption";
        public const string HeaderLabel = "Headers";
        public const string ReferenceStateLabel = "Reference";
        public const string ConfidenceLabel = "Identification";
        public const string KEvidenceTotal = " · ";
        public const string ConfidenceSuffix = "";
        // Tone names.
        public const string ToneGood = "Ok";
        public const string ToneWarn = "Warn";
        public const string ToneBad = "Bad";
        public const string ToneNeutral = "Ink";
        public const string KRowClean = "Ink";
    }
}

/// <summary>The texts of the ransomware case page.</summary>
internal static class Str
{
    public const string None = "";
    public const string Ready = "Create a case or open one.";
    public const string CaseOpened = "Case ";
    public const string CaseOpenedTail = " created.";
    public const string CaseOpenedMid = " opened";
    public const string CaseHasResult = ", with its last analysis";
    public const string CaseOpenedTail2 = ".";
    public const string CaseDeleteTitle = "Delete the case";
    public const string Delete = "Move case";
    public const string Space = " ";
    public const string Question = " of ";
    public const string CaseDeleteTail = " to the Recycle Bin?";
    public const string CaseDeletedTail = " moved to the Recycle Bin.";
    public const string PickEvidenceTitle = "Add evidence files";
    public const string PickEvidenceFilter = "All files (*.*)|*.*";
    public const string PickFolderAddTitle = "Add an evidence folder";
    public const string Stopped = "The analysis was stopped.";
    public const string Finished = "Analysed in ";
    public const string TimeFormat = @"hh\:mm\:ss";
    public const string Analysis = "; family: ";
    /// <summary>The page an analysis ends on: the dashboard with its verdict.</summary>
    public static string NavResults => ia.lk.GE();
    public const string LevelPrefix = "Level ";
    // Tone names.
    public const string ToneOk = "Ok";
    public const string ToneYellow = "Warn";
    public const string ToneRed = "Bad";
}

internal static class Res
{
    /// <summary>The texts of the ransomware dashboard and reports.</summary>
    internal static class Text
    {
        /// <summary>Path part of the user's data, and the company on report covers.</summary>
        public const string Company = Branding.Company;
        public const string RwNoAnalysis = "No analysis yet";
        public const string RwNoAnalysisSub = "Open a case, add its evidence and run the analysis.";
        public const string RwFamilyUnknown = "The family could not be identified.";
        public const string RwColCase = "Case";
        public const string RwNoCase = "—";
        public const string RwColCustomer = "Customer";
        public const string RwColIncident = "Incident";
        public const string RwColFiles = "Evidence";
        public const string RwOpenCaseFirst = "Open or create a case first.";
        public const string RwNoEvidence = "No evidence added yet.";
        public const string RwHasEvidence = "Evidence added; run the analysis.";
        public const string RwColAnalyzed = "Files analysed";
        public const string RwCountFormat = "N0";
        public const string RwColEncrypted = "Encrypted";
        public const string RwColNotes = "Notes";
        public const string RwColAppended = "Appended";
        public const string RwColSep = ", ";
        public const string RwColCandidates = "Candidates";
        public const string RwColApproach = "Analysis";
        public const string RwColApproachCancelled = "stopped";
        public const string RwColApproachInFmt = @"{0:hh\:mm\:ss} {1}";
        public const string RwColApproachElapsed = "elapsed";
        // Keys of Reports.Summary's rows: the recovery outlook and the identification.
        public const string RwKeyPotential = "Восстановление";
        public const string RwKeyKeyBehavior = "Определение";
        // Tone names, and the cells of the encryption map.
        public const string RwToneOk = "Ok";
        public const string RwToneWarn = "Warn";
        public const string RwToneDanger = "Bad";
        public const string RwTonePaper = "Ink";
        public const string RwMapUnknown = "Unknown";
        public const string RwMapTrailer = "Trailer";
        public const string RwMapHigh = "High";
        public const string RwMapPartial = "Partial";
        public const string RwMapLow = "Low";
        public const string RwPickFolder = "Folder";
        public const string RwPickFile = "File";
        public const string RwNoCasePick = "No case open";
        public const string RwCoverDisclaimer = "This is an investigation report. Recovery is not guaranteed; work on copies only.";
        public const string RwCoverRule0 = "Prepared for the customer named on the cover.";
        public const string RwWatermarkColor = "#0b1f33";
    }
}

internal static class RwPolicy
{
    public const string DateFormat = "yyyy-MM-dd";
    /// <summary>Path part of the ransomware workbench's data.</summary>
    public const string Folder = "Ransomware";
}

/// <summary>The shell keys of the ransomware pages.</summary>
internal static class RwPage
{
    public static string Case => ia.lk.Dk();
}

internal static class Host
{
    /// <summary>Which workstation made a report, and when.</summary>
    public static string Stamp => $"{Environment.MachineName} · {DateTime.Now:yyyy-MM-dd HH:mm}";
}
