namespace AldeRex.Core;

public static class CsvText
{
    /// <summary>One CSV cell: quoted, with its quotes doubled, when it holds a separator, a quote
    /// or a line break.</summary>
    public static string Cell(string value)
        => value.IndexOfAny([',', ';', '\t', '"', '\r', '\n']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
}
