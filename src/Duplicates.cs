namespace GarleBex;

public sealed class DupFile
{
    public string Path = "";
    public long Size;
    public DateTime Created, Modified;
    public int Group;
}

public static class Duplicates
{
    public static List<List<DupFile>> Scan(IEnumerable<string> roots, long min, bool created, bool content, bool includeSystem, CancellationToken ct, Action<string> progress)
        => throw new NotImplementedException();
}
