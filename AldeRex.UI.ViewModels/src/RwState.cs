using AldeRex.Ransomware;

namespace AldeRex.UI.ViewModels;

/// <summary>
/// The ransomware case an engineer is working on. The case screens and report
/// generation all read and write this one object.
/// </summary>
public sealed class RwState : ObservableObject
{
    public static RwState Current { get; } = new();

    /// <summary>Where cases are filed.</summary>
    public string CasesRoot { get => casesRoot; set => casesRoot = value; }
    private string casesRoot = AldeRex.Ransomware.CaseStore.DefaultRoot;

    /// <summary>Folder holding the updatable intelligence + user notes.</summary>
    public string IntelFolder { get => intelFolder; set => intelFolder = value; }
    private string intelFolder = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        Res.Text.Company, RwPolicy.Folder, AldeRex.Ransomware.Intel.FolderName);

    /// <summary>The family dossiers, built-in plus anything the engineer added.</summary>
    public IntelDb Intel => intel ??= new IntelDb(AldeRex.Ransomware.IntelDb.DefaultBuiltIn, IntelFolder);
    private IntelDb? intel;

    /// <summary>
    /// Setting a case raises notifications for the derived title and flag, then Changed, so
    /// listeners read the new case.
    /// </summary>
    public RansomCase? Case { get => ransomCase; set
        {
            Set(ref ransomCase, value);
            OnPropertyChanged(nameof(HasCase));
            OnPropertyChanged(nameof(CaseTitle));
            Changed?.Invoke();
        }
    }
    private RansomCase? ransomCase;
    public bool HasCase => ransomCase is not null;
    public string CaseTitle => ransomCase is null ? Res.Text.RwNoCasePick : $"{ransomCase.Id} · {ransomCase.Customer}{(ransomCase.Company.Length > 0 ? " · " + ransomCase.Company : "")}";

    /// <summary>The last analysis, so the report and the dashboard show one result.</summary>
    public AnalysisResult? Result { get => result; set
        {
            Set(ref result, value);
            OnPropertyChanged(nameof(HasResult));
            Changed?.Invoke();
        }
    }
    private AnalysisResult? result;
    public bool HasResult => result is not null;

    /// <summary>Raised on the thread that changed the state.</summary>
    public event Action? Changed;
    public void Touch() => Changed?.Invoke();

    /// <summary>The cover and footer of a report, in the product's own voice.</summary>
    public static ReportBrand Brand => new(
        Core.Branding.ProductName, Core.Branding.Version,
        Res.Text.Company, Res.Text.RwCoverDisclaimer, Res.Text.RwCoverRule0, Host.Stamp,
        Res.Text.RwWatermarkColor);

    /// <summary>
    /// Each unit step is a power of two, so 1536 bytes shows as "1.5 KB" and anything under 1024
    /// bytes shows as whole bytes.
    /// </summary>
    public static string Size(long b) => b >= 1L << 30 ? $"{b / (double)(1L << 30):F1} GB" : b >= 1L << 20 ? $"{b / (double)(1L << 20):F1} MB" : b >= 1L << 10 ? $"{b / (double)(1L << 10):F1} KB" : $"{b} B";

    /// <summary>
    /// A coarse map of where the ciphertext is: each entry is one slice of the
    /// substrate and says how much of it is encrypted. Powers the map view.
    /// </summary>
    public static string[] MapCells(EncryptionMap? m, int cells = 160)
    {
        var encrypted = new string[cells];
        // With no map or a non-positive size, every cell is marked unknown and the result still
        // has exactly the requested number of cells.
        if (m is null || m.Size <= 0) { Array.Fill(encrypted, Res.Text.RwMapUnknown); return encrypted; }
        var span = m.Size + (m.TrailerBytes ?? 0);
        for (var i = 0; i < cells; i++)
        {
            // Cells split the span by integer division. With span 1000 and 160 cells, cell 0
            // covers bytes 0 to 6 and cell 1 covers bytes 6 to 12.
            var lo = span * i / cells;
            // This forces every cell to at least one byte, so the fraction below never divides by
            // zero when the span is smaller than the cell count.
            var hi = Math.Max(lo + 1, span * (i + 1) / cells);
            // Cells that start past the substrate fall in the trailer and are never scanned for
            // ciphertext.
            if (lo >= m.Size) { encrypted[i] = Res.Text.RwMapTrailer; continue; }
            long covered = 0;
            // Only the overlap of each range with the cell counts toward coverage. Ranges that
            // overlap each other are counted once per range.
            foreach (var r in m.Encrypted) if (r.Start < hi && r.End > lo) covered += Math.Min(hi, r.End) - Math.Max(lo, r.Start);
            var frac = (double)covered / (hi - lo);
            // A cell is high from 75% coverage and partial from 2%. Anything below 2%, including a
            // stray byte, shows as low.
            encrypted[i] = frac >= 0.75 ? Res.Text.RwMapHigh : frac > 0 && frac >= 0.02 ? Res.Text.RwMapPartial : Res.Text.RwMapLow;
        }
        return encrypted;
    }

}

/// <summary>One label/value row, with the tone that picks its ink.</summary>
public sealed record Line(string Label, string Value, string Tone = "Ink");

/// <summary>One grid row of replaceable cell values.</summary>
public sealed record CellRow(string[] Cells);
