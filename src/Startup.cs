/*
 * Lists and changes what starts with Windows: Run and RunOnce registry values in both hives, the
 * user and common Startup folders, scheduled task files, and Win32 services. Each source becomes a
 * StartItem, and its Kind decides how SetEnabled and Delete act on it. Run values and folder items
 * are switched through Explorer's StartupApproved values, tasks through schtasks.exe, and services
 * through their Start registry value. The publisher comes from the version info of the executable
 * that ExePath pulls out of the command.
 */
using System.Diagnostics;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Win32;

namespace GarleBex;

/// <summary>
/// Name and Location find the item again. For folder items Location is the folder, for tasks the
/// task folder ending in a backslash, for Run values the full registry key name, and for services
/// the executable's directory.
/// </summary>
public sealed class StartItem
{
    public string Name = "", Location = "", KindText = "", Command = "", Publisher = "", Extra = "";
    public StartKind Kind;
    public bool Enabled = true, Microsoft;
}

public static class Startup
{
    const string Cv = @"Software\Microsoft\Windows\CurrentVersion\", Svc = @"SYSTEM\CurrentControlSet\Services";
    // Run keys by kind: the key and its value list in Explorer\StartupApproved (none for RunOnce).
    static readonly Dictionary<StartKind, (string Key, string? Appr)> Runs = new()
    {
        [StartKind.RunHKCU] = (Cv + "Run", "Run"), [StartKind.RunHKLM] = (Cv + "Run", "Run"),
        [StartKind.RunHKLM32] = (@"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "Run32"),
        [StartKind.RunOnceHKCU] = (Cv + "RunOnce", null), [StartKind.RunOnceHKLM] = (Cv + "RunOnce", null),
    };
    /// <summary>
    /// HKCU kinds and FolderUser use CurrentUser; every other kind, including Task and Service,
    /// uses LocalMachine.
    /// </summary>
    static RegistryKey Hive(StartKind k) => k is StartKind.RunHKCU or StartKind.RunOnceHKCU or StartKind.FolderUser ? Registry.CurrentUser : Registry.LocalMachine;
    static string Folder(StartKind k) => Path.Combine(U.Env(k == StartKind.FolderUser ? "%APPDATA%" : "%ProgramData%"), "Microsoft", "Windows", "Start Menu", "Programs", "Startup");
    /// <summary>
    /// For Run kinds the label is the hive plus the key's last segment, for example RunOnceHKLM
    /// gives "HKLM\RunOnce". RunHKLM32 is named separately because its key also ends in Run.
    /// </summary>
    static string Text(StartKind k) => k switch
    {
        StartKind.FolderUser => L.T("Папка автозагрузки пользователя"), StartKind.FolderCommon => L.T("Общая папка автозагрузки"),
        StartKind.RunHKLM32 => @"HKLM\Run (32)", _ => (Hive(k) == Registry.CurrentUser ? "HKCU" : "HKLM") + @"\" + Runs[k].Key.Split('\\').Last(),
    };
    /// <summary>
    /// RunOnce kinds have no StartupApproved list, so Appr is null and this throws; Autoruns
    /// filters those kinds out before calling it.
    /// </summary>
    static string Approved(StartKind k) => Cv + @"Explorer\StartupApproved\" + (k is StartKind.FolderUser or StartKind.FolderCommon ? "StartupFolder" : Runs[k].Appr ?? throw new NotSupportedException());
    static string FilePath(StartItem i) => Path.Combine(i.Location, i.Name);
    /// <summary>
    /// Location already ends in a backslash, so "\Vendor\" plus "Update" gives "\Vendor\Update".
    /// </summary>
    static string TaskPath(StartItem i) => i.Location + i.Name;

    static StartItem Item(StartKind k, string name, string loc, string cmd, string text)
    {
        var pub = "";
        // Any failure to find or read the executable leaves the publisher empty, so the item is
        // not marked as Microsoft's by publisher.
        try { var p = ExePath(cmd); if (File.Exists(p)) pub = FileVersionInfo.GetVersionInfo(p).CompanyName ?? ""; } catch { }
        return new() { Kind = k, Name = name, Location = loc, Command = cmd, KindText = text, Publisher = pub, Microsoft = pub.StartsWith("Microsoft") };
    }

    public static List<StartItem> Autoruns()
    {
        var res = new List<StartItem>();
        // RunHKCU and RunHKLM share a key path and differ only in hive. A key that is missing
        // yields no values.
        foreach (var (k, (key, _)) in Runs)
        {
            using var rk = Hive(k).OpenSubKey(key);
            foreach (var n in rk?.GetValueNames() ?? []) res.Add(Item(k, n, rk!.Name, rk.GetValue(n)?.ToString() ?? "", Text(k)));
        }
        foreach (var k in new[] { StartKind.FolderUser, StartKind.FolderCommon })
            if (Directory.Exists(Folder(k)))
                foreach (var f in Directory.EnumerateFiles(Folder(k)).Where(f => !f.EndsWith("desktop.ini", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f))
                    res.Add(Item(k, Path.GetFileName(f), Folder(k), f, Text(k)));
        // RunOnce items have no approval list and keep their default of enabled.
        foreach (var i in res.Where(i => i.Kind is not (StartKind.RunOnceHKCU or StartKind.RunOnceHKLM)))
        {
            using var a = Hive(i.Kind).OpenSubKey(Approved(i.Kind));
            // Disabled only when the value is a non-empty byte array whose first byte is 3. A
            // leading 02, a missing value or a value of another type all count as enabled.
            i.Enabled = a?.GetValue(i.Name) is not byte[] { Length: > 0 } b || b[0] != 3;
        }
        return res;
    }

    public static List<StartItem> Tasks(bool ms)
    {
        var res = new List<StartItem>();
        var root = Path.Combine(U.Env("%SystemRoot%"), "System32", "Tasks");
        if (!Directory.Exists(root)) return res;
        // Task XML elements sit in this namespace; lookups without it would find nothing.
        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f))
            try
            {
                // A file that fails to load or parse is logged and skipped, and the loop
                // continues.
                var x = XDocument.Load(f).Root!;
                // Only the first Exec action is read.
                var exec = x.Element(ns + "Actions")?.Element(ns + "Exec");
                // A file at root\A\B\T gives "\A\B\", and a task directly under root gives "\".
                // Splitting on both separators accepts either style of path.
                var loc = @"\" + string.Concat(Path.GetDirectoryName(f)!.Substring(root.Length).Split('/', '\\').Where(s => s.Length > 0).Select(s => s + @"\"));
                var i = Item(StartKind.Task, Path.GetFileName(f), loc, ((exec?.Element(ns + "Command")?.Value ?? "") + " " + exec?.Element(ns + "Arguments")?.Value).Trim(), L.T("Задача"));
                // A task counts as enabled unless Settings/Enabled reads exactly "false".
                i.Enabled = x.Element(ns + "Settings")?.Element(ns + "Enabled")?.Value != "false";
                i.Extra = x.Element(ns + "RegistrationInfo")?.Element(ns + "Author")?.Value ?? "";
                // Tasks under \Microsoft\ are marked as Microsoft's even when the publisher lookup
                // found nothing.
                i.Microsoft |= loc.StartsWith(@"\Microsoft\");
                if (ms || !i.Microsoft) res.Add(i);
            }
            catch (Exception e) { Log.W(f + ": " + e.Message); }
        return res;
    }

    public static List<StartItem> Services(bool ms)
    {
        var res = new List<StartItem>();
        using var all = Registry.LocalMachine.OpenSubKey(Svc);
        foreach (var n in (all?.GetSubKeyNames() ?? []).OrderBy(n => n))
        {
            using var k = all!.OpenSubKey(n);
            // Only Win32 services (own or shared process); drivers and other keys are left out.
            if (k?.GetValue("Type") is not int t || (t & 0x30) == 0) continue;
            // A missing or non-integer Start value falls back to 3, which is Manual.
            var mode = (ServiceStartMode)(k.GetValue("Start") as int? ?? 3);
            var i = Item(StartKind.Service, n, "", k.GetValue("ImagePath")?.ToString() ?? "", L.T("Служба"));
            // For example, the ImagePath "C:\App\svc.exe -k x" gives "C:\App\svc.exe" through the
            // regex in ExePath, and so the Location "C:\App".
            i.Location = Path.GetDirectoryName(ExePath(i.Command)) ?? "";
            i.Enabled = mode != ServiceStartMode.Disabled;
            // For example "Name / Manual"; without a DisplayName it is only the mode.
            i.Extra = (k.GetValue("DisplayName") is string d ? d + " / " : "") + mode;
            if (ms || !i.Microsoft) res.Add(i);
        }
        return res;
    }

    public static void SetEnabled(StartItem item, bool on)
    {
        switch (item.Kind)
        {
            case StartKind.Task: Sch($"/change /tn \"{TaskPath(item)}\" /{(on ? "enable" : "disable")}"); break;
            // Enabling sets Manual, not whatever mode the service had before. Disabling also
            // passes the name to U.ServiceControl with false.
            case StartKind.Service: SetServiceMode(item, on ? null : "Disabled"); if (!on) U.ServiceControl(item.Name, false); break;
            default:
                // As Windows keeps it: 12 bytes, the first 2 (on) or 3 (off), then the time it was switched off.
                var b = new byte[12]; b[0] = (byte)(on ? 2 : 3);
                // The 8-byte UTC file time fills bytes 4 to 11. An enabled entry leaves those
                // bytes at zero.
                if (!on) BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(b, 4);
                // CreateSubKey makes the StartupApproved key if it is absent, in the item's own
                // hive.
                using (var a = Hive(item.Kind).CreateSubKey(Approved(item.Kind))) a.SetValue(item.Name, b, RegistryValueKind.Binary);
                break;
        }
    }

    public static void SetServiceMode(StartItem item, string? mode)
    {
        // The key is opened writable; a missing service key throws with the service name.
        using var k = Registry.LocalMachine.OpenSubKey(Svc + @"\" + item.Name, true) ?? throw new KeyNotFoundException(item.Name);
        // A null mode means Manual. The name is parsed case-sensitively, so "Disabled" gives 4 and
        // "Automatic" gives 2; an unknown name makes Enum.Parse throw.
        k.SetValue("Start", (int)(ServiceStartMode)Enum.Parse(typeof(ServiceStartMode), mode ?? "Manual"), RegistryValueKind.DWord);
    }

    public static void Delete(StartItem item)
    {
        switch (item.Kind)
        {
            case StartKind.Task: Sch($"/delete /tn \"{TaskPath(item)}\" /f"); break;
            // Removes the service's whole key tree under Services.
            case StartKind.Service: Registry.LocalMachine.DeleteSubKeyTree(Svc + @"\" + item.Name); break;
            case StartKind.FolderUser or StartKind.FolderCommon:
                // A non-zero result from U.ShellDelete is raised as an IOException whose message
                // carries that code.
                if (U.ShellDelete([FilePath(item)], true) is var c and not 0) throw new IOException(L.F(" (код оболочки {0})", c).Trim());
                break;
            // Only the Run value is removed; its StartupApproved entry is left. A missing key or
            // value is ignored.
            default: using (var k = Hive(item.Kind).OpenSubKey(Runs[item.Kind].Key, true)) k?.DeleteValue(item.Name, false); break;
        }
    }

    static void Sch(string args)
    {
        // A non-zero exit becomes an exception holding stderr followed by stdout.
        var r = U.Run("schtasks.exe", args, log: true);
        if (r.Code != 0) throw new InvalidOperationException((r.Err + r.Out).Trim());
    }

    // The executable out of a command line: %variables% expanded; the quoted part, the whole line if it is a file,
    // up to ".exe", or the first word.
    public static string ExePath(string command)
    {
        var c = U.Env(command).Trim();
        // The whole line is tried as a file first, so a folder item's path with spaces and no .exe
        // comes back unchanged.
        if (File.Exists(c)) return c;
        // "\"C:\P F\a.exe\" /min" gives "C:\P F\a.exe". An opening quote with no closing quote has
        // its quotes trimmed off.
        if (c.StartsWith("\"")) { int e = c.IndexOf('"', 1); return e > 0 ? c.Substring(1, e - 1) : c.Trim('"'); }
        // The lazy match stops at the first ".exe" followed by a space or the end of the line. For
        // example, "C:\P F\a.exe /min" gives "C:\P F\a.exe", while "rundll32 x.dll" has no match
        // and falls back to "rundll32".
        var m = Regex.Match(c, @"^.*?\.exe(?=\s|$)", RegexOptions.IgnoreCase);
        return m.Success ? m.Value : c.Split(' ')[0];
    }
}
