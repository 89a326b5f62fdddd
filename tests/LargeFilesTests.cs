/*
 * Checks LargeFiles.Scan, which reports through a callback each file at or above a byte threshold
 * and returns folder totals with depth and file count. Files reached only through symlinks must
 * not be counted. Hits are added to the list under a lock so that concurrent callbacks cannot
 * corrupt it.
 */
using Xunit;

namespace GarleBex.Tests;

public class LargeFilesTests
{
    [Fact]
    public void ScanReportsBigFilesWithTheirKindAndTheTreeWithoutFollowingLinks()
    {
        using var host = new Host();
        host.Put(@"Users\user\Videos\a.mkv", 300);
        host.Put("pagefile.sys", 200);
        host.Put(@"Windows\System32\big.dll", 100);
        host.Put(@"Users\user\AppData\Local\Chrome\Cache\f_1", 150);
        host.Put(@"ProgramData\old.BAK", 120);
        host.Put(@"Users\user\Desktop\small.txt", 99);
        // A folder and a 500-byte file lie outside the root and are reachable only through links,
        // so any link that was followed would add 500 to the totals below.
        var outside = host.Root + "-out";
        Directory.CreateDirectory(outside);
        File.WriteAllBytes(outside + "/far.mkv", new byte[500]);
        Host.Sh("ln", "-s", outside, host.P(@"Users\user\link"));
        Host.Sh("ln", "-s", outside + "/far.mkv", host.P(@"Users\user\flink.mkv"));
        try
        {
            var hits = new List<BigFile>();
            var dirs = LargeFiles.Scan([host.Root], 100, default, b => { lock (hits) hits.Add(b); });

            string Rel(string p) => p == host.Root ? "." : p.Substring(host.Root.Length + 1);
            // With threshold 100, big.dll at exactly 100 is reported and small.txt at 99 is not.
            Assert.Equal(["a.mkv Видео False False", "pagefile.sys Файл подкачки или гибернации False True", "f_1 Файл True False",
                    "old.BAK Резервная копия True False", "big.dll Файл .dll False True"],
                hits.OrderByDescending(b => b.Size).Select(b => $"{b.Name} {b.Tag} {b.Anomaly} {b.IsSystem}"));
            // Each entry is path:depth:bytes:files, with the root at depth 1. For the root,
            // 300+200+100+150+120+99 = 969 over 6 files. Users/user/Desktop holds only 99 bytes
            // and is left out, yet its 99 still counts in Users and Users/user (549).
            Assert.Equal(".:1:969:6 Users:2:549:3 Users/user:3:549:3 Users/user/Videos:4:300:1 Users/user/AppData:4:150:1 "
                + "Users/user/AppData/Local:5:150:1 Users/user/AppData/Local/Chrome:6:150:1 Users/user/AppData/Local/Chrome/Cache:7:150:1 "
                + "ProgramData:2:120:1 Windows:2:100:1 Windows/System32:3:100:1",
                string.Join(" ", dirs.Select(d => $"{Rel(d.Path)}:{d.Depth}:{d.Size}:{d.Files}")));
        }
        finally { Directory.Delete(outside, true); }
    }

    [Fact]
    public void ScanSkipsAMissingRootAndDropsARootBelowTheThreshold()
    {
        using var host = new Host();
        host.Put(@"ProgramData\a.txt", 50);
        var hits = 0;
        // The missing root is skipped without error, and with threshold 51 the lone 50-byte file
        // is no hit, so ProgramData drops out.
        Assert.Empty(LargeFiles.Scan([host.P("nope"), host.P("ProgramData")], 51, default, _ => hits++));
        Assert.Equal([host.P("ProgramData")], LargeFiles.Scan([host.P("nope"), host.P("ProgramData")], 50, default, _ => hits++).Select(d => d.Path));
        // Only the second scan reported a file, because 50 meets its threshold of 50.
        Assert.Equal(1, hits);
    }
}
