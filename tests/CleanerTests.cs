/*
 * Runs Cleaner.Scan and then Cleaner.Clean over files put under a host root and checks the totals,
 * what is deleted and what survives. It covers catalogue rules for temp, prefetch and app caches,
 * a thumbnail rule with a locked file, an exclusion and a symbolic link, the recycle bin, and
 * event logs.
 */
using Xunit;

namespace GarleBex.Tests;

public class CleanerTests
{
    /// <summary>
    /// Scans the rule in place and returns it, so a rule can be built and scanned in one
    /// expression.
    /// </summary>
    static Rule Scanned(Rule r) { Cleaner.Scan(r, default); return r; }

    [Fact]
    public void CatalogueRulesTakeOldTempFilesPrefetchAndCachesBesideCodeCache()
    {
        using var host = new Host();
        // Three days back: files dated here are expected to go, while one written now is expected
        // to stay.
        var old = DateTime.Now.AddDays(-3);
        var t1 = host.Put(@"Users\user\AppData\Local\Temp\old.tmp", 100, old);
        var t2 = host.Put(@"Users\user\AppData\Local\Temp\sub\old.tmp", 200, old);
        var fresh = host.Put(@"Users\user\AppData\Local\Temp\fresh.tmp", 50);
        Directory.CreateDirectory(host.P(@"Users\user\AppData\Local\Temp\new"));
        var pf = host.Put(@"Windows\Prefetch\APP.EXE-1.pf", 300);
        // Layout.ini is expected to stay in Prefetch while the .pf file goes.
        var ini = host.Put(@"Windows\Prefetch\Layout.ini", 40);
        var cache = host.Put(@"Users\user\AppData\Roaming\App\Cache\Cache_Data\data_0", 400);
        // The Code Cache sibling is what sets App apart from Other, whose Cache file must stay.
        Directory.CreateDirectory(host.P(@"Users\user\AppData\Roaming\App\Code Cache"));
        var lone = host.Put(@"Users\user\AppData\Roaming\Other\Cache\data_0", 500);
        // Set after the file inside it is put, since writing that file would refresh the folder's
        // time.
        Directory.SetLastWriteTime(host.P(@"Users\user\AppData\Local\Temp\sub"), old);

        var rules = Rules.All().Where(r => r.Id is "tmp_user" or "prefetch" or "electron").ToList();
        rules.ForEach(r => Cleaner.Scan(r, default));
        // tmp_user takes 100 + 200 = 300 in 2 files, prefetch 300 in 1, and electron 400 in 1.
        Assert.Equal([(300L, 2), (300L, 1), (400L, 1)], rules.Select(r => (r.Size, r.Count)));
        foreach (var r in rules) Assert.Equal(0, Cleaner.Clean(r, default).Failed);

        Assert.All([t1, t2, pf, cache], f => Assert.False(File.Exists(f)));
        Assert.All([fresh, ini, lone], f => Assert.True(File.Exists(f)));
        Assert.False(Directory.Exists(host.P(@"Users\user\AppData\Local\Temp\sub")));   // old empty folder swept
        Assert.True(Directory.Exists(host.P(@"Users\user\AppData\Local\Temp\new")));    // a fresh one kept
        // The Cache folder itself is expected to remain after its file is gone.
        Assert.True(Directory.Exists(host.P(@"Users\user\AppData\Roaming\App\Cache")));
    }

    [Fact]
    public void CleanGoesOnPastALockedFileKeepsRootLinkAndExcludedAndRestartsExplorer()
    {
        using var host = new Host();
        var root = host.P(@"Users\user\AppData\Local\Microsoft\Windows\Explorer");
        host.Put(@"Users\user\AppData\Local\Microsoft\Windows\Explorer\thumbcache_1.db", 10);
        host.Put(@"Users\user\AppData\Local\Microsoft\Windows\Explorer\a\b\iconcache_2.db", 20);
        var locked = host.Put(@"Users\user\AppData\Local\Microsoft\Windows\Explorer\thumbcache_3.db", 30);
        var other = host.Put(@"Users\user\AppData\Local\Microsoft\Windows\Explorer\other.txt", 40);
        var kept = host.Put(@"Users\user\AppData\Local\Microsoft\Windows\Explorer\keep\thumbcache_4.db", 50);
        var outside = host.Put(@"ProgramData\outside\thumbcache_5.db", 60);
        // The link under root points outside it; nothing reached through the link may be counted
        // or deleted, and the link itself must stay.
        Host.Sh("ln", "-s", host.P(@"ProgramData\outside"), root + "/link");
        var r = Scanned(new Rule { Kind = RuleKind.Thumbnails, Patterns = [root], FileMask = "*cache_*.db", ExcludeContains = ["KEEP"], KillProcesses = ["explorer"] });
        // 60 is 10 + 20 + 30. other.txt fails the mask, the lowercase keep folder matches the
        // exclusion KEEP, and the 60-byte file sits behind the link.
        Assert.Equal((60L, 3), (r.Size, r.Count));

        Cleaner.Result res;
        // The stream holds the file with FileShare.None for the whole clean, so its deletion
        // fails.
        using (new FileStream(locked, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) res = Cleaner.Clean(r, default);
        // Two files deleted and one failed; 30 bytes freed is 10 + 20.
        Assert.Equal((2, 1, 30L), (res.Deleted, res.Failed, res.Freed));
        Assert.StartsWith(locked + ": ", Assert.Single(res.Errors));
        Assert.All([locked, other, kept, outside], f => Assert.True(File.Exists(f)));
        // Folder a, emptied along with b, is expected to be removed.
        Assert.False(Directory.Exists(root + "/a"));
        Assert.True(Directory.Exists(root + "/link"));
        var log = host.P(@"state\explorer.log");
        // Waits up to 50 × 100 ms, about five seconds, because the log may appear after Clean
        // returns.
        for (int i = 0; i < 50 && !File.Exists(log); i++) Thread.Sleep(100);
        Assert.True(File.Exists(log));
    }

    [Fact]
    public void RecycleBinIsEmptiedAndEventLogsAreClearedExceptSecurity()
    {
        using var host = new Host();
        host.Put(@"$Recycle.Bin\a.doc", 70);
        host.Put(@"$Recycle.Bin\dir\b.txt", 30);
        var bin = Scanned(new Rule { Kind = RuleKind.RecycleBin });
        // 70 + 30, counted across the subfolder too.
        Assert.Equal(100, bin.Size);
        Assert.Equal(100, Cleaner.Clean(bin, default).Freed);
        Assert.Empty(Directory.EnumerateFileSystemEntries(host.P("$Recycle.Bin")));

        var app = host.Put(@"Windows\System32\winevt\Logs\Application.evtx", 100);
        var ops = host.Put(@"Windows\System32\winevt\Logs\Microsoft-Windows-PowerShell%4Operational.evtx", 30);
        var sec = host.Put(@"Windows\System32\winevt\Logs\Security.evtx", 50);
        var evt = Scanned(new Rule { Kind = RuleKind.EventLogs });
        // 130 is 100 + 30; Security.evtx's 50 bytes are not counted.
        Assert.Equal((130L, 2), (evt.Size, evt.Count));
        var res = Cleaner.Clean(evt, default);
        Assert.Equal((2, 0, 130L), (res.Deleted, res.Failed, res.Freed));
        // Cleared logs are left at zero length, not deleted; Security keeps its 50 bytes.
        Assert.Equal([0L, 0L, 50L], new[] { app, ops, sec }.Select(f => new FileInfo(f).Length));
    }
}
