/*
 * Checks how Startup lists and changes autoruns, scheduled tasks and services, and how its ExePath
 * pulls the program out of a command. Registry keys and files are written directly into a Host
 * tree. After each change the test calls Find, Tasks or Services again, so it reads what the
 * change stored, while the change itself is given the item listed before it.
 */
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace GarleBex.Tests;

public class StartupTests
{
    /// <summary>
    /// This is the per-user CurrentVersion prefix, and its trailing backslash lets key names be
    /// appended.
    /// </summary>
    const string Cv = @"Software\Microsoft\Windows\CurrentVersion\";
    static StartItem? Find(string name) => Startup.Autoruns().FirstOrDefault(i => i.Name == name);
    static Exception? Err(Action a) { try { a(); return null; } catch (Exception e) { return e; } }   // Assert.Throws needs a facade here

    [Fact]
    public void RunAndFolderEntriesSwitchAsStartupApprovedKeepsThemAndGo()
    {
        using var host = new Host();
        using (var k = Registry.CurrentUser.CreateSubKey(Cv + "Run")) k.SetValue("Tray", @"""%ProgramFiles%\Acme\tray.exe"" /min");
        // An approval value whose first byte is 3 is expected to read as disabled, so this Run
        // entry starts off.
        using (var k = Registry.CurrentUser.CreateSubKey(Cv + @"Explorer\StartupApproved\Run")) k.SetValue("Tray", new byte[] { 3, 0, 0, 0, 1, 2, 3, 4, 5, 6, 7, 8 });
        using (var k = Registry.CurrentUser.CreateSubKey(Cv + "RunOnce")) k.SetValue("Once", "once.exe");
        var dir = @"Users\user\AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup\";
        // desktop.ini also sits in the Startup folder, yet only Acme.lnk is expected as a
        // FolderUser item.
        host.Put(dir + "desktop.ini");
        host.Put(dir + "Acme.lnk");

        var tray = Find("Tray")!;
        Assert.Equal((StartKind.RunHKCU, false), (tray.Kind, tray.Enabled));
        // Enabling and then disabling again must leave the approval value's first byte at 3.
        Startup.SetEnabled(tray, true);
        Assert.True(Find("Tray")!.Enabled);
        Startup.SetEnabled(tray, false);
        using (var k = Registry.CurrentUser.OpenSubKey(Cv + @"Explorer\StartupApproved\Run")) Assert.Equal(3, ((byte[])k!.GetValue("Tray")!)[0]);
        Assert.False(Find("Tray")!.Enabled);
        Assert.IsType<NotSupportedException>(Err(() => Startup.SetEnabled(Find("Once")!, false)));   // RunOnce has no approval list
        // Delete removes the Run value, so the name is no longer listed.
        Startup.Delete(tray);
        Assert.Null(Find("Tray"));

        var lnk = Assert.Single(Startup.Autoruns(), i => i.Kind == StartKind.FolderUser);
        Startup.SetEnabled(lnk, false);
        Assert.False(Find("Acme.lnk")!.Enabled);
        // Deleting a folder entry recycles the shortcut instead of erasing it, and the $R name
        // keeps .lnk.
        Startup.Delete(lnk);
        Assert.Null(Find("Acme.lnk"));
        Assert.Matches(@"/\$R[0-9A-Z]{6}\.lnk$", Assert.Single(Directory.GetFiles(host.P("$Recycle.Bin"))));
    }

    /// <summary>
    /// Writes the task as UTF-16 XML over the empty file host.Put creates, matching the encoding
    /// its header declares. The logon trigger is disabled while the task's own Settings are
    /// enabled.
    /// </summary>
    static void PutTask(Host host, string rel, string author) => File.WriteAllText(host.Put(@"Windows\System32\Tasks\" + rel),
        $@"<?xml version=""1.0"" encoding=""UTF-16""?>
<Task version=""1.2"" xmlns=""http://schemas.microsoft.com/windows/2004/02/mit/task"">
  <RegistrationInfo><Author>{author}</Author></RegistrationInfo>
  <Triggers><LogonTrigger><Enabled>false</Enabled></LogonTrigger></Triggers>
  <Settings><Enabled>true</Enabled></Settings>
  <Actions><Exec><Command>""%ProgramFiles%\Acme\upd.exe""</Command><Arguments>/quiet</Arguments></Exec></Actions>
</Task>", Encoding.Unicode);

    [Fact]
    public void TasksComeFromTheirFilesAndChangeThroughSchtasks()
    {
        using var host = new Host();
        PutTask(host, @"Acme\Update", "Acme");
        PutTask(host, @"Microsoft\Windows\Defrag\ScheduledDefrag", "Microsoft Corporation");
        // Passing true lists both tasks, and passing false drops the Microsoft one.
        Assert.Equal(2, Startup.Tasks(true).Count);
        var t = Assert.Single(Startup.Tasks(false));
        // Location is the task's folder under Tasks, wrapped in backslashes.
        Assert.Equal((@"\Acme\", "Update", true), (t.Location, t.Name, t.Enabled));   // the trigger's Enabled is not the task's
        // Command joins the Command and Arguments elements with a space and leaves %ProgramFiles%
        // unexpanded.
        Assert.Equal(@"""%ProgramFiles%\Acme\upd.exe"" /quiet", t.Command);
        Startup.SetEnabled(t, false);
        Assert.False(Startup.Tasks(false)[0].Enabled);
        Startup.Delete(t);
        Assert.Empty(Startup.Tasks(false));
        Assert.IsType<InvalidOperationException>(Err(() => Startup.Delete(t)));   // schtasks' error comes back
    }

    [Fact]
    public void AServiceDisabledAndItsModeRestoredAsThePageDoes()
    {
        using var host = new Host();
        // Both keys start with Start 2 and the same image path, and only acmedrv, with type 1, is
        // expected to be left out.
        foreach (var (n, type) in new[] { ("AcmeSvc", 16), ("acmedrv", 1) })
            using (var k = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\" + n))
            { k.SetValue("Type", type); k.SetValue("Start", 2); k.SetValue("ImagePath", @"%ProgramFiles%\Acme\svc.exe -k"); }
        var s = Assert.Single(Startup.Services(false));   // a driver is no service
        // Extra ends with the start mode after its last '/'. Start 2 reads as Automatic, which is
        // saved so it can be restored.
        var prev = s.Extra.Split('/').Last().Trim();
        Assert.Equal("Automatic", prev);
        Startup.SetEnabled(s, false);
        s = Startup.Services(false)[0];
        Assert.False(s.Enabled);
        Assert.EndsWith("Disabled", s.Extra);
        // Restoring passes the saved mode text back, and passing null gives Manual.
        Startup.SetServiceMode(s, prev);
        Assert.EndsWith("Automatic", Startup.Services(false)[0].Extra);
        Startup.SetServiceMode(s, null);
        Assert.EndsWith("Manual", Startup.Services(false)[0].Extra);
        Startup.Delete(s);
        Assert.Empty(Startup.Services(false));
    }

    [Fact]
    public void ExePathTakesTheProgramOutOfTheRegistrysCommandForms()
    {
        using var host = new Host();
        var pf = host.P("Program Files");
        // For a quoted path, the quotes and every argument after them are dropped.
        Assert.Equal(@"C:\Program Files\A\a.exe", Startup.ExePath(@"""C:\Program Files\A\a.exe"" /x ""y z"""));
        // An unquoted path with spaces is cut after .exe, not at the first space.
        Assert.Equal(@"C:\Program Files\A\a.exe", Startup.ExePath(@"C:\Program Files\A\a.exe -min"));
        // %ProgramFiles% expands to the Host tree's Program Files.
        Assert.Equal(pf + @"\A\a.exe", Startup.ExePath(@"%ProgramFiles%\A\a.exe"));
        // A bare program name comes back as it is, with no folder added.
        Assert.Equal("rundll32.exe", Startup.ExePath("rundll32.exe shell32.dll,Control_RunDLL"));
        Assert.Equal(@"C:\tools\run.cmd", Startup.ExePath(@"C:\tools\run.cmd --now"));
        // A file that exists is returned whole, even with spaces and no quotes.
        var lnk = host.Put(@"ProgramData\Start Menu\Old App.lnk");
        Assert.Equal(lnk, Startup.ExePath(lnk));   // a file's path with spaces, unquoted
    }
}
