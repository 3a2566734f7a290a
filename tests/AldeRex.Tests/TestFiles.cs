[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AldeRex.Tests;

/// <summary>A temporary folder that a test fills and that goes away with it.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("alderex-").FullName;
    public string this[string name] => System.IO.Path.Combine(Path, name);
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}
