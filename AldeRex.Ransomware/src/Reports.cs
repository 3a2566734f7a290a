/*
 * Renders one analysed ransomware case as four reports and saves them side by side. Summary builds
 * the ordered verdict rows that both Html and Pdf reuse, so those rows read the same in each
 * format. Html builds a single page with inline styles and MapBar colour bars; Csv writes one row
 * per analysed file; Json serialises the whole result with the case store's options; Pdf lays out
 * a shorter A4 document with QuestPDF. WriteAll creates the case's reports folder and gives every
 * output one timestamped base name. It writes HTML, JSON and CSV first, then tries the PDF. The
 * class holds no mutable state; each renderer reads only its arguments and the current local time.
 */
using System.Text;
using System.Text.Json;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace AldeRex.Ransomware;

/// <summary>Generates the self-contained HTML, JSON, CSV and PDF reports for a case.</summary>
public static class Reports
{
    /// <summary>
    /// Null becomes an empty string before HTML encoding, so callers can pass optional fields
    /// unchecked. Characters such as &lt; and &amp; are escaped, so case data shows as text and is
    /// not parsed as markup.
    /// </summary>
    static string Encode(string s) =>
        System.Net.WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// Picks the largest 1024-based unit the value reaches and shows one decimal above bytes. For
    /// example, 1536 is below 1024*1024, so it prints 1536/1024.0 = 1.5 КБ, while 1023 prints as
    /// 1023 Б. Everything from 1024^3 up lands in the gigabyte arm, and negative sizes fall into
    /// the first arm. The "0.0" format follows the current culture, so the separator may be a
    /// comma.
    /// </summary>
    static string FormatSize(long d) =>
        d switch
        {
            < 1024 => $"{d} Б",
            < 1024 * 1024 => $"{d / 1024.0:0.0} КБ",
            < 1024L * 1024 * 1024 => $"{d / (1024.0 * 1024):0.0} МБ",
            _ => $"{d / (1024.0 * 1024 * 1024):0.0} ГБ",
        };

    /// <summary>
    /// Maps the result's confidence level to its Russian report label. Any value outside the four
    /// named levels falls through to the "not enough signs" label.
    /// </summary>
    public static string Confidence(AnalysisResult r) =>
        r.ConfidenceLevel switch
        {
            ConfidenceLevel.Confirmed => "подтверждён образцом",
            ConfidenceLevel.High => "высокий",
            ConfidenceLevel.Medium => "средний",
            ConfidenceLevel.Low => "низкий",
            _ => "недостаточно признаков",
        };

    /// <summary>
    /// Html styles rows by comparing against the key strings "Семейство" and "Восстановление", so
    /// renaming either key here changes how that row is coloured.
    /// </summary>
    public static List<(string Key, string Value)> Summary(AnalysisResult r)
    {
        // The detection row shows a percentage only when a family id is set. The extension row
        // prefers the dominant extension; otherwise it lists the three most frequent appended
        // ones, so counts {.a:10,.b:7,.c:3,.d:1} give ".a, .b, .c". The rules row counts distinct
        // rule names, so one rule that hits in two files counts once.
        return new List<(string, string)>
        {
            ("Семейство", r.Family),
            ("Вариант", r.Variant),
            ("Определение",
                r.FamilyId == null ? "не указано" : $"{r.Confidence:0.00}% · {Confidence(r)}"),
            ("Тип файлов", r.LevelText),
            ("Тип шифрования", r.EncryptionType),
            ("Маска шифрования", r.EncryptionPattern),
            ("Заголовки", r.HeaderState),
            ("Записки", r.Notes.Count == 0
                ? "не найдены"
                : "найдены: " + string.Join(", ", r.Notes.Select(n => n.FileName))),
            ("Расширения", r.DominantExtension
                ?? (r.AppendedExtensions.Count > 0
                    ? string.Join(", ", r.AppendedExtensions.OrderByDescending(kv => kv.Value)
                        .Take(3).Select(kv => kv.Key))
                    : "не обнаружены")),
            ("YARA", r.Yara.Count == 0
                ? "совпадений нет"
                : $"{r.Yara.Select(y => y.Rule).Distinct().Count()} правил"),
            ("База решений", r.DatabaseState),
            ("Эталон", r.ReferenceState),
            ("Восстановление", r.Recovery.ToString().ToUpperInvariant()),
        };
    }

    /// <summary>
    /// Appends every section in a fixed order to one StringBuilder and skips optional sections
    /// whose lists are empty. Text from the case, result and brand goes through Encode. Numbers,
    /// enum names and markup built here are appended as they are.
    /// </summary>
    public static string Html(RansomCase c, AnalysisResult r, ReportBrand b)
    {
        var sb = new StringBuilder();
        // The title is encoded like every other text field, because the case id is free text.
        sb.Append("<!DOCTYPE html><html lang=\"ru\"><head><meta charset=\"utf-8\"><title>")
            .Append(Encode("Отчёт " + c.Id))
            .Append("</title>");
        // The stylesheet is inlined, so the saved page needs no external files. The .map and .seg
        // rules define the flex row that MapBar fills, and the print rule removes the dark header
        // background.
        sb.Append("<style>")
            .Append("body{font-family:system-ui,-apple-system,Segoe UI,Roboto,sans-serif;background:#fafafa;")
            .Append("color:#1f2328;max-width:980px;margin:2rem auto;padding:0 1rem;line-height:1.45}")
            .Append("h1,h2{font-weight:600;color:#0b1f33}h1{font-size:1.6rem}h2{font-size:1.15rem;")
            .Append("border-bottom:1px solid #dde1e6;padding-bottom:.3rem;margin-top:1.6rem}")
            .Append("header{background:#0b1f33;color:#e8edf3;border-radius:10px;padding:1.2rem 1.5rem;")
            .Append("display:flex;flex-wrap:wrap;gap:.8rem 2rem;align-items:end;margin-bottom:1.2rem}")
            .Append("header .brand{font-size:1.5rem;font-weight:700;letter-spacing:.04em}")
            .Append("header .sub{opacity:.9;margin-top:.2rem}table{border-collapse:collapse;width:100%}")
            .Append("th,td{border:1px solid #dde1e6;padding:.42rem .58rem;text-align:left;vertical-align:top;")
            .Append("font-size:.9rem}th{background:#eef2f6;width:9rem}")
            .Append(".ok{color:#15793a;font-weight:600}.bad{color:#b42318;font-weight:600}")
            .Append(".map{display:flex;height:1.4rem;border-radius:3px;overflow:hidden;border:1px solid #9aa4ae}")
            .Append(".seg{display:inline-block;height:100%}code{font-family:ui-monospace,Consolas,monospace}")
            .Append(".muted{color:#57606a}.note{background:#fffbea;border:1px solid #e6d9a6;padding:.5rem .7rem;")
            .Append("border-radius:6px}")
            .Append("@media print{body{background:#fff}header{color:#000;background:none;border:1px solid #333}} ")
            .Append("</style></head><body>");
        // The header lists the brand fields in a fixed order, separated by middle dots.
        sb.Append("<header><div><div class=\"brand\">").Append(Encode(b.RecoveryBrand)).Append("</div>")
            .Append("<div class=\"sub\">")
            .Append(Encode(b.Product))
            .Append(" · ")
            .Append(Encode(b.Version))
            .Append(" · ")
            .Append(Encode(b.Company))
            .Append(" · ")
            .Append(Encode(b.Website))
            .Append(" · ")
            .Append(Encode(b.RecoveryWebsite))
            .Append(" · ")
            .Append(Encode(b.Email))
            .Append("</div></div></header>");

        sb.Append("<h1>Отчёт по случаю</h1><table>");
        Row("Номер", c.Id, ref sb);
        // The company is appended only when it is non-empty; its Length is read directly, so it
        // has to be non-null.
        Row("Заказчик", c.Customer + (c.Company.Length > 0 ? " · " + c.Company : ""), ref sb);
        Row("Дата происшествия", c.IncidentDate?.ToString("yyyy-MM-dd") ?? "не указано", ref sb);
        Row("Аналитик", c.Analyst, ref sb);
        // This is the local time of rendering, so two renders of the same result differ in this
        // row.
        Row("Сформирован", DateTime.Now.ToString("yyyy-MM-dd HH:mm"), ref sb);
        Row("Анализ", $"{r.Started:yyyy-MM-dd HH:mm} · {r.Duration:h\\:mm\\:ss}{(r.Stopped ? " (остановлен)" : "")}", ref sb);
        Row("Объём", $"{r.FilesSeen:n0} файлов обнаружено · {r.FilesAnalyzed:n0} проанализировано " +
                     $"· {r.EncryptedFiles:n0} зашифровано · {r.Notes.Count} записок", ref sb);

        sb.Append("</table>");
        sb.Append("<h2>Вывод</h2><table>");
        // The rows come from Summary, so the HTML and PDF verdict blocks stay identical.
        foreach (var (k, v) in Summary(r))
        {
            // The recovery row is coloured ok, muted or bad for High, Medium or Low, and any other
            // potential gets no class. The family row always takes the ok class, and every other
            // row is unstyled.
            var cls = k == "Восстановление"
                ? r.Recovery == RecoveryPotential.High ? " class=\"ok\""
                : r.Recovery == RecoveryPotential.Medium ? " class=\"muted\""
                : r.Recovery == RecoveryPotential.Low ? " class=\"bad\"" : ""
                : k == "Семейство" ? " class=\"ok\"" : "";
            sb.Append("<tr><th>").Append(Encode(k)).Append("</th><td").Append(cls).Append(">")
                .Append(Encode(v)).Append("</td></tr>");
        }
        sb.Append("</table>");
        sb.Append("<h2>Семейство</h2>");

        // This note is shown under the family heading, and candidates can still follow it.
        if (r.FamilyId == null)
            sb.Append("<p class=\"note\"><strong>Семейство не определено.</strong> Правил классификации ")
                .Append("недостаточно. Соберите сэмпл записки, расширения и пары файлов, после чего ")
                .Append("обновите базу решений по учётному номеру.</p>");

        if (r.Candidates.Count > 0)
        {
            sb.Append("<h2>Кандидаты</h2><table><tr><th>№</th><th>Семейство</th>")
                .Append("<th>Вес</th><th>Доверие</th><th>Признаки</th></tr>");
            // Candidates are numbered from 1 in the order the result holds them.
            var i = 1;
            // The variant line appears only when it is non-null, and each piece of evidence gets
            // its own div, so it sits on its own line.
            foreach (var c2 in r.Candidates)
                sb.Append("<tr><td>").Append(i++).Append("</td><td>").Append(Encode(c2.Family))
                    .Append(c2.Variant != null ? "<br><code>" + Encode(c2.Variant) + "</code>" : "")
                    .Append("</td><td>").Append(c2.Score.ToString("0.00"))
                    .Append("</td><td>").Append(Encode(c2.Confidence.ToString())).Append("</td><td>")
                    .Append(string.Concat(c2.Evidence.Select(e => $"<div>{Encode(e)}</div>")))
                    .Append("</td></tr>");
            sb.Append("</table>");
        }

        // Indicators distinguishing cases of the same family.
        if (r.UniqueIndicators.Count > 0)
        {
            // Each indicator becomes one bulleted line inside a single highlighted note box.
            sb.Append("<h2>Индикаторы случая</h2><div class=\"note\">Маркеры, по которым этот случай ")
                .Append("отличается от прочих: ")
                .Append(string.Concat(r.UniqueIndicators.Select(e => $"<div>• {Encode(e)}</div>")))
                .Append("</div>");
        }

        sb.Append("<h2>Шифрование</h2><table>");
        Row("Тип файлов", r.LevelText, ref sb);
        Row("Тип шифрования", r.EncryptionType, ref sb);
        Row("Маска", r.EncryptionPattern, ref sb);
        Row("Заголовки", r.HeaderState, ref sb);
        // This row is written even when the evidence list is empty, which leaves an empty cell.
        sb.Append("<tr><th>Признаки</th><td>").Append(string.Concat(r.TypeEvidence.Select(e => $"<div>• {Encode(e)}</div>"))).Append("</td></tr>");
        sb.Append("</table>");

        // Original versus encrypted.
        if (r.Pairs.Count > 0)
        {
            // Only file names are shown, with directories stripped. The changed fraction uses the
            // P0 format, so 0.256 prints as roughly 26 %, with the spacing set by the culture. The
            // mask description is followed by its colour bar.
            sb.Append("<h2>Сравнение пар</h2><table><tr><th>Исходный</th><th>Зашифрованный</th>" +
                      "<th>Доля изменённого</th><th>Маска</th><th>Дописано</th></tr>");
            foreach (var p in r.Pairs)
                sb.Append("<tr><td>").Append(Encode(System.IO.Path.GetFileName(p.Original))).Append("</td><td>")
                    .Append(Encode(System.IO.Path.GetFileName(p.Encrypted))).Append("</td><td>")
                    .Append(p.Diff.ChangedFraction.ToString("P0")).Append(" (")
                    .Append(p.Diff.Changed.Count).Append(" участков)</td><td>")
                    .Append(Encode(p.Diff.Pattern.Describe())).Append(MapBar(p.Diff.Pattern))
                    .Append("</td><td>").Append(p.Diff.Appended.ToString("n0")).Append("</td></tr>");
            sb.Append("</table>");
        }

        // File map.
        sb.Append("<h2>Файлы и карты</h2><table><tr><th>Файл</th><th>SHA-256</th><th>Размер</th>")
            .Append("<th>Состояние</th><th>Карта байт</th></tr>");
        // Files are sorted by level, highest first, and cut at 400 rows, whereas the CSV lists
        // them all. An empty hash shows a dash, and a file with no map gets an empty map cell.
        foreach (var f in r.Files.OrderByDescending(x => x.Level).Take(400))
        {
            // The level is printed as its numeric value, followed by the content state and, on a
            // second line, the header state.
            sb.Append("<tr><td>").Append(Encode(f.Facts.Name)).Append("</td><td><code>")
                .Append(Encode(f.Facts.Sha256.Length > 0 ? f.Facts.Sha256 : "—")).Append("</code></td><td>")
                .Append(FormatSize(f.Facts.Size)).Append("</td><td>").Append((int)f.Level)
                .Append(" · ").Append(Encode(f.ContentState)).Append("<br><code>").Append(Encode(f.HeaderState))
                .Append("</code></td><td>")
                .Append(f.Map is { } m ? MapBar(m) : "")
                .Append("</td></tr>");
        }
        sb.Append("</table>");

        // Extensions added by the ransomware.
        if (r.AppendedExtensions.Count > 0)
            sb.Append("<h2>Добавленные расширения</h2><p>")
                .Append(Encode(string.Join(", ", r.AppendedExtensions.OrderByDescending(k => k.Value).Take(15)
                    .Select(kv => $"{kv.Key} × {kv.Value:n0}"))))
                .Append("</p>");

        // Targeted file types.
        if (r.TargetedTypes.Count > 0)
            sb.Append("<h2>Охваченные типы файлов</h2><p>")
                .Append(Encode(string.Join(", ", r.TargetedTypes.OrderByDescending(k => k.Value).Take(25)
                    .Select(kv => $"{kv.Key} × {kv.Value:n0}"))))
                .Append("</p>");

        // Notes.
        foreach (var note in r.Notes)
        {
            // Each note gets its own heading and table, and each contact row is added only when
            // its list is non-empty.
            sb.Append("<h2>Записка: ").Append(Encode(note.FileName)).Append("</h2><table>");
            if (note.Ids.Count > 0)
                Row("Идентификаторы", string.Join(" · ", note.Ids.Select(i => $"{i.Kind}: {i.Value}")), ref sb);
            if (note.Emails.Count > 0)
                Row("Почта", string.Join(", ", note.Emails), ref sb);
            if (note.OnionAddresses.Count > 0)
                Row("Onion", string.Join(", ", note.OnionAddresses), ref sb);
            if (note.Telegram.Count > 0)
                Row("Telegram", string.Join(", ", note.Telegram), ref sb);
            if (note.ToxIds.Count > 0)
                Row("Tox", string.Join(", ", note.ToxIds), ref sb);
            if (note.SessionIds.Count > 0)
                Row("Session", string.Join(", ", note.SessionIds), ref sb);
            if (note.Jabber.Count > 0)
                Row("Jabber", string.Join(", ", note.Jabber), ref sb);
            // Bitcoin addresses come first and Monero addresses follow in the same row.
            if (note.BitcoinAddresses.Count + note.MoneroAddresses.Count > 0)
                Row("Кошельки", string.Join(", ",
                    note.BitcoinAddresses.Concat(note.MoneroAddresses)), ref sb);
            // Only the first ten URLs are listed.
            if (note.Urls.Count > 0)
                Row("Ссылки", string.Join(", ", note.Urls.Take(10)), ref sb);
            if (note.Extensions.Count > 0)
                Row("Расширения файлов", string.Join(", ", note.Extensions), ref sb);
            // The text is cut to 6000 characters plus an ellipsis before encoding. The pre element
            // with pre-wrap keeps the note's line breaks but still wraps long lines.
            sb.Append("<tr><th>Текст</th><td><pre style=\"white-space:pre-wrap;margin:0\">")
                .Append(Encode(note.Text.Length > 6000 ? note.Text[..6000] + "…" : note.Text))
                .Append("</pre></td></tr></table>");
        }

        // Each rule hit gets one row, showing only the file name.
        if (r.Yara.Count > 0)
        {
            sb.Append("<h2>Результаты YARA</h2><table><tr><th>Правило</th><th>Семейство</th><th>Файл</th>" +
                      "<th>Защита</th><th>Описание</th></tr>");
            foreach (var y in r.Yara)
                sb.Append("<tr><td>").Append(Encode(y.Rule)).Append("</td><td>").Append(Encode(y.Family)).Append("</td><td>")
                    .Append(Encode(Path.GetFileName(y.File))).Append("</td><td>").Append(Encode(y.Confidence))
                    .Append("</td><td>").Append(Encode(y.Description)).Append("</td></tr>");
            sb.Append("</table>");
        }

        // Samples.
        foreach (var s in r.Samples)
        {
            // Every sample shows its hashes and size. PE details are added only when PE data
            // exists and IsPe is true.
            sb.Append("<h2>Сэмпл: ").Append(Encode(s.Facts.Name)).Append("</h2><table>");
            Row("SHA-256", s.Facts.Sha256, ref sb);
            Row("MD5 / SHA-1", s.Facts.Md5 + " / " + s.Facts.Sha1, ref sb);
            Row("Размер", FormatSize(s.Facts.Size), ref sb);
            if (s.Pe is { IsPe: true } pe)
            {
                // Builds one line from whichever parts are known. For example, machine x64 with
                // IsDll true, no language and no compile time gives "x64 DLL".
                Row("PE", pe.Machine + (pe.IsDll ? " DLL" : "") +
                          (pe.Language != null ? ", " + pe.Language : "") +
                          (pe.Compiled is { } dt ? $", компиляция {dt:yyyy-MM-dd}" : ""), ref sb);
                // Each section shows its raw size and its entropy to one decimal.
                Row("Секции", string.Join(", ", pe.Sections.Select(v => $"{v.Name} ({FormatSize(v.RawSize)}, e={v.Entropy:0.0})")), ref sb);
                // Each capability pair becomes its own row, and the key is used as the header.
                foreach (var (k, v) in pe.Capabilities)
                    Row(k, v, ref sb);
                foreach (var n in pe.Notes)
                    Row("Признак", n, ref sb);
            }
            sb.Append("</table>");
        }

        // SQL Server files.
        foreach (var sql in r.Databases)
        {
            // Each database file gets a section headed by its file name.
            sb.Append("<h2>").Append(Encode(Path.GetFileName(sql.Path))).Append("</h2><table>");
            Row("Вердикт", sql.Damage.ToString(), ref sb);
            // The page counts are printed in a single row, with the encrypted share given to one
            // decimal.
            Row("Страницы", $"{sql.Pages:n0} · валидных {sql.Valid:n0} · зашифровано {sql.Encrypted:n0} " +
                            $"({sql.EncryptedPercent:0.0}%) · нулевых {sql.Zero:n0} · прочих {sql.Other:n0}", ref sb);
            // Comparing against true covers both a missing boot record and an invalid one.
            if (sql.Boot?.Valid == true)
                Row("Загрузочная", $"{sql.Boot.Name}, {sql.Boot.VersionName}, release {sql.Boot.Version}, " +
                                   $"совместимость {sql.Boot.Compatibility}", ref sb);
            sb.Append("<tr><th>Признаки</th><td>")
                .Append(string.Concat(sql.Evidence.Select(e => $"<div>• {Encode(e)}</div>")))
                .Append("</td></tr>");
            // Pages in the PriorityBoost state are left out and the list is capped at 30 entries.
            var crit = sql.Critical.Where(k => k.State != "PriorityBoost").Take(30).ToList();
            if (crit.Count > 0)
                sb.Append("<tr><th>Критичные страницы</th><td>")
                    .Append(Encode(string.Join(", ", crit.Select(k => $"p.{k.Page} {k.Role}={k.State}"))))
                    .Append("</td></tr>");
            sb.Append("</table>");
        }

        // Comparison with a reference file.
        if (r.ReferenceComparison is { } cmp)
        {
            // Findings appear here whenever a comparison exists, even if the result has no
            // database entries.
            sb.Append("<h2>Сравнение с эталоном</h2><div class=\"note\">");
            foreach (var f in cmp.Findings)
                sb.Append("<div>• ").Append(Encode(f)).Append("</div>");
            sb.Append("</div>");
        }

        // Virtual disks and backups.
        foreach (var v in r.VirtualDisks)
        {
            // The verdict is shown in bold, followed by the chain lines marked ↳, then evidence
            // and notes merged into one list. The map bar follows the box only when a container
            // map exists.
            sb.Append("<h2>Контейнер: ").Append(Encode(Path.GetFileName(v.Path))).Append("</h2><p><strong>")
                .Append(Encode(v.Verdict)).Append("</strong></p><div class=\"note\">");
            foreach (var link in v.Chain)
                sb.Append("<div>↳ " + Encode(link) + "</div>");
            foreach (var item in v.Evidence.Concat(v.Notes))
                sb.Append("<div>• " + Encode(item) + "</div>");
            sb.Append("</div>");
            if (v.ContainerMap != null)
                sb.Append(MapBar(v.ContainerMap));
        }
        foreach (var v in r.Backups)
        {
            // Each slot prints its first item in hex and its third item as text, so 4096 appears
            // as 0x1000. The second item is not shown.
            sb.Append("<h2>Резервная копия: ").Append(Encode(Path.GetFileName(v.Path))).Append("</h2><p><strong>")
                .Append(Encode(v.Verdict)).Append("</strong></p><div class=\"note\">");
            foreach (var slot in v.Slots)
                sb.Append($"<div>0x{slot.Item1:X} — {Encode(slot.Item3)}</div>");
            foreach (var item in v.Evidence)
                sb.Append("<div>• " + Encode(item) + "</div>");
            sb.Append("</div>");
        }

        // Recovery.
        sb.Append("<h2>Восстановление</h2>");
        // High gets ok and Medium gets muted, but every other value gets bad. The summary row
        // above leaves unlisted values unstyled instead.
        sb.Append("<p").Append(r.Recovery == RecoveryPotential.High ? " class=\"ok\""
            : r.Recovery == RecoveryPotential.Medium ? " class=\"muted\"" : " class=\"bad\"").Append("><strong>")
            .Append(r.Recovery.ToString().ToUpperInvariant()).Append("</strong></p><ul>");
        foreach (var w in r.RecoveryReasons)
            sb.Append("<li>").Append(Encode(w)).Append("</li>");
        sb.Append("</ul>");
        if (r.RecoveryMethods.Count > 0)
        {
            // Each method shows its URL under its name, followed by its source, compatibility and
            // requirements.
            sb.Append("<table><tr><th>Вариант</th><th>Источник</th><th>Соответствие</th><th>Требования</th></tr>");
            foreach (var m in r.RecoveryMethods)
                sb.Append("<tr><td>")
                    .Append(Encode(m.Name))
                    .Append("<br><code>")
                    .Append(Encode(m.Url))
                    .Append("</code></td><td>")
                    .Append(Encode(m.Source))
                    .Append("</td><td>")
                    .Append(Encode(m.Compatibility))
                    .Append("</td><td>")
                    .Append(Encode(m.Requirements))
                    .Append("</td></tr>");
            sb.Append("</table>");
        }
        // Next steps form an ordered list, so the browser numbers them.
        if (r.NextSteps.Count > 0)
            sb.Append("<ol>").Append(string.Concat(r.NextSteps.Select(s => $"<li>{Encode(s)}</li>"))).Append("</ol>");

        // Only the first 50 warnings are shown.
        if (r.Warnings.Count > 0)
            sb.Append("<h2>Предупреждения</h2><ul>")
                .Append(string.Concat(r.Warnings.Take(50).Select(w => $"<li>{Encode(w)}</li>"))).Append("</ul>");

        // The footer repeats the brand fields below a rule.
        sb.Append("<hr><p class=\"muted\">").Append(Encode(b.Company)).Append(" — ")
            .Append(Encode(b.RecoveryBrand)).Append(" · ")
            .Append(Encode(b.Website)).Append(" · ")
            .Append(Encode(b.RecoveryWebsite)).Append("</p></body></html>");
        return sb.ToString();

        // Encodes both key and value. The ref parameter shadows the outer builder, and every call
        // passes that same builder.
        void Row(string k, string v, ref StringBuilder sb) =>
            sb.Append("<tr><th>").Append(Encode(k)).Append("</th><td>").Append(Encode(v)).Append("</td></tr>");
    }

    /// <summary>Encrypted map as a coloured bar: plaintext / encrypted / trailer.</summary>
    public static string MapBar(EncryptionMap m)
    {
        // The total includes the trailer, so every segment's share is measured against the
        // plaintext, encrypted and trailer bytes together.
        var total = m.Size + (m.TrailerBytes ?? 0);
        // A zero or negative total returns no bar, which also keeps Seg from dividing by zero.
        if (total <= 0)
            return "";
        var bar = new StringBuilder("<div class=\"map\">");
        long pos = 0;
        // Only the first 300 segments are drawn, and whatever lies after the last one drawn counts
        // as plaintext. Segments are read in order from pos; an overlap gives a negative gap,
        // which Seg drops.
        foreach (var seg in m.Encrypted.Take(300))
        {
            bar.Append(Seg("#3a7d44", seg.Start - pos));   // plaintext
            bar.Append(Seg("#b45309", seg.Length));        // encrypted
            // pos moves to the segment's end, so the next gap is measured from there.
            pos = seg.End;
        }
        // Adds the plaintext tail after the last drawn segment, then the trailer.
        bar.Append(Seg("#3a7d44", m.Size - pos)).Append(Seg("#7c3aed", m.TrailerBytes ?? 0));
        return bar.Append("</div>").ToString();

        // Flex-grow is the percentage of total, with 0.15 as the minimum so tiny segments stay
        // visible. One byte of 1024 gives 0.098, which is raised to 0.15. Invariant culture keeps
        // a dot as the CSS decimal separator.
        string Seg(string color, long size) => size > 0
            ? $"<div class=\"seg\" style=\"background:{color};flex-grow:{Math.Max(0.15, 100.0 * size / total).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}\"></div>"
            : "";
    }

    // — CSV ———————————————————————————————————————————————————————————————————

    internal static string CsvQuote(string s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Prefixes an apostrophe when the value starts with =, +, -, @, tab or carriage return, so
    /// "=SUM(A1)" becomes "'=SUM(A1)". Callers apply this before CsvQuote, so the apostrophe ends
    /// up inside the quotes.
    /// </summary>
    internal static string CsvSafe(string s)
    {
        // Protect against CSV formula injection.
        if (s is { Length: > 0 } && "=+-@\t\r".Contains(s[0]))
            s = "'" + s;
        // Null becomes an empty string, and that string is then quoted as "".
        return s ?? "";
    }

    /// <summary>
    /// Writes one row per file, with every file included and no level sorting.
    /// </summary>
    public static string Csv(AnalysisResult r)
    {
        // Eleven columns with CRLF line endings. Size, hashes and level are written unquoted; text
        // fields are guarded and then quoted.
        var sb = new StringBuilder("path,size,sha256,md5,original_ext,appended_ext,level,content,pattern,header,trailer\r\n");
        foreach (var f in r.Files)
            sb.Append(string.Join(',',
                CsvQuote(CsvSafe(f.Facts.Path)), f.Facts.Size, f.Facts.Sha256, f.Facts.Md5,
                CsvQuote(CsvSafe(f.Name.OriginalExtension)), CsvQuote(CsvSafe(f.Name.AppendedExtension)),
                (int)f.Level, CsvQuote(CsvSafe(f.ContentState)), CsvQuote(CsvSafe(f.Pattern)), CsvQuote(CsvSafe(f.HeaderState)),
                f.Map?.TrailerBytes?.ToString() ?? "")).Append("\r\n");
        // With no files the output is just the header line.
        return sb.ToString();
    }

    // — JSON ——————————————————————————————————————————————————————————————————

    public static string Json(AnalysisResult r) =>
        JsonSerializer.Serialize(r, CaseStore.Json);

    // — PDF ———————————————————————————————————————————————————————————————————

    public static void Pdf(RansomCase c, AnalysisResult r, ReportBrand b, string path)
    {
        // QuestPDF needs a licence type before it generates anything, so it is set on every call.
        QuestPDF.Settings.License = LicenseType.Community;
        // This is the same dark blue as the HTML header.
        var accent = Color.FromHex("#0b1f33");

        // The document is described through callbacks, and GeneratePdf renders it and writes the
        // file at path.
        Document.Create(d =>
        {
            d.Page(page =>
            {
                // One A4 page template with a 32-point margin and a 9.5-point base font; content
                // flows onto further pages as needed.
                page.Size(PageSizes.A4);
                page.Margin(32);
                page.DefaultTextStyle(x => x.FontSize(9.5f));
                // The header repeats on every page and shows the brand line in white on the accent
                // colour.
                page.Header().Background(accent).Padding(12).Column(col =>
                {
                    col.Item().Text(b.RecoveryBrand + " — расследование случаев вымогателей")
                        .FontSize(15).Bold().FontColor(Colors.White);
                    col.Item().Text($"{b.Product} · {b.Version} · {b.Company} · {b.Website}")
                        .FontSize(8.5f).FontColor(Color.FromHex("#c7d2df"));
                });
                // Everything below is stacked in a single column with 5 points between items.
                page.Content().PaddingVertical(10).Column(col =>
                {
                    col.Spacing(5);
                    Row("Номер", c.Id, ref col);
                    Row("Заказчик", c.Customer + (c.Company.Length > 0 ? " · " + c.Company : ""), ref col);
                    Row("Дата происшествия", c.IncidentDate?.ToString("yyyy-MM-dd") ?? "не указано", ref col);
                    // This is local time at render, as in the HTML.
                    Row("Сформирован", DateTime.Now.ToString("yyyy-MM-dd HH:mm"), ref col);
                    Row("Объём", $"{r.FilesSeen:n0} обнаружено · {r.FilesAnalyzed:n0} проанализировано " +
                                 $"· {r.EncryptedFiles:n0} зашифровано · {r.Notes.Count} записок", ref col);

                    // Reuses Summary, so the verdict rows match the HTML.
                    Heading("Вывод", ref col);
                    foreach (var (k, v) in Summary(r))
                        Row(k, v, ref col);

                    Heading("Семейство", ref col);
                    if (r.FamilyId == null)
                        col.Item().Text("Семейство не определено — правил классификации недостаточно.").Bold();
                    // Only the top five candidates are listed. The score is printed with a percent
                    // sign here, while the HTML shows the bare number.
                    foreach (var cand in r.Candidates.Take(5))
                    {
                        col.Item().Text($"{cand.Family} · {cand.Score:0.00}% · {cand.Confidence}").SemiBold();
                        foreach (var e in cand.Evidence)
                            col.Item().PaddingLeft(10).Text("— " + e);
                    }

                    Heading("Шифрование", ref col);
                    Row("Тип файлов", r.LevelText, ref col);
                    Row("Тип шифрования", r.EncryptionType, ref col);
                    Row("Маска", r.EncryptionPattern, ref col);
                    Row("Заголовки", r.HeaderState, ref col);
                    // Type evidence is listed as indented dashes without its own label.
                    foreach (var e in r.TypeEvidence)
                        col.Item().PaddingLeft(10).Text("— " + e);

                    // Notes show only the identifier, email, onion, Telegram and Tox rows, and
                    // omit the note text.
                    if (r.Notes.Count > 0)
                    {
                        Heading("Записки", ref col);
                        foreach (var note in r.Notes)
                        {
                            col.Item().Text(note.FileName).SemiBold();
                            if (note.Ids.Count > 0)
                                Row("Идентификаторы", string.Join("; ", note.Ids.Select(i => $"{i.Kind}: {i.Value}")), ref col);
                            if (note.Emails.Count > 0)
                                Row("Почта", string.Join(", ", note.Emails), ref col);
                            if (note.OnionAddresses.Count > 0)
                                Row("Onion", string.Join(", ", note.OnionAddresses), ref col);
                            if (note.Telegram.Count > 0)
                                Row("Telegram", string.Join(", ", note.Telegram), ref col);
                            if (note.ToxIds.Count > 0)
                                Row("Tox", string.Join(", ", note.ToxIds), ref col);
                        }
                    }

                    // The reference comparison findings are printed inside this section, so they
                    // appear only when at least one database was analysed.
                    if (r.Databases.Count > 0)
                    {
                        Heading("SQL Server", ref col);
                        foreach (var sql in r.Databases)
                        {
                            col.Item().Text($"{Path.GetFileName(sql.Path)} — {sql.Damage}").SemiBold();
                            foreach (var e in sql.Evidence)
                                col.Item().PaddingLeft(10).Text("— " + e);
                        }
                        if (r.ReferenceComparison is { } rc)
                            foreach (var f in rc.Findings)
                                col.Item().PaddingLeft(10).Text("— " + f);
                    }

                    // Containers and backups each show one line with the file name and verdict.
                    if (r.VirtualDisks.Count + r.Backups.Count > 0)
                    {
                        Heading("Контейнеры и резервные копии", ref col);
                        foreach (var v in r.VirtualDisks)
                            col.Item().Text($"{Path.GetFileName(v.Path)} — {v.Verdict}");
                        foreach (var v in r.Backups)
                            col.Item().Text($"{Path.GetFileName(v.Path)} — {v.Verdict}");
                    }

                    // File rows are sorted by level like the HTML, but cut at 120.
                    Heading("Файлы", ref col);
                    col.Item().Table(table =>
                    {
                        // The three columns share the width in a 3:1:4 ratio.
                        table.ColumnsDefinition(cols =>
                        {
                            cols.RelativeColumn(3);
                            cols.RelativeColumn(1);
                            cols.RelativeColumn(4);
                        });
                        table.Header(h =>
                        {
                            h.Cell().Text("Файл").SemiBold();
                            h.Cell().Text("Размер").SemiBold();
                            h.Cell().Text("Статус").SemiBold();
                        });
                        // Each file adds three cells, so the rows stay aligned with the three
                        // columns.
                        foreach (var f in r.Files.OrderByDescending(x => x.Level).Take(120))
                        {
                            table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2)
                                .Text(f.Facts.Name).FontSize(8);
                            table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2)
                                .Text(FormatSize(f.Facts.Size)).FontSize(8);
                            table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2)
                                .Text((int)f.Level + " · " + f.ContentState).FontSize(8);
                        }
                    });

                    Heading("Восстановление", ref col);
                    // The recovery potential is printed in upper case, as in the Summary row.
                    col.Item().Text("ДОВЕРИЕ: " + r.Recovery.ToString().ToUpperInvariant()).FontSize(12).Bold();
                    foreach (var reason in r.RecoveryReasons)
                        col.Item().PaddingLeft(10).Text("— " + reason);
                    // Each method fits on one line, and requirements are left out.
                    foreach (var method in r.RecoveryMethods)
                        col.Item().PaddingLeft(10).Text($"• {method.Name} — {method.Source}; {method.Compatibility}; {method.Url}");
                    if (r.NextSteps.Count > 0)
                    {
                        Heading("Дальнейшие действия", ref col);
                        // Steps are numbered by hand because each one is a plain text item.
                        var n = 1;
                        foreach (var s in r.NextSteps)
                            col.Item().PaddingLeft(10).Text(n++ + ". " + s);
                    }

                    // A fixed warning box closes the content.
                    col.Item().PaddingTop(12).Background(Color.FromHex("#f0f4f7")).Padding(8)
                        .Text("ВНИМАНИЕ: это расследовательский отчёт. Восстановление не гарантируется — "
                            + "при записи возможны частичные потери данных. Работайте с копией.").FontSize(8.5f);
                });
                // The footer repeats the brand and adds the current page number.
                page.Footer().AlignCenter().Text(t =>
                {
                    t.Span(b.Company + " — " + b.RecoveryBrand + " · " + b.RecoveryWebsite + " · стр. ").FontSize(8)
                        .FontColor(Colors.Grey.Darken1);
                    t.CurrentPageNumber().FontSize(8);
                });
            });
        }).GeneratePdf(path);

        // The key takes a fixed 130-point column and the value fills the remaining width.
        void Row(string key, string value, ref ColumnDescriptor col) =>
            col.Item().Row(row =>
            {
                row.ConstantItem(130).Text(key).SemiBold().FontColor(Color.FromHex("#57606a"));
                row.RelativeItem().Text(value);
            });

        // A section heading: padded above, underlined, and coloured with the accent.
        void Heading(string t2, ref ColumnDescriptor col) =>
            col.Item().PaddingTop(10).BorderBottom(1).BorderColor(Color.FromHex("#dde1e6"))
                .Text(t2).FontSize(12.5f).Bold().FontColor(accent);
    }

    // — комплект файлов ——————————————————————————————————————————————————————

    /// <summary>Writes HTML, JSON, CSV and PDF into the case `reports` folder.</summary>
    public static string WriteAll(RansomCase c, AnalysisResult r, ReportBrand b)
    {
        // The reports folder sits inside the case folder, and CreateDirectory does nothing if it
        // already exists.
        var dir = Path.Combine(c.Folder, "reports");
        Directory.CreateDirectory(dir);
        // The stamp is the case id plus local time to the second. Two calls within the same second
        // produce the same names and overwrite each other's files.
        var stamp = $"{c.Id}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}";
        var basePath = Path.Combine(dir, stamp);
        // The HTML and JSON files are written with the UTF-8 encoding object.
        File.WriteAllText(basePath + ".html", Html(c, r, b), System.Text.Encoding.UTF8);
        File.WriteAllText(basePath + ".json", Json(r), System.Text.Encoding.UTF8);
        // The CSV is given an explicit UTF-8 byte order mark, which helps spreadsheet programs
        // detect UTF-8 for the Cyrillic text.
        File.WriteAllText(basePath + ".csv", Csv(r), new System.Text.UTF8Encoding(true));
        // The PDF is attempted last, so the three text reports are already on disk if it fails.
        try
        {
            Pdf(c, r, b, basePath + ".pdf");
        }
        catch (Exception e) when
            (e is IOException or InvalidOperationException or DllNotFoundException or System.TypeInitializationException)
        {
            // Only the four listed exception types are turned into an error file beside the other
            // reports; any other exception propagates.
            File.WriteAllText(basePath + ".pdf-error.txt", "PDF недоступен: " + e.Message);
        }
        // Returns the HTML path, whether or not the PDF succeeded.
        return basePath + ".html";
    }
}
