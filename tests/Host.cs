using System.Diagnostics;
using Microsoft.Win32;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GarleBex.Tests;

/// <summary>
/// A machine root in a temp folder, laid out and exported as start.sh does for its own: the Windows
/// folders, the registry (HKLM in MONO_REGISTRY_PATH, HKCU under HOME), the stand-in programs on PATH,
/// the stand-in module and PowerShell. Disposing removes the folder and the registry keys.
/// </summary>
sealed class Host : IDisposable
{
    public readonly string Root, Home;
    static readonly string Temp = Path.GetTempPath();
    public static readonly string Repo = FindRepo();

    static string FindRepo()
    {
        var d = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "start.sh"))) d = Path.GetDirectoryName(d)!;
        return d;
    }

    // The registry's place is read once per process, so it is set once, before any registry use.
    static Host()
    {
        var b = Path.Combine(Temp, "telsanix-tests-" + Process.GetCurrentProcess().Id);
        Directory.CreateDirectory(b);
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(b, "registry"));
        Environment.SetEnvironmentVariable("HOME", b);
        Environment.SetEnvironmentVariable("PSModulePath", Path.Combine(Repo, "stubs", "ps"));
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public Host()
    {
        Root = Path.Combine(Temp, "telsanix-host-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Home = Path.Combine(Root, "Users", "user");
        foreach (var d in new[] { @"Windows\Temp", @"Windows\System32", "ProgramData", @"Program Files\PowerShell\7", "Program Files (x86)",
                     @"Users\user\AppData\Local\Temp", @"Users\user\AppData\Roaming", @"Users\user\Desktop", @"Users\Public\Desktop", "$Recycle.Bin", "state" })
            Directory.CreateDirectory(P(d));
        var pwsh = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Select(p => Path.Combine(p, "pwsh")).First(File.Exists);
        Sh("ln", "-s", pwsh, P(@"Program Files\PowerShell\7\pwsh.exe"));
        foreach (var (k, v) in new[] { ("SystemRoot", @"Windows"), ("windir", "Windows"), ("ProgramData", "ProgramData"), ("ProgramFiles", "Program Files"),
                     ("ProgramFiles(x86)", "Program Files (x86)"), ("LOCALAPPDATA", @"Users\user\AppData\Local"), ("APPDATA", @"Users\user\AppData\Roaming"),
                     ("USERPROFILE", @"Users\user"), ("PUBLIC", @"Users\Public"), ("TEMP", @"Users\user\AppData\Local\Temp"), ("TMP", @"Users\user\AppData\Local\Temp"),
                     ("TMPDIR", @"Users\user\AppData\Local\Temp"), ("XDG_DATA_HOME", @"Users\user\AppData\Local") })
            Environment.SetEnvironmentVariable(k, P(v));
    }

    /// <summary>A path inside the root, written the Windows way or not.</summary>
    public string P(string rel) => Path.Combine(Root, rel.Replace('\\', '/'));

    /// <summary>Writes a file of n bytes (folders made), optionally with its write time; returns its path.</summary>
    public string Put(string rel, int n = 10, DateTime? written = null)
    {
        var p = P(rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllBytes(p, new byte[n]);
        if (written is { } w) File.SetLastWriteTime(p, w);
        return p;
    }

    public static void Sh(string exe, params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false })!;
        p.WaitForExit();
    }

    public void Dispose()
    {
        foreach (var (hive, key) in new[] { (Registry.LocalMachine, "SOFTWARE"), (Registry.LocalMachine, "SYSTEM"), (Registry.CurrentUser, "Software") })
            try { hive.DeleteSubKeyTree(key, false); } catch { }
        Sh("rm", "-rf", Root);
    }
}
