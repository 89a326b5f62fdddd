namespace GarleBex;

public sealed class BigFile
{
    public string Path = "", Name = "", Dir = "", Tag = "";
    public long Size;
    public DateTime Modified;
    public bool Anomaly, IsSystem;

    public BigFile(FileInfo f)
    {
        Path = f.FullName; Name = f.Name; Dir = f.DirectoryName ?? ""; Size = f.Length; Modified = f.LastWriteTime;
        var ext = f.Extension.ToLowerInvariant();
        // The name is looked up before the extension, so "pagefile.sys" gets its own kind. An
        // unknown type gives "Файл .xyz", and Trim drops the trailing space when there is no
        // extension.
        Tag = Kinds.TryGetValue(Name, out var k) || Kinds.TryGetValue(ext, out k) ? L.T(k) : L.F("Файл {0}", ext).Trim();
        // Logs, traces, dumps, temporary and backup files, and anything inside a Temp or cache folder.
        Anomaly = ext is ".log" or ".etl" or ".dmp" or ".mdmp" or ".hdmp" or ".tmp" or ".temp" or ".bak" or ".old"
            || Dir.ToLowerInvariant().Split('\\', '/').Any(s => s == "temp" || s.Contains("cache"));
        // The trailing separator stops "C:\Windows" from also matching a folder such as
        // "C:\WindowsOld".
        var sr = U.Env("%SystemRoot%").TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
        IsSystem = Name.ToLowerInvariant() is "pagefile.sys" or "hiberfil.sys" or "swapfile.sys" || Path.StartsWith(sr, StringComparison.OrdinalIgnoreCase);
    }

    // The kind of a file by its name or extension; the texts are L.T keys.
    static readonly Dictionary<string, string> Kinds = new (string Keys, string Kind)[]
    {
        ("pagefile.sys swapfile.sys hiberfil.sys", "Файл подкачки или гибернации"), (".mp4 .mkv .avi .mov .wmv .webm", "Видео"),
        (".iso .img", "Образ диска"), (".vhd .vhdx .vmdk .vdi", "Виртуальный диск"), (".zip .7z .rar .tar .gz .cab", "Архив"),
        (".msi .msp .msu .exe", "Установщик"), (".log .etl", "Журнал или трассировка"), (".dmp .mdmp .hdmp", "Дамп памяти"),
        (".tmp .temp", "Временный файл"), (".bak .old", "Резервная копия"), (".db .sqlite .edb .mdf", "База данных"),
    }.SelectMany(k => k.Keys.Split(' ').Select(e => (e, k.Kind))).ToDictionary(k => k.e, k => k.Kind, StringComparer.OrdinalIgnoreCase);
}

public static class LargeFiles
{
    public sealed class DirStat { public string Path = ""; public int Depth; public long Size, Files; }

    /// <summary>The fixed drives that are ready.</summary>
    public static DriveInfo[] FixedDrives() => DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).ToArray();

    public static List<DirStat> Scan(IEnumerable<string> roots, long min, CancellationToken ct, Action<BigFile> onFile, Action<string>? progress = null)
    {
        // tick is shared across the parallel walkers, so progress fires about once every 300 ms,
        // not once per folder.
        int tick = Environment.TickCount;
        // A folder's tree in display order: the folder (cumulative) first, then its subfolders' trees
        // of at least min, biggest first. A root's subfolders are walked in parallel.
        List<DirStat> Walk(string dir, int depth)
        {
            var me = new DirStat { Path = dir, Depth = depth };
            List<List<DirStat>> kids = [];
            // A cancelled folder returns itself with zero size.
            if (ct.IsCancellationRequested) return [me];
            if (progress != null && Environment.TickCount - tick > 300) { tick = Environment.TickCount; progress(dir); }
            try
            {
                var di = new DirectoryInfo(dir);
                foreach (var f in di.EnumerateFiles("*", U.NoReparse))
                {
                    me.Size += f.Length; me.Files++;
                    // onFile can be called from several threads at once, because the root's
                    // subfolders are walked in parallel.
                    if (f.Length >= min) onFile(new BigFile(f));
                }
                var subs = di.EnumerateDirectories("*", U.NoReparse).Select(d => d.FullName).ToList();
                // Only depth 1 runs in parallel. Parallel order does not matter because kids are
                // sorted below.
                kids = depth == 1 ? subs.AsParallel().Select(d => Walk(d, 2)).ToList() : subs.Select(d => Walk(d, depth + 1)).ToList();
            }
            catch (Exception) { }   // what cannot be read is skipped
            // The first entry of each child list is that child's cumulative total.
            foreach (var k in kids) { me.Size += k[0].Size; me.Files += k[0].Files; }
            // Small children still count in the parent but are not listed. For example, with min
            // 100, a 60-byte child adds 60 to its parent while its subtree is dropped.
            return [me, .. kids.Where(k => k[0].Size >= min).OrderByDescending(k => k[0].Size).SelectMany(k => k)];
        }
        // A root below min is dropped entirely.
        return [.. roots.Select(r => Walk(r, 1)).Where(t => t[0].Size >= min).SelectMany(t => t)];
    }
}
