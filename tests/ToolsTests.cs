/*
 * Checks the Tools jobs for the driver store, the Windows Installer cache, shadow copies, reserved
 * storage, the search index and the crash dump setting. State comes from JSON files under the
 * Host's state folder, one per class name such as Win32_ShadowCopy, and from registry keys and
 * files placed in the tree. Several tests read those files back after a change to see what it
 * stored. The driver test also swaps the current culture and restores it in finally.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Win32;
using Xunit;

namespace GarleBex.Tests;

/// <summary>The tools page's jobs through Tools, over the stand-in host's state.</summary>
public class ToolsTests
{
    /// <summary>
    /// Writes items as a JSON array to state\&lt;name&gt;.json.
    /// </summary>
    static void State(Host host, string name, object items) => File.WriteAllText(host.P(@"state\" + name + ".json"), JsonSerializer.Serialize(items));

    /// <summary>
    /// Creates an .inf of the given size in a FileRepository folder named after pub, and returns
    /// the driver's record with that full path as OriginalFileName.
    /// </summary>
    static object Drv(Host host, string pub, string inf, string prov, string ver, string date, int size, bool inUse = false)
    {
        var dir = @"Windows\System32\DriverStore\FileRepository\" + pub;
        host.Put(dir + @"\" + inf, size);
        return new { Driver = pub, OriginalFileName = host.P(dir + @"\" + inf), ProviderName = prov, ClassName = "Display", Version = ver, Date = date, BootCritical = false, InUse = inUse };
    }

    [Fact]
    public void DriversMarkOlderVersionsByVersionThenDateAndDeleteThem()
    {
        using var host = new Host();
        // PowerShell writes the date in the invariant form; a Russian regional format must still read it.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
        try
        {
            State(host, "WindowsDriver", new[] {
                Drv(host, "oem1.inf", "nv.inf", "NVIDIA", "2.0.0.0", "2024-02-01T00:00:00", 200),
                Drv(host, "oem2.inf", "nv.inf", "NVIDIA", "2.0.0.0", "2024-08-14T00:00:00", 300, true),
                Drv(host, "oem3.inf", "NV.INF", "nvidia", "1.5.0.0", "2025-01-01T00:00:00", 100),
                Drv(host, "oem4.inf", "nv.inf", "Other", "1.0.0.0", "2019-01-01T00:00:00", 50) });
            var d = Tools.Drivers(default).ToDictionary(x => x.Published);
            Assert.Equal(["oem1.inf", "oem3.inf"], d.Values.Where(x => x.Old).Select(x => x.Published).OrderBy(x => x));
            // The invariant ISO date must parse the same under ru-RU.
            Assert.Equal(new DateTime(2024, 8, 14), d["oem2.inf"].Date);
            // 200 is the size given to the only file in oem1's folder.
            Assert.Equal(200, d["oem1.inf"].Size);

            // A driver in use fails with a nonzero code without force, and force removes it
            // anyway.
            Assert.NotEqual(0, Tools.DeleteDriver(d["oem2.inf"], false, default).Code);   // a device uses it
            Assert.Equal(0, Tools.DeleteDriver(d["oem2.inf"], true, default).Code);
            // Removing oem1 also deletes its repository folder.
            Assert.Equal(0, Tools.DeleteDriver(d["oem1.inf"], false, default).Code);
            Assert.False(Directory.Exists(d["oem1.inf"].Dir));
            // Only oem3 and oem4 remain once oem1 and oem2 are gone.
            Assert.Equal(["oem3.inf", "oem4.inf"], Tools.Drivers(default).Select(x => x.Published).OrderBy(x => x));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void InstallerScanKeepsWhatProductsAndPatchesNameIgnoringCase()
    {
        using var host = new Host();
        var prod = host.Put(@"Windows\Installer\a.msi", 30);
        var patch = host.Put(@"Windows\Installer\b.msp", 20);
        // c.msi is named by no product or patch, and d.txt is counted on neither side.
        host.Put(@"Windows\Installer\c.msi", 10);
        host.Put(@"Windows\Installer\d.txt", 5);
        const string ud = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\";
        // LocalPackage is stored upper-cased, so the match must ignore case.
        using (var k = Registry.LocalMachine.CreateSubKey(ud + @"Products\P1\InstallProperties")) { k.SetValue("LocalPackage", prod.ToUpperInvariant()); k.SetValue("DisplayName", "App"); }
        using (var k = Registry.LocalMachine.CreateSubKey(ud + @"Patches\X1")) k.SetValue("LocalPackage", patch);
        var (orph, kept) = Tools.InstallerScan(default);
        Assert.Equal(["c.msi"], orph.Select(f => Path.GetFileName(f.Path)));
        // A patch entry has no DisplayName here and is labelled patch.
        Assert.Equal([("a.msi", "App"), ("b.msp", "patch")], kept.Select(f => (Path.GetFileName(f.Path), f.Product)));
    }

    [Fact]
    public void RestorePointsListKeepNewestLimitAndDeleteAll()
    {
        using var host = new Host();
        // DeviceID ties copies and storage to drive letters, and all three copies are on C:.
        State(host, "Win32_Volume", new[] { new { DeviceID = "V1", DriveLetter = "C:", Capacity = 1000L }, new { DeviceID = "V2", DriveLetter = "D:", Capacity = 1000L } });
        State(host, "Win32_ShadowCopy", new[] { new { ID = "s1", VolumeName = "V1", InstallDate = "2025-03-01T00:00:00" },
            new { ID = "s2", VolumeName = "V1", InstallDate = "2025-01-01T00:00:00" }, new { ID = "s3", VolumeName = "V1", InstallDate = "2025-02-01T00:00:00" } });
        // This is written as raw text because V2's MaxSpace is ulong.MaxValue, which is beyond a
        // long.
        File.WriteAllText(host.P(@"state\Win32_ShadowStorage.json"),
            """[{"Volume":{"DeviceID":"V1"},"UsedSpace":70,"AllocatedSpace":80,"MaxSpace":50},{"Volume":{"DeviceID":"V2"},"UsedSpace":0,"AllocatedSpace":0,"MaxSpace":18446744073709551615}]""");
        // Each volume shows as Drive:Used/Allocated/Max/Count.
        string Row() => string.Join(" ", Tools.Shadows(default).Select(v => $"{v.Drive}:{v.Used}/{v.Allocated}/{v.Max}/{v.Count}"));
        Assert.Equal($"C::70/80/50/3 D::0/0/{long.MaxValue}/0", Row());   // unbounded stays listed, shown as no limit

        // With false the newest copy, s1 from March, is kept.
        Tools.DeleteShadows("C:", false, default);
        Assert.Contains("\"s1\"", File.ReadAllText(host.P(@"state\Win32_ShadowCopy.json")));
        // 10 with a capacity of 1000 must give a Max of 100, and one copy is left.
        Tools.ResizeShadowStorage("C:", 10, default);
        Assert.StartsWith("C::70/80/100/1 ", Row());
        Tools.DeleteShadows("C:", true, default);
        // Deleting all copies drops Used and Count to 0 while Allocated stays 80.
        Assert.StartsWith("C::0/80/100/0 ", Row());
    }

    [Fact]
    public void ReservedStorageSearchIndexAndCrashDumpRoundTrip()
    {
        using var host = new Host();
        Assert.True(Tools.ReservedStorage(default));
        Tools.SetReservedStorage(false, default, null);
        Assert.False(Tools.ReservedStorage(default));

        const string idx = @"ProgramData\Microsoft\Search\Data\Applications\Windows\";
        host.Put(idx + "Windows.edb", 100);
        host.Put(idx + @"GatherLogs\SystemIndex\x.Crwl", 7);
        host.Put(idx + "other.log", 9);
        // Only Windows.edb counts: 100, without the 7-byte crawl log or other.log.
        Assert.Equal(100, Tools.SearchIndexSize());
        Tools.RebuildSearchIndex(default);
        Assert.Equal(0, Tools.SearchIndexSize());
        // The rebuild deletes the database and the crawl log but leaves other.log.
        Assert.False(File.Exists(host.P(idx + @"GatherLogs\SystemIndex\x.Crwl")));
        Assert.True(File.Exists(host.P(idx + "other.log")));
        // The setup flag must read 0, since 1 is returned only if the value is missing.
        Assert.Equal(0, Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows Search", "SetupCompletedSuccessfully", 1));

        // The crash dump setting reads 7 before any change and must read back the 3 it is set to.
        Assert.Equal(7, Tools.CrashDumpKind());
        Tools.SetCrashDumpKind(3);
        Assert.Equal(3, Tools.CrashDumpKind());
    }
}
