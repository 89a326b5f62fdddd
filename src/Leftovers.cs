using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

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
    // Never shown: Microsoft's and Windows' folders, SDKs and tool caches, drivers.
    static readonly Regex Skip = new(@"^(Microsoft|Windows|Internet Explorer$|Common Files$|PowerShell$|Packages$|Temp$|Android|\.gradle$|NuGet|Python|Hermes)|driver", RegexOptions.IgnoreCase);
    // A path for matching: "/" and quotes read as "\", lower case, ending in "\" (so "Acme" does not match "Acme Tools").
    static string Norm(string s) => U.Env(s).Replace('/', '\\').Replace('"', '\\').ToLowerInvariant() + "\\";

    /// <summary>
    /// Every top-level folder is returned. Candidate is set only for unreferenced folders untouched
    /// for at least the given number of days.
    /// </summary>
    public static List<Leftover> Scan(int days, CancellationToken ct, Action<string> progress)
    {
        progress(L.T("Ссылки…"));
        var refs = References();
        var names = refs.Where(r => r.Src == "name").Select(r => r.Text).ToList();
        var res = new List<Leftover>();
        // When two variables expand to the same folder, that folder is scanned once.
        var seen = new HashSet<string>();
        foreach (var (env, area) in new[] { ("%APPDATA%", @"AppData\Roaming"), ("%LOCALAPPDATA%", @"AppData\Local"), ("%ProgramData%", "ProgramData"), ("%ProgramFiles%", "Program Files"), ("%ProgramFiles(x86)%", "Program Files (x86)") })
        {
            var root = U.Env(env);
            if (!Directory.Exists(root) || !seen.Add(root)) continue;
            progress(area);
            foreach (var d in new DirectoryInfo(root).EnumerateDirectories("*", U.NoReparse).Where(d => !Skip.IsMatch(d.Name)).OrderBy(d => d.Name))
            {
                // Cancelling returns the folders gathered so far.
                if (ct.IsCancellationRequested) return res;
                var l = new Leftover { Path = d.FullName, Area = area, LastWrite = d.LastWriteTime };
                foreach (var f in d.EnumerateFiles("*", U.NoReparseRecursive))
                {
                    l.Size += f.Length; l.Files++;
                    l.HasExe |= f.Extension.Equals(".exe", StringComparison.OrdinalIgnoreCase);
                    // The first file replaces the folder's own time even if it is older; after
                    // that, the newest file wins. An empty folder keeps its own time.
                    if (l.Files == 1 || f.LastWriteTime > l.LastWrite) l.LastWrite = f.LastWriteTime;
                }
                l.AgeDays = (int)(DateTime.Now - l.LastWrite).TotalDays;
                var key = Norm(d.FullName);
                // With no path match, the default tuple's Src is null. The fallback is a substring
                // match, so a folder named "app" matches any DisplayName containing "app".
                var by = refs.FirstOrDefault(r => r.Src != "name" && r.Text.Contains(key)).Src
                    ?? (names.Any(n => n.Contains(d.Name.ToLowerInvariant())) ? L.T("Программы и компоненты") : null);
                l.Unreferenced = by == null;
                l.Candidate = l.Unreferenced && l.AgeDays >= days;
                l.Reason = string.Join("; ", new[] { by == null ? L.T("ни на что не ссылается") : L.F("ссылка: {0}", by),
                    L.F("не менялась {0} дн.", l.AgeDays), l.HasExe ? L.T("есть .exe") : null }.Where(s => s != null));
                res.Add(l);
            }
        }
        return res;
    }

    // What refers to folders: (source in words, normalized text); "name" marks an installed program's DisplayName.
    static List<(string Src, string Text)> References()
    {
        var res = new List<(string Src, string Text)>();
        // Program names are only lowercased, while paths go through Norm so they compare with
        // folder keys.
        void Add(string src, string? s) { if (!string.IsNullOrEmpty(s)) res.Add((src, src == "name" ? s!.ToLowerInvariant() : Norm(s!))); }
        var prog = L.T("Программы и компоненты");
        // Covers the 64-bit view, the 32-bit view and the per-user uninstall lists.
        foreach (var (hive, key) in new[] { (Registry.LocalMachine, "SOFTWARE"), (Registry.LocalMachine, @"SOFTWARE\WOW6432Node"), (Registry.CurrentUser, "Software") })
        {
            using var u = hive.OpenSubKey(key + @"\Microsoft\Windows\CurrentVersion\Uninstall");
            foreach (var n in u?.GetSubKeyNames() ?? [])
            {
                using var k = u!.OpenSubKey(n);
                foreach (var v in new[] { "InstallLocation", "DisplayIcon", "UninstallString" }) Add(prog, k?.GetValue(v)?.ToString());
                Add("name", k?.GetValue("DisplayName")?.ToString());
            }
        }
        using (var s = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
            foreach (var n in s?.GetSubKeyNames() ?? []) { using var k = s!.OpenSubKey(n); Add(L.T("Служба"), k?.GetValue("ImagePath")?.ToString()); }
        foreach (var t in Startup.Tasks(true)) Add(L.T("Задача"), t.Command);
        foreach (var a in Startup.Autoruns()) Add(L.T("Автозагрузка"), a.Command);
        foreach (var dir in new[] { Path.Combine(U.Env("%APPDATA%"), "Microsoft", "Windows", "Start Menu"), Path.Combine(U.Env("%ProgramData%"), "Microsoft", "Windows", "Start Menu"),
                     Path.Combine(U.Env("%USERPROFILE%"), "Desktop"), Path.Combine(U.Env("%PUBLIC%"), "Desktop") })
            if (Directory.Exists(dir))
                foreach (var f in Directory.EnumerateFiles(dir, "*.lnk", SearchOption.AllDirectories)) Add(L.T("Ярлык"), LinkTarget(f));
        foreach (var p in Process.GetProcesses())
            try { Add(L.T("Запущенный процесс"), p.MainModule?.FileName); } catch { }
        return res;
    }

    // The target of a Shell Link (.lnk): LinkInfo's local base path and common path suffix (Unicode when the header has them).
    static string LinkTarget(string lnk)
    {
        try
        {
            var b = File.ReadAllBytes(lnk);
            int flags = BitConverter.ToInt32(b, 20), o = 76;
            if ((flags & 1) != 0) o += 2 + BitConverter.ToUInt16(b, o);   // skip the item ID list
            if ((flags & 2) == 0 || (BitConverter.ToInt32(b, o + 8) & 1) == 0) return "";
            // A header size of at least 0x24 means the Unicode offsets are present.
            bool wide = BitConverter.ToInt32(b, o + 4) >= 0x24;
            string Str(int at)
            {
                int p = o + BitConverter.ToInt32(b, o + at), e = p;
                // A wide string ends at a pair of zero bytes read on a 2-byte step.
                if (wide) { while (b[e] != 0 || b[e + 1] != 0) e += 2; return Encoding.Unicode.GetString(b, p, e - p); }
                while (b[e] != 0) e++;
                return Encoding.Default.GetString(b, p, e - p);
            }
            return wide ? Str(28) + Str(32) : Str(16) + Str(24);
        }
        catch { return ""; }
    }
}
