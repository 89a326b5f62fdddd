/*
 * Describes one cleanup item as a mutable record. The fields above the marker say what to look for
 * and how: patterns, mask, age, and services and processes to stop. The scan fills the lists and
 * totals below the marker.
 */
namespace GarleBex;

/// <summary>
/// One cleanup item. Scan fills Files/Dirs/Roots.
/// </summary>
public sealed record Rule
{
    public string Id = "", Group = "", Name = "", Note = "";
    public Risk Risk;
    public bool Default = true;

    public RuleKind Kind;
    public string[] Patterns = Array.Empty<string>();
    public string FileMask = "*";
    public int MinAgeDays;
    public string[] StopServices = Array.Empty<string>();
    public string[] KillProcesses = Array.Empty<string>();
    public string? RequireSibling;
    public string[] ExcludeContains = Array.Empty<string>();

    // filled by scan
    public List<(string Path, long Size)> Files = new();
    public List<(string Dir, int Days)> Dirs = new();
    public List<string> Roots = new();
    public long Size; public int Count; public bool Scanned;
}
