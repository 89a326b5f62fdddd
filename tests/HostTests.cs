/*
 * Checks how U.DeleteFile, U.RemoveDir, U.ShellDelete with the recycle-bin calls, and U.Glob
 * behave on a Windows-shaped tree, and how U's private TOKEN_PRIVILEGES struct is laid out. Each
 * test owns a Host through using. host.Put returns the path of a file it creates, host.P maps a
 * Windows-relative path into the tree, and symbolic links come from running ln -s through Host.Sh.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

namespace GarleBex.Tests;

/// <summary>The Windows rules of the host stand-in, through the project's own U members.</summary>
public class HostTests
{
    [Fact]
    public void DeleteFileClearsReadOnlyAndReportsAFileHeldOpen()
    {
        using var host = new Host();
        var ro = host.Put(@"Windows\Temp\ro.txt");
        // A read-only file must still be deleted, with error 0.
        File.SetAttributes(ro, FileAttributes.ReadOnly);
        Assert.True(U.DeleteFile(ro, out var err));
        Assert.Equal(0, err);
        Assert.False(File.Exists(ro));

        var held = host.Put(@"Windows\Temp\held.txt");
        // While this FileShare.None handle is open the delete must fail with code 32, and the file
        // survives after the handle closes.
        using (new FileStream(held, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            Assert.False(U.DeleteFile(held, out err));
            Assert.Equal(32, err);
        }
        Assert.True(File.Exists(held));
        Assert.True(U.DeleteFile(host.P(@"Windows\Temp\gone.txt"), out err));   // already gone counts as done
    }

    [Fact]
    public void RemoveDirRefusesAFullFolderAndRemovesALinkNotItsTarget()
    {
        using var host = new Host();
        host.Put(@"ProgramData\full\a.txt");
        // A folder with a file in it is refused, not emptied.
        Assert.False(U.RemoveDir(host.P(@"ProgramData\full")));
        Assert.True(Directory.Exists(host.P(@"ProgramData\full")));

        var keep = host.Put(@"ProgramData\target\keep.txt");
        // The link points at the folder holding keep.txt, so removing the link must leave that
        // file in place.
        Host.Sh("ln", "-s", host.P(@"ProgramData\target"), host.P(@"ProgramData\link"));
        Assert.True(U.RemoveDir(host.P(@"ProgramData\link")));
        Assert.False(Directory.Exists(host.P(@"ProgramData\link")));
        Assert.True(File.Exists(keep));
    }

    [Fact]
    public void ShellDeleteRecyclesAndTheBinIsSizedAndEmptied()
    {
        using var host = new Host();
        var a = host.Put(@"Users\user\Desktop\a.bin", 100);
        var b = host.Put(@"Users\user\Desktop\dir\b.bin", 50);
        // With true, both the file and the folder holding b.bin go to the bin.
        Assert.Equal(0, U.ShellDelete([a, Path.GetDirectoryName(b)!], true));
        Assert.False(File.Exists(a));
        // Each recycled item gets a $R name of six upper-case letters or digits, and the file
        // keeps its .bin.
        Assert.Matches(@"/\$R[0-9A-Z]{6}\.bin$", Assert.Single(Directory.GetFiles(host.P("$Recycle.Bin"))));
        var dir = Assert.Single(Directory.GetDirectories(host.P("$Recycle.Bin")));   // a folder keeps no extension
        Assert.Matches(@"/\$R[0-9A-Z]{6}$", dir);
        Assert.True(File.Exists(Path.Combine(dir, "b.bin")));
        // The bin size counts what is inside recycled folders: 100 + 50 = 150.
        Assert.Equal(150, U.RecycleBinSize());
        Assert.Equal(0, U.EmptyRecycleBin());
        Assert.Equal(0, U.RecycleBinSize());

        var c = host.Put(@"Users\user\Desktop\c.bin", 10);
        // With false the file is deleted outright, so nothing reaches the bin and its size stays
        // 0.
        Assert.Equal(0, U.ShellDelete([c], false));
        Assert.False(File.Exists(c));
        Assert.Equal(0, U.RecycleBinSize());
    }

    [Fact]
    public void GlobDoesNotEnterALink()
    {
        using var host = new Host();
        var real = host.Put(@"ProgramData\root\real\x.txt");
        host.Put(@"ProgramData\outside\x.txt");
        Host.Sh("ln", "-s", host.P(@"ProgramData\outside"), host.P(@"ProgramData\root\link"));
        // The * must match only real folders, so root\link\x.txt, which leads outside the root, is
        // not returned.
        Assert.Equal([real], U.Glob(host.P(@"ProgramData\root") + @"\*\x.txt"));
    }

    [Fact]
    public void TokenPrivilegesHasTheWindowsLayout()
    {
        // The struct is private, so it is looked up by reflection with NonPublic.
        var tp = typeof(U).GetNestedType("TOKEN_PRIVILEGES", BindingFlags.NonPublic)!;   // LUID_AND_ATTRIBUTES is 4-aligned
        // Luid must sit at 4 with only four bytes before it, Attributes 8 bytes later at 12, and
        // the whole struct must be 16 bytes.
        Assert.Equal((4, 12, 16), ((int)Marshal.OffsetOf(tp, "Luid"), (int)Marshal.OffsetOf(tp, "Attributes"), Marshal.SizeOf(tp)));
    }
}
