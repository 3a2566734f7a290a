[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AldeRex.Tests;

/// <summary>A temporary folder that a test fills and that goes away with it.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("alderex-").FullName;
    public string this[string name] => System.IO.Path.Combine(Path, name);
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}

/// <summary>Runs a Debian tool that makes a test input; a failure fails the test with its output.</summary>
public static class Tool
{
    public static string Run(string file, params string[] args)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = System.Diagnostics.Process.Start(psi)!;
        p.StandardInput.Close();
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{file} {string.Join(' ', args)}: exit {p.ExitCode}\n{output}\n{err.Result}");
        return output;
    }

    /// <summary>Runs a shell line (for tools fed through a pipe).</summary>
    public static string Sh(string line) => Run("/bin/sh", "-c", line);
}
