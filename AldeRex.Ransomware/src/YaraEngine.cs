using dnYara;

namespace AldeRex.Ransomware;

/// <summary>
/// محرك YARA — ينشئ سياق YARA المشترك مرة واحدة، ويترجم ملفات القواعد الممررة إليه،
/// ثم يمسح الملفات ويعيد نتائج المطابقة.
/// </summary>
/// <remarks>
/// تُمرر القواعد كملفات قواعد YARA.
/// البيانات الوصفية المقروءة من كل قاعدة:
/// <c>attack_type</c>، <c>severity_level</c>،
/// <c>description_ar</c>، <c>retention_action_recommended_ar</c>، <c>malware_association</c>،
/// <c>mitre_technique_id</c>، <c>applicable_platforms</c>. الحقل المفقود يُعاد نصاً فارغاً.
/// <para><b>الملفات الكبيرة.</b> ما لم يُطلب المسح الكامل، الملفات الأكبر من ضعف
/// <see cref="PartialScanWindow"/> تُمسح بنافذتين فقط: بداية الملف ونهايته.</para>
/// </remarks>
public sealed class YaraEngine : IDisposable
{
    // يحمي إنشاء سياق YARA المشترك من التزامن بين الخيوط
    static readonly object Gate = new();
    static YaraContext? s_ctx;
    readonly CompiledRules? _rules;
    /// <summary>عدد ملفات القواعد التي أُضيفت بنجاح.</summary>
    readonly int _ruleCount;

    /// <summary>حجم النافذة المقروءة من كل طرف للملفات الكبيرة.</summary>
    public const long PartialScanWindow = 16L * 1024 * 1024;

    public List<string> CompileErrors { get; } = [];
    public int RuleCount => _ruleCount;

    public YaraEngine(IEnumerable<string> ruleFiles)
    {
        // The shared context is created once per process and is never released by Dispose.
        lock (Gate) s_ctx ??= new YaraContext();
        using var compiler = new Compiler();
        foreach (var f in ruleFiles)
        {
            // Only files that were added without error are counted, and a bad file does not stop
            // the others.
            try { compiler.AddRuleFile(f); _ruleCount++; }
            catch (Exception ex) { CompileErrors.Add($"{Path.GetFileName(f)}: {ex.Message}"); }
        }
        // If compilation fails, _rules stays null and the failure is recorded with the per-file
        // errors.
        try { _rules = compiler.Compile(); }
        catch (Exception ex) { CompileErrors.Add($"{"Compile failed: "}{ex.Message}"); }
    }

    /// <summary>يتحقق من أن نص القاعدة يُترجم دون أخطاء؛ يرمي استثناءً عند الفشل.</summary>
    public static void Check(string ruleText)
    {
        lock (Gate) s_ctx ??= new YaraContext();
        using var compiler = new Compiler();
        compiler.AddRuleString(ruleText);
        // The compiled result serves only to surface errors and is released at once.
        using var _ = compiler.Compile();
    }

    /// <param name="full"><c>true</c> يمسح الملف كاملاً؛ <c>false</c> يمسح الملفات الكبيرة بنافذتي البداية والنهاية فقط.</param>
    public List<YaraHit> Scan(string path, bool full = false)
    {
        var hits = new List<YaraHit>();
        // With no compiled rules, every scan returns an empty list instead of failing.
        if (_rules is null) return hits;
        long size = new FileInfo(path).Length;
        var scanner = new Scanner();
        List<ScanResult> results;
        if (full || size <= PartialScanWindow * 2)
            results = scanner.ScanFile(path, _rules);
        else
        {
            results = [];
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Files reaching this branch exceed two windows, so the start and end windows never
            // overlap; for example, a 40 MiB file is read at 0 and at 24 MiB.
            foreach (long off in new[] { 0L, size - PartialScanWindow })
            {
                // A fresh 16 MiB buffer is used for each window, because ScanMemory takes it by
                // reference.
                var buf = new byte[PartialScanWindow];
                fs.Position = off;
                fs.ReadExactly(buf);
                results.AddRange(scanner.ScanMemory(ref buf, _rules));
            }
        }

        // Rules with a known severity are added once per rule identifier, so duplicates from the
        // two windows collapse; unknown-severity hits are not deduplicated.
        foreach (var res in results)
        {
            var meta = res.MatchingRule.Metas.ToDictionary(k => k.Key, k => k.Value?.ToString() ?? "");
            var strings = res.Matches.Keys.ToList();
            string sev = Find("severity_level", meta);
            // A rule with severity unknown yields one hit per distinct severity of its matched
            // texts, and none if no matched text is in SigSeverity.
            if (sev == "unknown")
                foreach (var sig in res.Matches.Values.SelectMany(m => m).Select(m => m.Data).Where(SigSeverity.ContainsKey).Select(s => SigSeverity[s]).Distinct())
                    hits.Add(new YaraHit(res.MatchingRule.Identifier, path, Find("malware_association", meta),
                        Find("attack_type", meta), Find("description_ar", meta),
                        Find("retention_action_recommended_ar", meta), sig,
                        Find("mitre_technique_id", meta), Find("applicable_platforms", meta), strings));
            else if (!hits.Any(h => h.Rule == res.MatchingRule.Identifier))
                hits.Add(new YaraHit(res.MatchingRule.Identifier, path, Find("malware_association", meta),
                    Find("attack_type", meta), Find("description_ar", meta),
                    Find("retention_action_recommended_ar", meta), sev,
                    Find("mitre_technique_id", meta), Find("applicable_platforms", meta), strings));
        }
        return hits;
    }

    /// <summary>الخطورة المستنتجة من نصوص السلاسل المطابقة حين تكون خطورة القاعدة <c>unknown</c>.</summary>
    static readonly Dictionary<string, string> SigSeverity = new()
    {
        ["WannaCry!ready"] = "confirmed_malicious", [".onion"] = "confirmed_malicious",
        ["All your documents have been encrypted"] = "confirmed_malicious",
        ["vssadmin delete shadows"] = "confirmed_malicious",
        ["tor2web"] = "suspicious_activity", ["/onion/"] = "suspicious_activity",
        ["StartupApproved"] = "startup_persistence", ["shell\\open\\command"] = "startup_persistence",
    };
    /// <summary>
    /// A missing metadata key gives an empty string, never null.
    /// </summary>
    static string Find(string key, Dictionary<string, string> m)
        => m.TryGetValue(key, out var v) ? v : "";

    public void Dispose() => _rules?.Dispose(); // السياق يبقى لتشغيلات أخرى
}
