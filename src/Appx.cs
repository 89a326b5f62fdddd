namespace GarleBex;

public sealed class AppxItem
{
    public string Name = "", Version = "", Publisher = "", Recommend = "", Location = "";
    public long Size = -1;
    public bool NonRemovable, Provisioned;
}

public static class Appx
{
    public static List<AppxItem> List(CancellationToken ct) => throw new NotImplementedException();
    public static string Remove(AppxItem item, CancellationToken ct) => throw new NotImplementedException();
}
