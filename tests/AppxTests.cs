/*
 * Checks package listing and removal against package state written as JSON under the host's state
 * folder. Listing must flag recommended, provisioned and non-removable packages and size the one
 * package that has an install folder. Removal must take a package out of both the installed and
 * the provisioned lists.
 */
using Xunit;

namespace GarleBex.Tests;

public class AppxTests
{
    // Four packages: a recommended one, a non-removable one, a provisioned one, and one whose install folder holds 300 bytes.
    static Host Machine()
    {
        var host = new Host();
        host.Put(@"Program Files\WindowsApps\Paint\a.exe", 100);
        host.Put(@"Program Files\WindowsApps\Paint\Assets\b.png", 200);
        // Builds one installed-package entry. The default empty dir gives an empty
        // InstallLocation, and nr sets NonRemovable.
        string Pkg(string name, bool nr = false, string dir = "") =>
            $"{{\"Name\":\"{name}\",\"PackageFullName\":\"{name}_1.0.0.0_x64__8wekyb3d8bbwe\",\"Version\":\"1.0.0.0\",\"Publisher\":\"CN=Microsoft Corporation\",\"InstallLocation\":\"{dir}\",\"NonRemovable\":{(nr ? "true" : "false")}}}";
        File.WriteAllText(host.P(@"state\AppxPackage.json"), "[" + string.Join(",",
            Pkg("Microsoft.BingNews"), Pkg("Microsoft.Windows.ShellExperienceHost", true), Pkg("Microsoft.WindowsCalculator"),
            Pkg("Microsoft.Paint", dir: host.P(@"Program Files\WindowsApps\Paint"))) + "]");
        // Only the calculator is in the provisioned list.
        File.WriteAllText(host.P(@"state\AppxProvisionedPackage.json"),
            "[{\"DisplayName\":\"Microsoft.WindowsCalculator\",\"PackageName\":\"Microsoft.WindowsCalculator_1.0.0.0_neutral_~_8wekyb3d8bbwe\"}]");
        return host;
    }

    [Fact]
    public void ListMarksRecommendedProvisionedNonRemovableAndSizes()
    {
        using var host = Machine();
        var l = Appx.List(default).ToDictionary(a => a.Name);
        Assert.Equal(4, l.Count);
        Assert.Equal(["Microsoft.BingNews"], l.Values.Where(a => a.Recommend.Length > 0).Select(a => a.Name));
        Assert.Equal(["Microsoft.WindowsCalculator"], l.Values.Where(a => a.Provisioned).Select(a => a.Name));
        Assert.Equal(["Microsoft.Windows.ShellExperienceHost"], l.Values.Where(a => a.NonRemovable).Select(a => a.Name));
        // 300 is 100 plus 200: both files in Paint's folder, one of them in a subfolder, are
        // counted.
        Assert.Equal(300, l["Microsoft.Paint"].Size);
        // -1 is expected for a package with no install folder to measure.
        Assert.Equal(-1, l["Microsoft.BingNews"].Size);
    }

    [Fact]
    public void RemoveTakesAPackageOutOfBothLists()
    {
        using var host = Machine();
        var calc = Appx.List(default).Single(a => a.Name == "Microsoft.WindowsCalculator");
        Appx.Remove(calc, default);
        Assert.DoesNotContain(Appx.List(default), a => a.Name == calc.Name);
        // The provisioned file is read back as text after removal.
        Assert.DoesNotContain("Calculator", File.ReadAllText(host.P(@"state\AppxProvisionedPackage.json")));
    }
}
