namespace DomainTrail.Core.Reporting;

/// <summary>One built report, as the renderers turn it into HTML, CSV or PDF.</summary>
public sealed class Report
{
    public string Title { get; set; } = "";
    public string Period { get; set; } = "";
    public string Domain { get; set; } = "";
    public DateTime GeneratedUtc { get; set; }
    public string PreparedBy { get; set; } = "";
    public string ToolVersion { get; set; } = "";

    /// <summary>Why the report is not complete. Empty when nothing is known to be missing.</summary>
    public List<string> Warnings { get; } = new();
    public List<ReportTable> Tables { get; } = new();
    public string Disclaimer => ReportBuilder.Disclaimer;
}

/// <summary>One table of a report: its columns, one string[] a row, and a note under it.</summary>
public sealed class ReportTable
{
    public string Title { get; set; } = "";
    public List<string> Columns { get; set; } = new();
    public List<string[]> Rows { get; set; } = new();
    public string Note { get; set; } = "";
}
