/*
 * Checks Leftovers.Scan on the tree Machine builds. It holds an old Program Files folder with an
 * exe, a recent Roaming folder, and seven old AppData\Local folders that must never be listed. The
 * theory adds one kind of reference at a time: an uninstall location, a display name, a desktop
 * shortcut, a service or a Run value. Each of these alone must mark the old folder referenced and
 * stop it from being a candidate.
 */
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace GarleBex.Tests;

public class LeftoversTests
{
    /// <summary>
    /// Old is 400 days back, well past the 180 days passed to Scan.
    /// </summary>
    static readonly DateTime Old = DateTime.Now.AddDays(-400);

    static Host Machine()
    {
        var host = new Host();
        host.Put(@"Program Files\Old Tool\tool.exe", 100, Old);
        host.Put(@"Program Files\Old Tool\data\a.dat", 50, Old);
        host.Put(@"Users\user\AppData\Roaming\Fresh\state.json", 10);
        foreach (var n in new[] { "Microsoft", "NuGet", "Python312", "Android", ".gradle", "Hermes", "Intel Drivers" })
            host.Put(@"Users\user\AppData\Local\" + n + @"\x.bin", 10, Old);
        return host;
    }

    // A minimal Shell Link: header, a 4-byte item ID list, LinkInfo with the local base path.
    static byte[] Lnk(string target)
    {
        var path = Encoding.UTF8.GetBytes(target + "\0");
        // o skips the 76-byte header plus the item ID list, which is a 2-byte size field and 4
        // bytes. size covers LinkInfo: a 0x1C header, a 17-byte volume ID block, the path, and one
        // zero byte for an empty common path suffix.
        int o = 76 + 2 + 4, size = 0x1C + 17 + path.Length + 1;
        var b = new byte[o + size];
        BitConverter.GetBytes(0x4C).CopyTo(b, 0);
        BitConverter.GetBytes(3).CopyTo(b, 20);            // HasLinkTargetIDList | HasLinkInfo
        BitConverter.GetBytes((ushort)4).CopyTo(b, 76);
        // These are offset/value pairs inside LinkInfo: total size, header size, flag 1 for a
        // local path, the offsets of the volume ID, the local base path and the suffix, and the
        // volume ID's own size.
        foreach (var (at, v) in new[] { (0, size), (4, 0x1C), (8, 1), (12, 0x1C), (16, 0x1C + 17), (24, 0x1C + 17 + path.Length), (0x1C, 17) })
            BitConverter.GetBytes(v).CopyTo(b, o + at);
        path.CopyTo(b, o + 0x1C + 17);
        return b;
    }

    [Fact]
    public void AnOldUnreferencedFolderIsACandidateARecentOneIsNotAndExcludedNeverShow()
    {
        using var host = Machine();
        var l = Leftovers.Scan(180, default, _ => { });
        Assert.Equal(["Fresh", "Old Tool"], l.Select(x => Path.GetFileName(x.Path)).OrderBy(n => n));
        var old = l.Single(x => x.Path.EndsWith("Old Tool"));
        // Size and Files sum tool.exe and data\a.dat, a file in a subfolder: 100 + 50 = 150 over 2
        // files.
        Assert.Equal((true, true, true, 150L, 2L, "Program Files"), (old.Candidate, old.Unreferenced, old.HasExe, old.Size, old.Files, old.Area));
        Assert.InRange(old.AgeDays, 399, 400);
        var fresh = l.Single(x => x.Path.EndsWith("Fresh"));
        // Fresh has no reference either, but it is too recent to be a candidate.
        Assert.Equal((true, false), (fresh.Unreferenced, fresh.Candidate));
    }

    [Theory]
    [InlineData("uninstall")]
    [InlineData("name")]
    [InlineData("shortcut")]
    [InlineData("service")]
    [InlineData("run")]
    public void AReferenceKeepsAnOldFolderFromBeingACandidate(string by)
    {
        using var host = Machine();
        var dir = host.P(@"Program Files\Old Tool");
        var exe = Path.Combine(dir, "tool.exe");
        // The uninstall key is created in every case but gets a value only in the two registry
        // cases, and the display name adds a version after the folder's name.
        using (var u = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\OldTool"))
            if (by == "uninstall") u.SetValue("InstallLocation", dir);
            else if (by == "name") u.SetValue("DisplayName", "Old Tool 2.1");
        if (by == "shortcut") File.WriteAllBytes(host.P(@"Users\user\Desktop\Old Tool.lnk"), Lnk(exe));
        // The service and Run commands wrap the exe in quotes or follow it with arguments, so the
        // exe's path has to be taken out of the command to match the folder.
        if (by == "service") using (var k = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\OldSvc")) k.SetValue("ImagePath", $"\"{exe}\" -svc");
        if (by == "run") using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) k.SetValue("Old", exe + " /tray");
        var old = Leftovers.Scan(180, default, _ => { }).Single(x => x.Path.EndsWith("Old Tool"));
        Assert.False(old.Unreferenced);
        Assert.False(old.Candidate);
    }
}
