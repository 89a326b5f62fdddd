using System.IO.Hashing;
using System.Runtime.InteropServices;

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
    /// <summary>
    /// Groups of files alike in name (any case), size, write time and, with created, creation time;
    /// hard links of one file count once; content splits each group by the XXH64 of the whole file.
    /// Each group is sorted by path (the first is the original); groups come biggest waste first.
    /// Stopped, it gives what it has found so far, leaving out groups whose content it has not compared.
    /// </summary>
    public static List<List<DupFile>> Scan(IEnumerable<string> roots, long min, bool created, bool content, bool includeSystem, CancellationToken ct, Action<string> progress)
    {
        HashSet<string> skip = includeSystem ? [] : new[] { "SystemRoot", "ProgramFiles", "ProgramFiles(x86)" }
            .Select(Environment.GetEnvironmentVariable).Where(v => !string.IsNullOrEmpty(v)).Select(v => v!.TrimEnd('\\', '/')).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var files = new List<DupFile>();
        var dirs = new Stack<string>(roots.Reverse());
        int said = Environment.TickCount - 1000;
        while (dirs.Count > 0 && !ct.IsCancellationRequested)
        {
            var d = dirs.Pop();
            if (skip.Contains(d.TrimEnd('\\', '/'))) continue;
            if (Environment.TickCount - said >= 500) { said = Environment.TickCount; progress(L.F("Поиск: {0} (файлов {1})", d, files.Count)); }
            try
            {
                foreach (var e in new DirectoryInfo(d).EnumerateFileSystemInfos("*", U.NoReparse))
                    if (e is FileInfo f) { if (f.Length >= min) files.Add(new DupFile { Path = f.FullName, Size = f.Length, Created = f.CreationTime, Modified = f.LastWriteTime }); }
                    else dirs.Push(e.FullName);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        IEnumerable<List<DupFile>> groups = files.GroupBy(f => (Path.GetFileName(f.Path).ToUpperInvariant(), f.Size, f.Modified, created ? f.Created : default))
            .Where(g => g.Count() > 1).Select(g => g.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase).GroupBy(f => Id(f.Path)).Select(l => l.First()).ToList());
        if (content)
        {
            progress(L.T("Сверка содержимого…"));
            groups = groups.Where(g => g.Count > 1).SelectMany(g => g.GroupBy(f => ct.IsCancellationRequested ? null : Hash(f.Path)).Where(h => h.Key != null).Select(h => h.ToList()));
        }
        var res = groups.Where(g => g.Count > 1).OrderByDescending(g => g[0].Size * (g.Count - 1)).ToList();
        for (int i = 0; i < res.Count; i++) foreach (var f in res[i]) f.Group = i + 1;
        return res;
    }

    static ulong? Hash(string path)
    {
        try { var h = new XxHash64(); using (var s = File.OpenRead(path)) h.Append(s); return h.GetCurrentHashAsUInt64(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    // The file's identity (volume, index): the same for every hard link of one file; the path when it cannot be read.
    static object Id(string path)
    {
        var h = U.CreateFileW(path, 0, 7, IntPtr.Zero, 3 /*OPEN_EXISTING*/, 0x02000000 /*BACKUP_SEMANTICS*/, IntPtr.Zero);
        if (h == new IntPtr(-1)) return path;
        try { return GetFileInformationByHandle(h, out var i) ? (i.Volume, i.IndexHigh, i.IndexLow) : path; }
        finally { U.CloseHandle(h); }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct BY_HANDLE_FILE_INFORMATION { public uint Attributes; public FILETIME Created, Accessed, Written; public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow; }
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetFileInformationByHandle(IntPtr h, out BY_HANDLE_FILE_INFORMATION info);
}
