// Stand-in for the dnYara package (not served here), with only the members YaraEngine calls. It
// hands the work to Debian's yara package: `yarac` compiles the rules (its errors become the
// exceptions dnYara throws) and `yara -C -m -s` scans with them.
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace dnYara;

/// <summary>The YARA library context; the command-line tools need none.</summary>
public sealed class YaraContext : IDisposable
{
    public void Dispose() { }
}

/// <summary>Collects rule sources; Compile checks and compiles them all with yarac.</summary>
public sealed class Compiler : IDisposable
{
    private readonly List<string> sources = [];
    private readonly List<string> temporary = [];

    /// <summary>Adds a rule file; throws when it does not compile on its own.</summary>
    public void AddRuleFile(string path)
    {
        using var check = Yarac.Run([path]);
        sources.Add(path);
    }

    public void AddRuleString(string rules)
    {
        var path = Path.Combine(Path.GetTempPath(), $"dnyara-{Guid.NewGuid():N}.yar");
        File.WriteAllText(path, rules);
        temporary.Add(path);
        sources.Add(path);
    }

    public CompiledRules Compile() => Yarac.Run(sources);

    public void Dispose()
    {
        foreach (var t in temporary) File.Delete(t);
    }
}

/// <summary>A compiled rule set, kept as the file yarac wrote.</summary>
public sealed class CompiledRules(string path) : IDisposable
{
    internal string Path => path;
    public void Dispose() => File.Delete(path);
}

public sealed class Rule(string identifier, Dictionary<string, object> metas)
{
    public string Identifier => identifier;
    public Dictionary<string, object> Metas => metas;
}

public sealed class Match(long offset, string data)
{
    public long Offset => offset;
    public string Data => data;
}

public sealed class ScanResult(Rule rule, Dictionary<string, List<Match>> matches)
{
    public Rule MatchingRule => rule;
    /// <summary>The matched strings by their identifier ($a…).</summary>
    public Dictionary<string, List<Match>> Matches => matches;
}

public sealed class Scanner
{
    /// <summary>Scans a file; a file yara cannot read throws IOException.</summary>
    public List<ScanResult> ScanFile(string path, CompiledRules rules)
    {
        try { return Parse(Tool.Run("yara", ["-C", "-m", "-s", rules.Path, path])); }
        catch (InvalidOperationException e) { throw new IOException(e.Message, e); }
    }

    public List<ScanResult> ScanMemory(ref byte[] buffer, CompiledRules rules)
    {
        var path = Path.Combine(Path.GetTempPath(), $"dnyara-{Guid.NewGuid():N}.bin");
        try
        {
            File.WriteAllBytes(path, buffer);
            return ScanFile(path, rules);
        }
        finally { File.Delete(path); }
    }

    /// <summary>yara prints "rule [meta=value,...] file" for each match, then "0xOFFSET:$id: data"
    /// for each matched string.</summary>
    private static List<ScanResult> Parse(string output)
    {
        var results = new List<ScanResult>();
        foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            if (line.StartsWith("0x") && results.Count > 0)
            {
                var parts = line.Split(':', 3);
                if (parts.Length < 2) continue;
                var id = parts[1];
                var matches = results[^1].Matches;
                if (!matches.TryGetValue(id, out var list)) matches[id] = list = [];
                list.Add(new Match(long.Parse(parts[0][2..], NumberStyles.HexNumber), parts.Length > 2 ? parts[2].TrimStart() : ""));
                continue;
            }
            var space = line.IndexOf(' ');
            if (space < 0) continue;
            var metas = new Dictionary<string, object>();
            if (space + 1 < line.Length && line[space + 1] == '[') ParseMetas(line, space + 2, metas);
            results.Add(new ScanResult(new Rule(line[..space], metas), []));
        }
        return results;
    }

    /// <summary>key="text" (with \" \\ \n escapes), key=123 or key=true, comma-separated, up to "]".</summary>
    private static void ParseMetas(string line, int i, Dictionary<string, object> metas)
    {
        while (i < line.Length && line[i] != ']')
        {
            var eq = line.IndexOf('=', i);
            if (eq < 0) return;
            var key = line[i..eq];
            i = eq + 1;
            if (i < line.Length && line[i] == '"')
            {
                var value = new StringBuilder();
                for (i++; i < line.Length && line[i] != '"'; i++)
                {
                    if (line[i] == '\\' && i + 1 < line.Length)
                    {
                        i++;
                        value.Append(line[i] switch { 'n' => '\n', 't' => '\t', 'r' => '\r', _ => line[i] });
                    }
                    else value.Append(line[i]);
                }
                metas[key] = value.ToString();
                i++;
            }
            else
            {
                var end = line.IndexOfAny([',', ']'], i);
                if (end < 0) end = line.Length;
                var raw = line[i..end];
                metas[key] = long.TryParse(raw, out var n) ? n : raw == "true" ? true : raw == "false" ? false : raw;
                i = end;
            }
            if (i < line.Length && line[i] == ',') i++;
        }
    }
}

internal static class Yarac
{
    /// <summary>Compiles the sources into a temporary file; throws with yarac's message on an error.</summary>
    public static CompiledRules Run(IReadOnlyList<string> sources)
    {
        var output = Path.Combine(Path.GetTempPath(), $"dnyara-{Guid.NewGuid():N}.yarc");
        if (sources.Count == 0)
        {
            var empty = output + ".yar";
            File.WriteAllText(empty, "");
            try { Tool.Run("yarac", [empty, output]); }
            finally { File.Delete(empty); }
        }
        else Tool.Run("yarac", [.. sources, output]);
        return new CompiledRules(output);
    }
}

internal static class Tool
{
    public static string Run(string file, IEnumerable<string> args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException($"{file} could not be started.");
        var error = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{file}: {error.Result.Trim()}");
        return output;
    }
}
