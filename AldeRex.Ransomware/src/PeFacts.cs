/*
 * Holds facts gathered about a portable executable: header flags, each section's size and entropy,
 * import names, tagged capabilities with reasons, and free-form notes. Init-only properties are
 * set at construction, while Language and LikelyPacked can be set later and the lists are filled
 * in place.
 */
using System;
using System.Collections.Generic;

namespace AldeRex.Ransomware;

public sealed record PeSection(string Name, long RawSize, double Entropy, bool Executable);

public sealed class PeInfo
{
    public bool IsPe { get; init; }
    public DateTime? Compiled { get; init; }
    public string Machine { get; init; } = la.lw.A();
    public bool IsDll { get; init; }
    public bool IsDotNet { get; init; }
    public List<PeSection> Sections { get; } = [];
    public List<string> Imports { get; } = [];
    public List<(string Tag, string Why)> Capabilities { get; } = [];
    public string? Language { get; set; }
    public bool LikelyPacked { get; set; }
    public List<string> Notes { get; } = [];
}
