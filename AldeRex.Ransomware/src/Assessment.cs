/*
 * Grades how badly the analysed files, SQL databases, virtual disks and backups were encrypted,
 * and writes a level, pattern, cipher guess, evidence, recovery verdict and next steps into the
 * shared AnalysisResult. One static method reads per-file encryption maps, plaintext/ciphertext
 * pair diffs and database page counts already stored in the result, and uses the intel database
 * only to look up the detected family. Later blocks read fields written by earlier ones (Level,
 * EncryptionPattern, RecoveryMethods), so their order matters. All user-facing text comes from
 * Strings accessors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AldeRex.Ransomware;

public static class Assessment
{
    public static void Classify(AnalysisResult r, IntelDb intel)
    {
        // Only files with a positive Level count, and the encrypted share is weighted by byte
        // size, so large files dominate: 100 bytes fully encrypted plus 900 bytes untouched gives
        // 100/1000 = 0.1, which is Level2.
        var flagged = r.Files.Where(h => h.Level > 0).ToList();
        var totalFlagged = flagged.Sum(h => (double)(h.Map?.Size ?? 0));
        var totalEncrypted = flagged.Sum(h => (h.Map?.Size ?? 0) * (h.Map?.EncryptedFraction ?? 0));
        // When every flagged file has a null or zero-size map the total is 0, so the guard yields
        // fraction 0 (Level1 if anything was flagged) instead of dividing by zero.
        double fraction = totalFlagged <= 0 ? 0 : totalEncrypted / totalFlagged;

        // Undetermined only when no file is flagged and no database has encrypted pages; otherwise
        // the thresholds 0.95, 0.6 and 0.1 map the fraction to Level4 down to Level1.
        r.Level = flagged.Count == 0 && r.Databases.All(h => h.Encrypted == 0)
            ? EncryptionLevel.Undetermined
            : fraction >= 0.95 ? EncryptionLevel.Level4
            : fraction >= 0.6 ? EncryptionLevel.Level3
            : fraction >= 0.1 ? EncryptionLevel.Level2 : EncryptionLevel.Level1;

        // With only databases showing encryption the file fraction is 0 and would always give
        // Level1, so the level is recomputed from the worst database's percentage scaled to 0..1:
        // 72 percent becomes 0.72, which is Level3.
        if (flagged.Count == 0 && r.Databases.Any(h => h.Encrypted > 0))
        {
            double worst = r.Databases.Max(h => h.EncryptedPercent) / 100;
            r.Level = worst >= 0.95 ? EncryptionLevel.Level4 : worst >= 0.6 ? EncryptionLevel.Level3 : worst >= 0.1 ? EncryptionLevel.Level2 : EncryptionLevel.Level1;
        }

        // A file counts as renamed when its appended part holds at least two dots and its name
        // pattern is the double-extension pattern. Three such files, or two distinct families at
        // Moderate confidence or above, override any level set above with Level5; the evidence
        // cites the renamed count if that triggered, else the family list.
        var renamed = r.Files.Where(h => h.Name.AppendedPart.Count(c => c == '.') >= 2 && h.Name.Pattern == Strings.DoubleExtensionPattern()).ToList();
        var confidentFamilies = r.Candidates.Where(h => h.Confidence >= ConfidenceLevel.Moderate).Select(h => h.FamilyId).Distinct().ToList();
        if (renamed.Count >= 3 || confidentFamilies.Count >= 2)
        {
            r.Level = EncryptionLevel.Level5;
            r.TypeEvidence.Add(renamed.Count >= 3 ? $"{renamed.Count}{Strings.RenamedEvidenceSuffix()}" : Strings.FamiliesEvidencePrefix() + string.Join(Strings.ListSeparator(), confidentFamilies) + Strings.FamiliesEvidenceSuffix());
        }
        // Set after the Level5 override so the text always matches the final level.
        r.LevelText = AnalysisResult.LevelName(r.Level);
        // Lists how many flagged files sit at each level, lowest level first, followed by the
        // size-weighted fraction.
        if (flagged.Count > 0) r.TypeEvidence.Add(Strings.LevelEvidencePrefix() + string.Join(Strings.ListSeparator(), flagged.GroupBy(h => h.Level).OrderBy(h => h.Key).Select(h => $"{h.Count()}{Strings.LevelCountSeparator()}{(int)h.Key}")) + Strings.LevelEvidenceFraction() + fraction.ToString(Strings.FractionFormat()) + Strings.LevelEvidenceSuffix());

        if (flagged.Count > 0)
        {
            // The scope shared by the most flagged files chooses the pattern text; on a tie the
            // group met first in file order wins, because the descending sort keeps the original
            // order of equal counts.
            var mode = flagged.GroupBy(h => h.Map.Scope).OrderByDescending(h => h.Count()).First();
            // Among head-only files, finds the HeadBytes value shared by the most files; when at
            // least two files share it the pattern reports that byte count and file count instead
            // of the generic head text.
            var run = flagged.Where(h => h.Map.Scope == EncryptionScope.Head).GroupBy(h => h.Map.HeadBytes).OrderByDescending(h => h.Count()).FirstOrDefault();
            r.EncryptionPattern = mode.Key switch
            {
                EncryptionScope.Head when run is { } headRun && headRun.Count() >= 2 => Strings.HeadRunPrefix() + headRun.Key.ToString(Strings.IntegerFormat()) + Strings.HeadRunCount() + headRun.Count() + Strings.HeadRunSuffix(),
                EncryptionScope.Head => Strings.HeadPattern(),
                EncryptionScope.Full => Strings.FullPattern(),
                EncryptionScope.Tail => Strings.TailPattern(),
                EncryptionScope.HeadAndTail => Strings.HeadAndTailPattern(),
                EncryptionScope.SizeDependent => Strings.SizeDependentPattern(),
                EncryptionScope.Periodic => Strings.PeriodicPattern(),
                EncryptionScope.Sparse => Strings.SparsePattern(),
                _ => Strings.UnknownPattern(),
            };
            // The first file of the winning scope group serves as the sample whose map description
            // is appended.
            var sample = mode.First();
            r.EncryptionPattern += Strings.SamplePrefix() + Path.GetFileName(mode.First().Facts.Path) + Strings.LabelSeparator() + sample.Map.Describe() + Strings.SampleSuffix();
            // Fully encrypted files under 1 MiB (0x100000 bytes) are reported separately only when
            // the dominant scope is not Full.
            var small = flagged.Count(h => h.Map.Scope == EncryptionScope.Full && h.Facts.Size < 0x100000);
            if (small > 0 && mode.Key != EncryptionScope.Full) r.TypeEvidence.Add($"{small}{Strings.SmallFullFilesSuffix()}");
        }
        else if (r.Databases.Any(h => h.Encrypted > 0)) r.EncryptionPattern = Strings.DatabasePatternPrefix() + string.Join(Strings.EvidenceSeparator(), r.Databases.First(h => h.Encrypted > 0).Evidence.Where(h => h.StartsWith(Strings.PageEvidencePrefix()) || h.Contains(Strings.PageEvidenceMarker())));
        else r.EncryptionPattern = Strings.NoPattern();

        // Trailer sizes from file maps and appended byte counts from pairs are pooled into one
        // list of sizes.
        var pairs = r.Pairs.Select(h => h.Diff.Crypto).ToList();
        var periods = r.Files.Where(h => h.Map?.TrailerBytes is > 0).Select(h => h.Map.TrailerBytes!.Value).Concat(r.Pairs.Where(h => h.Diff.Appended > 0).Select(h => h.Diff.Appended)).ToList();
        var distinct = periods.Distinct().ToList();
        // True when the mean pooled size is at least 128; trailers of 256 and 64 average 160, so
        // it holds. It only adds notes to the cipher text.
        bool periodStrong = periods.Count > 0 && periods.Average() >= 128;

        var xor = pairs.FirstOrDefault(h => h.Cipher == CipherClass.WeakXor);
        var ecb = pairs.FirstOrDefault(h => h.Cipher == CipherClass.BlockEcb);
        var cbc = pairs.Where(h => h.Cipher is CipherClass.StreamLike or CipherClass.BlockLikely).GroupBy(h => h.Cipher).OrderByDescending(h => h.Count()).Select(h => h.First()).FirstOrDefault();
        // Precedence is a weak XOR in any pair, then ECB, then whichever of stream-like or
        // block-likely is more common; otherwise the cipher is unknown if anything was encrypted,
        // and none if nothing was.
        if (xor is not null) r.EncryptionType = Strings.XorTypePrefix() + xor.XorPeriod + Strings.XorTypeSuffix();
        else if (ecb is not null) r.EncryptionType = Strings.EcbTypePrefix() + ecb.BlockSize + Strings.EcbTypeBlockSuffix() + (periodStrong ? Strings.EcbTypeKeyNote() : Strings.Blank());
        else if (cbc is not null) r.EncryptionType = (periodStrong ? Strings.BlockTypePrefix() : Strings.Blank()) + (cbc.Cipher == CipherClass.StreamLike ? Strings.StreamCipher() : Strings.BlockCipher()) + (periodStrong ? Strings.BlockTypeSuffix() : Strings.Blank());
        else r.EncryptionType = flagged.Count > 0 || r.Databases.Any(h => h.Encrypted > 0) ? periodStrong ? Strings.UnknownCipherWithTrailer() : Strings.UnknownCipher() : Strings.NoEncryption();

        // Findings from all pairs are grouped by title, most frequent first; with more than one
        // pair each line also states in how many of the pairs it appeared.
        foreach (var g in pairs.SelectMany(h => h.Findings).GroupBy(h => h.Title).OrderByDescending(h => h.Count())) r.TypeEvidence.Add(g.Key + Strings.LabelSeparator() + g.First().Evidence + (pairs.Count > 1 ? Strings.CountOpen() + g.Count() + Strings.CountOf() + pairs.Count + Strings.FindingSuffix() : Strings.Blank()));
        // One distinct size is named alone; several are listed, capped at six.
        if (distinct.Count > 0) r.TypeEvidence.Add(distinct.Count == 1 ? Strings.TrailerSizePrefix() + distinct[0].ToString(Strings.IntegerFormat()) + Strings.TrailerSizeSuffix() : Strings.TrailerSizesPrefix() + string.Join(Strings.ListSeparator(), distinct.Take(6).Select(h => h.ToString(Strings.IntegerFormat()))) + Strings.TrailerSizesSuffix());

        // The family is looked up only when an id was set, and its algorithms are reported only at
        // Moderate confidence or above.
        var family = r.FamilyId is null ? null : intel.Find(r.FamilyId);
        if (family is not null && family.Algorithms.Length > 0 && r.ConfidenceLevel >= ConfidenceLevel.Moderate)
            r.TypeEvidence.Add(Strings.FamilyAlgorithmsPrefix() + family.Name + Strings.LabelSeparator() + family.Algorithms + Strings.FamilyAlgorithmsSuffix());

        // Reports the header state seen on the most flagged files, with its count out of all
        // flagged files.
        var header = r.Files.Where(h => h.Level > 0).GroupBy(h => h.HeaderState).OrderByDescending(h => h.Count()).FirstOrDefault();
        r.HeaderState = header is not null ? header.Key + Strings.CountOpen() + header.Count() + Strings.CountOf() + flagged.Count + Strings.HeaderStateSuffix() : Strings.HeaderStateUnknown();

        if (r.Databases.Count > 0)
        {
            // Describes the database with the most encrypted pages; Math.Max(1, Pages) keeps a
            // zero-page database from dividing by zero in the valid-page percentage.
            var db = r.Databases.OrderByDescending(h => h.Encrypted).First();
            r.DatabaseState = db.Damage switch
            {
                SqlDamage.NoDamage => Strings.DatabaseIntact(),
                SqlDamage.FullEncryption => Strings.DatabaseEncryptedPrefix() + db.EncryptedPercent.ToString(Strings.PercentFormat()) + Strings.DatabaseEncryptedSuffix(),
                _ => db.Damage + Strings.LabelSeparator() + db.Valid.ToString(Strings.IntegerFormat()) + Strings.CountOf() + db.Pages.ToString(Strings.IntegerFormat()) + Strings.DatabasePagesValid() + (100.0 * db.Valid / Math.Max(1, db.Pages)).ToString(Strings.WholePercentFormat()) + Strings.DatabaseDamageSuffix(),
            };
        }

        var recovery = r.RecoveryReasons;
        // Each recovery signal adds to or subtracts from this score and records a reason: XOR adds
        // 3, a known decryptor 1, a fraction below 0.6 adds 1, and 0.95 or more subtracts 2.
        int score = 0;
        if (xor is not null) { score += 3; recovery.Add(Strings.XorRecoveryReason()); }
        if (family is not null && family.Decryptors.Count > 0 && r.ConfidenceLevel >= ConfidenceLevel.Moderate) { r.RecoveryMethods.AddRange(family.Decryptors); score++; recovery.Add(Strings.DecryptorReasonPrefix() + family.Name + Strings.DecryptorReasonSuffix()); }
        if (flagged.Count > 0 && fraction < 0.6) { score++; recovery.Add(Strings.PartialEncryptionReasonPrefix() + fraction.ToString(Strings.PartialFractionFormat()) + Strings.PartialEncryptionReasonSuffix()); }
        if (flagged.Count > 0 && fraction >= 0.95) { score -= 2; recovery.Add(Strings.FullEncryptionReason()); }

        // Each encrypted or damaged database adds 2 when over half its pages are valid, 1 when
        // over a tenth are, and otherwise is only listed as lost.
        foreach (var db in r.Databases.Where(h => h.Encrypted > 0 || h.Damage != SqlDamage.NoDamage))
        {
            double validShare = (double)db.Valid / Math.Max(1, db.Pages);
            if (validShare > 0.5) { score += 2; recovery.Add(Path.GetFileName(db.Path) + Strings.LabelSeparator() + validShare.ToString(Strings.FractionFormat()) + Strings.DatabaseMostlyValid()); }
            else if (validShare > 0.1) { score++; recovery.Add(Path.GetFileName(db.Path) + Strings.LabelSeparator() + validShare.ToString(Strings.FractionFormat()) + Strings.DatabasePartlyValid()); }
            else recovery.Add(Path.GetFileName(db.Path) + Strings.DatabaseLost());
        }
        if (r.ReferenceComparison is not null) { score++; recovery.Add(Strings.ReferenceComparisonReason()); }
        foreach (var vm in r.VirtualDisks.Where(h => h.GuestVolumes.Count > 0)) { score += 2; recovery.Add(Path.GetFileName(vm.Path) + Strings.LabelSeparator() + vm.GuestVolumes.Sum(g => g.Item2).ToString(Strings.IntegerFormat()) + Strings.GuestVolumesReason()); }
        foreach (var b in r.Backups) if (b.SamplesWithBlocks is > 0) { score++; recovery.Add(Path.GetFileName(b.Path) + Strings.LabelSeparator() + b.Verdict); }
        if (r.RenamedNotEncrypted > 0) { score++; recovery.Add($"{r.RenamedNotEncrypted}{Strings.RenamedOnlyReason()}"); }
        // Finding no encryption at all adds 3, enough on its own for High.
        if (r.Level == EncryptionLevel.Undetermined && r.Databases.All(h => h.Encrypted == 0)) { score += 3; recovery.Add(Strings.NoEncryptionReason()); }
        // Holds true when anything at all was analysed; only then is the score graded: 3 or more
        // is High, 1 or 2 Moderate, below 1 None. XOR (+3) with full encryption (−2) gives 1, so
        // Moderate.
        bool noSamples = r.FilesAnalyzed > 0 || r.Databases.Count > 0 || r.VirtualDisks.Count > 0 || r.Backups.Count > 0;
        r.Recovery = noSamples ? score >= 3 ? RecoveryPotential.High : score >= 1 ? RecoveryPotential.Moderate : RecoveryPotential.None : RecoveryPotential.Undetermined;
        // The disclaimer is added after every other reason, so it comes last.
        recovery.Add(Strings.RecoveryDisclaimer());

        // Without a family id the method collects indicators for outside lookup: the dominant
        // extension with its count (looked up by its lowercase form), note contacts capped at
        // three per kind, up to five trailer sizes and the pattern text, then five fixed next
        // steps.
        if (r.FamilyId is null)
        {
            if (r.DominantExtension is not null)
                r.UniqueIndicators.Add(Strings.ExtensionIndicatorPrefix() + r.DominantExtension + Strings.ExtensionIndicatorCount() + r.AppendedExtensions.GetValueOrDefault(r.DominantExtension.ToLowerInvariant()) + Strings.ExtensionIndicatorSuffix());
            foreach (var g in r.Notes)
                r.UniqueIndicators.Add(Strings.NoteIndicatorPrefix() + g.FileName + (g.Emails.Count > 0 ? Strings.NoteEmails() + string.Join(Strings.ListSeparator(), g.Emails.Take(3)) : Strings.Blank()) + (g.Telegram.Count > 0 ? Strings.NoteTelegram() + string.Join(Strings.ListSeparator(), g.Telegram.Take(3)) : Strings.Blank()) + (g.ToxIds.Count > 0 ? Strings.NoteToxId() : Strings.Blank()) + (g.OnionAddresses.Count > 0 ? Strings.NoteOnionPrefix() + g.OnionAddresses.Count + Strings.NoteOnionSuffix() : Strings.Blank()));
            if (distinct.Count > 0) r.UniqueIndicators.Add(Strings.TrailerIndicatorPrefix() + string.Join(Strings.ListSeparator(), distinct.Take(5)) + Strings.TrailerIndicatorSuffix());
            if (r.EncryptionPattern.Length > 0) r.UniqueIndicators.Add(Strings.PatternIndicatorPrefix() + r.EncryptionPattern);

            r.NextSteps.Add(Strings.UnknownFamilyStep1());
            r.NextSteps.Add(Strings.UnknownFamilyStep2());
            r.NextSteps.Add(Strings.UnknownFamilyStep3());
            r.NextSteps.Add(Strings.UnknownFamilyStep4());
            r.NextSteps.Add(Strings.UnknownFamilyStep5());
        }
        else
        {
            r.NextSteps.Add(Strings.KnownFamilyStepPrefix() + r.Family + Strings.KnownFamilyStepSuffix());
            if (r.RecoveryMethods.Count > 0) r.NextSteps.Add(Strings.DecryptorStep());
        }
        // The database step needs pages that are both valid and encrypted; the large-file step
        // needs a file over 4 MiB whose scope is head, periodic or sparse.
        if (r.Databases.Any(h => h.Valid > 0 && h.Encrypted > 0)) r.NextSteps.Add(Strings.DatabaseStep());
        if (r.Files.Any(h => h.Map?.Scope is EncryptionScope.Head or EncryptionScope.Periodic or EncryptionScope.Sparse && h.Facts.Size > 4 * 1024 * 1024)) r.NextSteps.Add(Strings.LargeFileStep());
    }
}
