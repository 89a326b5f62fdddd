/*
 * Checks duplicate detection over a host root. It covers the dups command's report, grouping by
 * name regardless of case together with size and write time, optional splitting by creation time
 * and by content, hard links counted once, and system folders searched only on request.
 */
using Xunit;

namespace GarleBex.Tests;

public class DuplicatesTests
{
    static readonly DateTime When = new(2024, 3, 5, 10, 20, 30);

    /// <summary>
    /// Minimum size 0, a token that never cancels, and progress ignored; the flags are passed as
    /// created, content, sys.
    /// </summary>
    static List<List<DupFile>> Scan(Host host, bool created = true, bool content = false, bool sys = false) =>
        Duplicates.Scan([host.Root], 0, created, content, sys, CancellationToken.None, _ => { });

    [Fact]
    public void CliDupsGroupsCopiesAcrossFoldersAndCountsTheWaste()
    {
        using var host = new Host();
        foreach (var d in new[] { @"Users\user\Desktop", @"ProgramData\Backup", @"Users\user\Documents" }) host.Put(d + @"\a.bin", 100, When);
        var out_ = host.P("out.txt");
        Assert.True(Cli.TryRun(["--cli", out_, "dups", host.Root, "0"]));
        var text = File.ReadAllText(out_);
        // Three 100-byte copies make one group; the waste is the two extra copies, 2 × 100 = 200.
        Assert.Contains("GROUP 3 x 100", text);
        Assert.Contains("GROUPS 1 waste 200", text);
    }

    [Fact]
    public void NameSizeAndWriteTimeMakeAGroupSortedByPathBiggestWasteFirst()
    {
        using var host = new Host();
        var a = host.Put(@"Users\user\b\Report.txt", 10, When);
        var b = host.Put(@"Users\user\a\REPORT.TXT", 10, When);
        host.Put(@"Users\user\c\report.txt", 11, When);                    // other size
        host.Put(@"Users\user\d\report.txt", 10, When.AddSeconds(2));      // other write time
        host.Put(@"Users\user\e\other.txt", 10, When);                     // other name
        var big = new[] { "x", "y" }.Select(d => host.Put($@"ProgramData\{d}\big.dat", 50, When)).ToList();
        var g = Scan(host);
        // big.dat's pair wastes 50 and comes before the report pair's 10. Within a group, the a
        // folder sorts before b. The c, d and e files each differ in size, write time or name.
        Assert.Equal([big, [b, a]], g.Select(l => l.Select(f => f.Path).ToList()));
        // Each file carries its group's number, counting from 1.
        Assert.Equal([1, 1, 2, 2], g.SelectMany(l => l.Select(f => f.Group)));
    }

    [Fact]
    public void CreatedTimeSplitsOnlyWhenAsked()
    {
        using var host = new Host();
        // Mono reads the creation time as the earlier of the change and write times: a write time
        // in the future leaves the change time, which differs between the two files.
        host.Put(@"ProgramData\a\f.txt", 10, When.AddYears(20));
        // The pause makes the two files' change times differ.
        Thread.Sleep(50);
        host.Put(@"ProgramData\b\f.txt", 10, When.AddYears(20));
        // By default creation time is compared, so the files split and no group is found.
        Assert.Empty(Scan(host));
        Assert.Single(Scan(host, created: false));
    }

    [Fact]
    public void HardLinksCountOnceContentSplitsLookAlikesSystemFoldersOnlyWhenAsked()
    {
        using var host = new Host();
        var a = host.Put(@"ProgramData\a\f.txt", 10, When);
        Directory.CreateDirectory(host.P(@"ProgramData\c"));
        // A hard link to a: both paths are one file, so there is no group.
        Host.Sh("ln", a, host.P(@"ProgramData\c\f.txt"));
        Assert.Empty(Scan(host));

        var other = host.Put(@"Users\user\f.txt", 10, When);
        // Same name, size and time but different bytes, with the time restored after writing. It
        // groups by metadata and splits when content is compared.
        File.WriteAllText(other, "0123456789");
        File.SetLastWriteTime(other, When);
        Assert.Single(Scan(host));
        Assert.Empty(Scan(host, content: true));

        var win = host.Put(@"Windows\Temp\f.txt", 10, When);
        var pf = host.Put(@"Program Files\App\f.txt", 10, When);
        // With system folders searched, the Windows and Program Files copies join a. The hard link
        // still counts once, and the file with other bytes stays out.
        var g = Assert.Single(Scan(host, content: true, sys: true));
        Assert.Equal(new[] { a, pf, win }.OrderBy(p => p), g.Select(f => f.Path).OrderBy(p => p));
    }
}
