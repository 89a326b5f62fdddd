namespace GarleBex;

public sealed class BigFile
{
    public string Path = "", Name = "", Dir = "", Tag = "";
    public long Size;
    public DateTime Modified;
    public bool Anomaly, IsSystem;
}

public static class LargeFiles
{
    public sealed class DirStat { public string Path = ""; public int Depth; public long Size, Files; }

    /// <summary>The fixed drives that are ready.</summary>
    public static DriveInfo[] FixedDrives() => DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).ToArray();

    public static List<DirStat> Scan(IEnumerable<string> roots, long min, CancellationToken ct, Action<BigFile> onFile, Action<string>? progress = null)
        => throw new NotImplementedException();
}
