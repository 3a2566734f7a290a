/*
 * Holds the results of inspecting a virtual disk file: its kind, the chain of related files,
 * notes, an encryption map of the container, and the filesystems found inside with their file
 * counts and origin. The verdict and evidence start empty and are filled in by other code.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using AldeRex.Recovery;

namespace AldeRex.Ransomware;

public sealed class VirtualDiskReport
{
    public required string Path { get; init; }
    public string Kind { get; set; } = LangWords.lw.A();
    public List<string> Chain { get; } = new();
    public List<string> Notes { get; } = new();
    public EncryptionMap ContainerMap { get; set; }
    /// <summary>Embedded filesystems found inside the logical disk.</summary>
    public List<(string File, long Files, string Origin)> GuestVolumes { get; } = new();
    public string Verdict { get; set; } = LangWords.lw.A();
    public List<string> Evidence { get; } = new();
}
