/*
 * Gathers and changes Windows disk-space settings by running system tools (dism, pnputil,
 * powercfg, vssadmin, compact) and PowerShell, and by reading the registry and the file system.
 * Listing methods such as Drivers, InstallerScan and Shadows have a PowerShell script print
 * compact JSON arrays, which are then read with the G and N helpers into DriverPkg, InstallerFile
 * or ShadowVol objects. Action methods return process results or trimmed output text. Most read
 * paths log or swallow failures and return empty or default values.
 */
using System.Text.Json;

namespace GarleBex;

/// <summary>Системные инструменты по категориям: DISM, драйверы, установщик, синий экран, сжатие, VSS, индекс поиска.</summary>
public static class Tools
{
    /// <summary>
    /// "/English" keeps DISM output in English whatever the UI language, so ReservedStorage can
    /// look for fixed English phrases.
    /// </summary>
    public static U.ProcResult Dism(string args, CancellationToken ct, Action<string>? onLine) =>
        U.Run("dism.exe", "/Online /English " + args, ct, onLine, log: true);

    /* ===== 1. Драйверы (DISM/pnputil) ===== */

    public static List<DriverPkg> Drivers(CancellationToken ct)
    {
        string ps = "Get-WindowsDriver -Online | ForEach-Object { [pscustomobject]@{ d=$_.Driver; o=$_.OriginalFileName; p=$_.ProviderName; c=$_.ClassName; v=[string]$_.Version; t=[string]$_.Date; b=[bool]$_.BootCritical } } | ConvertTo-Json -Compress -AsArray";
        var list = new List<DriverPkg>();
        var r = U.Ps(ps, ct);
        try
        {
            // Empty output is replaced with "[]" so parsing yields no rows instead of throwing; a
            // parse error is logged with stderr, and any rows already added are kept.
            foreach (var el in JsonDocument.Parse(r.Out.Trim().Length > 0 ? r.Out : "[]").RootElement.EnumerateArray())
            {
                var d = new DriverPkg
                {
                    Published = G(el, "d"),
                    Original = G(el, "o"),
                    Provider = G(el, "p"),
                    Class = G(el, "c"),
                    Version = G(el, "v"),
                    BootCritical = el.TryGetProperty("b", out var bc) && bc.ValueKind == JsonValueKind.True,
                };
                // Style 0 is DateTimeStyles.None; if parsing fails, Date stays DateTime.MinValue
                // and sorts last in the newest-first ordering below.
                DateTime.TryParse(G(el, "t"), System.Globalization.CultureInfo.InvariantCulture, 0, out d.Date);
                d.Dir = Path.GetDirectoryName(d.Original) ?? "";
                list.Add(d);
            }
        }
        catch (Exception ex) { Log.W(L.T("Драйверы: ") + ex.Message + " " + r.Err); }

        // Packages count as versions of one driver when the file name, class and provider match
        // case-insensitively, whatever their folder.
        foreach (var g in list.GroupBy(d => (Path.GetFileName(d.Original).ToLowerInvariant(), d.Class.ToLowerInvariant(), d.Provider.ToLowerInvariant())))
        {
            if (g.Count() < 2) continue;
            // Version objects compare per component, so 1.10 beats 1.2, unlike a string sort;
            // unparsable versions become 0.0, and ties fall back to the newer Date.
            var latest = g.OrderByDescending(d => Ver(d.Version)).ThenByDescending(d => d.Date).First();
            // Every package except the winner is flagged Old, so a group of three leaves two
            // candidates for deletion.
            foreach (var d in g) if (d != latest) d.Old = true;
        }

        // Folder sizes are summed in parallel, at most eight at a time; cancellation makes
        // Parallel.ForEach throw OperationCanceledException to the caller.
        Parallel.ForEach(list, new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = ct }, d =>
        {
            // Size keeps its -1 default when the folder is unknown or missing, which separates
            // "not measured" from zero bytes.
            if (d.Dir.Length == 0 || !Directory.Exists(d.Dir)) return;
            long s = 0;
            // If enumeration fails partway, the bytes counted so far are still stored.
            try { foreach (var f in new DirectoryInfo(d.Dir).EnumerateFiles("*", U.NoReparseRecursive)) s += f.Length; } catch { }
            d.Size = s;
        });

        // false sorts before true, so Old packages come first, then by class and file name.
        return list.OrderBy(d => !d.Old).ThenBy(d => d.Class).ThenBy(d => d.Original).ToList();
    }

    private static Version Ver(string v) => Version.TryParse(v, out var r) ? r : new Version(0, 0);

    public static U.ProcResult DeleteDriver(DriverPkg d, bool force, CancellationToken ct)
    {
        // A force flag appends "/force" to the pnputil delete command for the package's published
        // name.
        return U.Run("pnputil.exe", "/delete-driver " + d.Published + (force ? " /force" : ""), ct);
    }

    /* ===== 2. Установщики в C:\Windows\Installer ===== */

    public static (List<InstallerFile> Orphans, List<InstallerFile> Kept) InstallerScan(CancellationToken ct)
    {
        // Maps each registered LocalPackage path to a product or patch name, case-insensitively; a
        // later key with the same path overwrites an earlier one.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var bases = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData");
            if (bases != null)
                foreach (var b in bases.GetSubKeyNames())
                {
                    using var prod = bases.OpenSubKey(b + @"\Products");
                    if (prod != null)
                        foreach (var p in prod.GetSubKeyNames())
                        {
                            using var ip = prod.OpenSubKey(p + @"\InstallProperties");
                            // When DisplayName is missing, the product key's own name is shown
                            // instead.
                            string? lp = ip?.GetValue("LocalPackage")?.ToString(), disp = ip?.GetValue("DisplayName")?.ToString() ?? p;
                            if (!string.IsNullOrEmpty(lp)) map[lp] = disp;
                        }
                    using var pat = bases.OpenSubKey(b + @"\Patches");
                    if (pat != null)
                        foreach (var k in pat.GetSubKeyNames())
                        {
                            using var kk = pat.OpenSubKey(k);
                            string? lp = kk?.GetValue("LocalPackage")?.ToString();
                            if (!string.IsNullOrEmpty(lp)) map[lp] = kk?.GetValue("DisplayName")?.ToString() ?? "patch";
                        }
                }
        }
        catch (Exception ex) { Log.W("Installer registry: " + ex.Message); }

        string dir = U.Env(@"%SystemRoot%\Installer");
        var orphans = new List<InstallerFile>();
        var kept = new List<InstallerFile>();
        try
        {
            // Only files directly inside the Installer folder are scanned.
            foreach (var fi in new DirectoryInfo(dir).EnumerateFiles("*", U.NoReparse))
            {
                // Cancelling stops the scan early and returns the partial lists.
                if (ct.IsCancellationRequested) break;
                var ext = fi.Extension.ToLowerInvariant();
                if (ext != ".msi" && ext != ".msp") continue;
                var f = new InstallerFile { Path = fi.FullName, Size = fi.Length, Kind = ext == ".msi" ? "MSI" : L.T("MSP (патч)") };
                // A file is kept only if its full path equals a registered LocalPackage apart from
                // case; anything else is an orphan, labelled from its own summary data.
                if (map.TryGetValue(fi.FullName, out var prod)) { f.Product = prod; kept.Add(f); }
                else { f.Product = MsiTitle(fi.FullName); orphans.Add(f); }
            }
        }
        catch (Exception ex) { Log.W("Installer dir: " + ex.Message); }
        // Both lists are ordered largest first.
        return (orphans.OrderByDescending(o => o.Size).ToList(), kept.OrderByDescending(o => o.Size).ToList());
    }

    /// <summary>Имя продукта из поля Subject (или, если оно пусто, Title) сводки пакета MSI/MSP.</summary>
    private static string MsiTitle(string path)
    {
        try
        {
            // Windows Installer is reached through late-bound COM, and any failure there, such as
            // a missing ProgID or an unreadable package, gives an empty name.
            var t = Type.GetTypeFromProgID("WindowsInstaller.Installer");
            if (t == null) return "";
            dynamic inst = Activator.CreateInstance(t)!;
            dynamic s = inst.SummaryInformation(path, 0);
            string subject = "";
            try { subject = (string)s.Property(3); } catch { } // PID_SUBJECT
            string title = "";
            try { title = (string)s.Property(2); } catch { } // PID_TITLE
            return subject.Length > 0 ? subject : title;
        }
        catch { return ""; }
    }

    /* ===== 3. hiberfil.sys ===== */

    public static long HiberfilSize()
    {
        // A missing file or an access error both report 0.
        try { var f = new FileInfo(@"C:\hiberfil.sys"); return f.Exists ? f.Length : 0; } catch { return 0; }
    }

    public static U.ProcResult Hibernate(bool on, CancellationToken ct) =>
        U.Run("powercfg.exe", on ? "/hibernate on" : "/hibernate off", ct);

    /* ===== 4. VSS-тома ===== */

    public sealed class ShadowVol
    {
        public string Drive = "";
        /// <summary>
        /// Used, Allocated and Max are byte counts from Win32_ShadowStorage; Count is the number of
        /// shadow copies on that volume.
        /// </summary>
        public long Used, Allocated, Max;
        public int Count;
    }

    public static List<ShadowVol> Shadows(CancellationToken ct)
    {
        // The first line maps volume DeviceIDs to drive letters, the second counts shadow copies
        // per volume, and the third emits one object per shadow-storage association.
        string ps = "$vols = @{}; Get-CimInstance Win32_Volume | ForEach-Object { if ($_.DriveLetter) { $vols[$_.DeviceID] = $_.DriveLetter } }\r\n" +
                    "$cnt = @{}; Get-CimInstance Win32_ShadowCopy | ForEach-Object { $k = $_.VolumeName; if ($cnt.ContainsKey($k)) { $cnt[$k]++ } else { $cnt[$k] = 1 } }\r\n" +
                    "Get-CimInstance Win32_ShadowStorage | ForEach-Object { $v = $_.Volume.DeviceID; [pscustomobject]@{ d = $vols[$v]; u = [long]$_.UsedSpace; a = [long]$_.AllocatedSpace; m = [long][math]::Min([decimal]$_.MaxSpace, [long]::MaxValue); c = [int]$cnt[$v] } } | ConvertTo-Json -Compress -AsArray";
        var list = new List<ShadowVol>();
        var r = U.Ps(ps, ct);
        try
        {
            foreach (var el in JsonDocument.Parse(r.Out.Trim().Length > 0 ? r.Out : "[]").RootElement.EnumerateArray())
                list.Add(new ShadowVol { Drive = G(el, "d"), Used = N(el, "u"), Allocated = N(el, "a"), Max = N(el, "m"), Count = (int)N(el, "c") });
        }
        catch (Exception ex) { Log.W("VSS: " + ex.Message + " " + r.Err); }
        return list;
    }

    /// <summary>Удаляет все теневые копии тома или все, кроме самой новой.</summary>
    public static string DeleteShadows(string drive, bool all, CancellationToken ct)
    {
        if (all)
        {
            // The /all switch removes every copy on the volume, and /quiet skips the confirmation
            // prompt.
            var r = U.Run("vssadmin.exe", "delete shadows /for=" + drive + " /all /quiet", ct);
            return r.Out.Trim() + r.Err.Trim();
        }
        // Single quotes are doubled so the drive letter stays inside the PowerShell single-quoted
        // literal.
        var ps = "$v = (Get-CimInstance Win32_Volume | Where-Object { $_.DriveLetter -eq '" + (drive ?? "").Replace("'", "''") + "' }).DeviceID\r\n" +
                 "$s = Get-CimInstance Win32_ShadowCopy | Where-Object { $_.VolumeName -eq $v } | Sort-Object InstallDate\r\n" +
                 "if ($s.Count -gt 1) { $s | Select-Object -First ($s.Count - 1) | ForEach-Object { Remove-CimInstance $_; 'deleted ' + $_.ID } } else { 'nothing to delete' }";
        var res = U.Ps(ps, ct);
        return (res.Out + res.Err).Trim();
    }

    public static string ResizeShadowStorage(string drive, int percent, CancellationToken ct)
    {
        // The percent sign makes vssadmin read maxsize as a share of the volume; storage is placed
        // on the same drive it serves.
        var r = U.Run("vssadmin.exe", $"resize shadowstorage /for={drive} /on={drive} /maxsize={percent}%", ct);
        return (r.Out + r.Err).Trim();
    }

    /* ===== 5. Зарезервированное хранилище ===== */

    public static bool? ReservedStorage(CancellationToken ct)
    {
        var r = Dism("/Get-ReservedStorageState", ct, null);
        // Gives a three-way answer: null means neither phrase appeared, for example when DISM
        // failed or printed something else.
        if (r.Out.Contains("is enabled", StringComparison.OrdinalIgnoreCase)) return true;
        if (r.Out.Contains("is disabled", StringComparison.OrdinalIgnoreCase)) return false;
        return null;
    }

    public static U.ProcResult SetReservedStorage(bool on, CancellationToken ct, Action<string>? onLine) =>
        Dism("/Set-ReservedStorageState /State:" + (on ? "Enabled" : "Disabled"), ct, onLine);

    /* ===== 6. Сжатие (compact.exe) ===== */

    public static U.ProcResult CompactOs(string mode, CancellationToken ct, Action<string>? onLine) =>
        U.Run("compact.exe", "/CompactOS:" + mode, ct, onLine);

    public static U.ProcResult CompactDir(string dir, string algo, bool uncompress, CancellationToken ct, Action<string>? onLine = null) =>
        U.Run("compact.exe", (uncompress ? "/u " : "/c /exe:" + algo + " ") + "/s:\"" + dir.TrimEnd('\\') + "\" /i /q", ct, onLine);

    /* ===== 7. Индекс поиска ===== */

    public static long SearchIndexSize()
    {
        long total = 0;
        // Only the top-level index database files are summed; files that vanish or cannot be read
        // are skipped.
        foreach (var p in U.Glob(@"%ProgramData%\Microsoft\Search\Data\Applications\Windows\Windows.*"))
            try { total += new FileInfo(p).Length; } catch { }
        return total;
    }

    public static string RebuildSearchIndex(CancellationToken ct)
    {
        // The service is stopped first so the index files are free to delete; only deletions that
        // succeed are counted.
        U.ServiceControl("WSearch", false);
        int n = 0;
        foreach (var p in U.Glob(@"%ProgramData%\Microsoft\Search\Data\Applications\Windows\Windows.*"))
            if (U.DeleteFile(p, out _)) n++;
        foreach (var p in U.Glob(@"%ProgramData%\Microsoft\Search\Data\Applications\Windows\GatherLogs\*\*"))
            if (U.DeleteFile(p, out _)) n++;
        // Resetting SetupCompletedSuccessfully to 0 before the restart makes the index be set up
        // again; a registry write error is ignored.
        try { Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows Search", "SetupCompletedSuccessfully", 0, Microsoft.Win32.RegistryValueKind.DWord); } catch { }
        U.ServiceControl("WSearch", true);
        return L.F("удалено файлов индекса: {0}; служба WSearch перезапущена, индекс перестраивается", n);
    }

    /* ===== 8. Crash dumps, hibernation type ===== */

    /// <summary>Варианты значения CrashDumpEnabled с их смыслом.</summary>
    public static (int Value, string Label)[] DumpKinds => new[]
    {
        (0, L.T("нет")), (3, L.T("малый (256 КБ, Minidump)")), (2, L.T("ядра")), (7, L.T("автоматический (по умолчанию)")), (1, L.T("полный (MEMORY.DMP)")),
    };

    public static int CrashDumpKind()
    {
        // A missing value, a non-DWORD value or a read error all report 7, the entry DumpKinds
        // labels as the default.
        try { return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\CrashControl", "CrashDumpEnabled", 7) is int i ? i : 7; }
        catch { return 7; }
    }

    /// <summary>
    /// Unlike the reader, this write does not catch exceptions, so access errors reach the caller.
    /// </summary>
    public static void SetCrashDumpKind(int v) =>
        Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\CrashControl", "CrashDumpEnabled", v, Microsoft.Win32.RegistryValueKind.DWord);

    public static U.ProcResult HibernateReduced(CancellationToken ct) => U.Run("powercfg.exe", "/hibernate /type reduced", ct);
    public static U.ProcResult HibernateFull(CancellationToken ct) => U.Run("powercfg.exe", "/hibernate /type full", ct);

    /// <summary>
    /// N returns 0 when the property is absent or not a JSON number, and G returns "" when it is
    /// absent or not a JSON string, so partly filled rows never throw.
    /// </summary>
    private static long N(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;
    internal static string G(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}

/// <summary>
/// One driver package row; Size is -1 until its folder is measured, and Old is set by the grouping
/// in Drivers.
/// </summary>
public sealed class DriverPkg
{
    public string Published = "", Original = "", Provider = "", Class = "", Version = "", Dir = "";
    public DateTime Date;
    public long Size = -1;
    public bool BootCritical, Old;
}

/// <summary>
/// One .msi or .msp file in the Installer folder, with Product taken from the registry or, for
/// orphans, from the package summary.
/// </summary>
public sealed class InstallerFile
{
    public string Path = "", Kind = "", Product = "";
    public long Size;
}
