using System.Text.Json;

namespace GarleBex;

public sealed class AppxItem
{
    public string Name = "", FullName = "", Version = "", Publisher = "", Recommend = "", Location = "";
    public long Size = -1;
    public bool NonRemovable, Provisioned;
}

public static class Appx
{
    // The program's own short list of consumer apps that are safe to remove, by the reason given.
    private static readonly (string Why, string[] Names)[] Safe =
    [
        ("игра с рекламой", ["Microsoft.MicrosoftSolitaireCollection", "king.com.CandyCrushSaga", "king.com.CandyCrushSodaSaga"]),
        ("то же есть в браузере", ["Microsoft.BingNews", "Microsoft.BingWeather", "Microsoft.GetHelp", "Microsoft.WindowsMaps"]),
        ("реклама других продуктов", ["Microsoft.MicrosoftOfficeHub", "Microsoft.Getstarted", "Microsoft.SkypeApp", "Clipchamp.Clipchamp"]),
        ("отзывы для Microsoft", ["Microsoft.WindowsFeedbackHub"]),
    ];

    public static List<AppxItem> List(CancellationToken ct)
    {
        // A package counts as provisioned when a provisioned one has its name. -AsArray makes a
        // single package still parse as an array.
        string ps = "$prov = @(Get-AppxProvisionedPackage -Online | ForEach-Object { $_.DisplayName })\r\n" +
                    "Get-AppxPackage -AllUsers | ForEach-Object { [pscustomobject]@{ n=$_.Name; f=$_.PackageFullName; v=[string]$_.Version; p=$_.Publisher; l=[string]$_.InstallLocation; r=[bool]$_.NonRemovable; o=$prov -contains $_.Name } } | ConvertTo-Json -Compress -AsArray";
        var list = new List<AppxItem>();
        var r = U.Ps(ps, ct);
        try
        {
            foreach (var el in JsonDocument.Parse(r.Out.Trim().Length > 0 ? r.Out : "[]").RootElement.EnumerateArray())
            {
                var a = new AppxItem
                {
                    Name = Tools.G(el, "n"), FullName = Tools.G(el, "f"), Version = Tools.G(el, "v"), Publisher = Tools.G(el, "p"), Location = Tools.G(el, "l"),
                    NonRemovable = el.GetProperty("r").ValueKind == JsonValueKind.True, Provisioned = el.GetProperty("o").ValueKind == JsonValueKind.True,
                };
                var why = Safe.FirstOrDefault(s => s.Names.Contains(a.Name, StringComparer.OrdinalIgnoreCase)).Why;
                if (why != null) a.Recommend = L.T(why);
                // The install folder's total; a folder that cannot be read to the end keeps what was counted.
                if (a.Location.Length > 0 && Directory.Exists(a.Location))
                {
                    a.Size = 0;
                    try { foreach (var f in new DirectoryInfo(a.Location).EnumerateFiles("*", U.NoReparseRecursive)) a.Size += f.Length; } catch { }
                }
                list.Add(a);
            }
        }
        catch (Exception ex) { Log.W("Appx: " + ex.Message + " " + r.Err); }
        return list;
    }

    /// <summary>Removes the package for all users, and its provisioned copy when it has one.</summary>
    public static string Remove(AppxItem item, CancellationToken ct)
    {
        var ps = "Remove-AppxPackage -Package " + Q(item.FullName) + " -AllUsers" + (item.Provisioned
            ? "\r\nGet-AppxProvisionedPackage -Online | Where-Object { $_.DisplayName -eq " + Q(item.Name) + " } | ForEach-Object { Remove-AppxProvisionedPackage -Online -PackageName $_.PackageName | Out-Null }" : "");
        var r = U.Ps(ps, ct);
        var s = (r.Out + r.Err).Trim();
        return s.Length > 0 ? s : L.T("удалено");
    }

    // A single-quoted PowerShell literal.
    private static string Q(string s) => "'" + s.Replace("'", "''") + "'";
}
