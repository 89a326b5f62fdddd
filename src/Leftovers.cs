namespace GarleBex;

public sealed class Leftover
{
    public string Path = "", Area = "", Reason = "";
    public long Size, Files;
    public bool HasExe, Unreferenced, Candidate;
    public DateTime LastWrite;
    public int AgeDays;
}

public static class Leftovers
{
    public static List<Leftover> Scan(int days, CancellationToken ct, Action<string> progress) => throw new NotImplementedException();
}
