/*
 * Checks UI behaviour without user input: column-click sorting of a list from UI.List, text
 * returned by L.T and L.F after L.Set, a settings round-trip through the JSON file, and the main
 * window's navigation titles after a language change.
 */
using System.Reflection;
using Xunit;

namespace GarleBex.Tests;

public class FrameTests
{
    /// <summary>
    /// OnColumnClick is protected, so it is invoked through reflection to act as a header click.
    /// </summary>
    static void Click(ListView lv, int col) =>
        typeof(ListView).GetMethod("OnColumnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(lv, [new ColumnClickEventArgs(col)]);

    static string Order(ListView lv) => string.Concat(lv.Items.Cast<ListViewItem>().Select(i => i.Text));

    [Fact]
    public void ListSortsNumbersDescendingFirstTogglesAndTextAscending()
    {
        using var lv = UI.List(true, ("Имя", 100), ("Размер", 80));
        lv.Columns[1].Tag = "num";
        // Reading Handle creates the native control before items are added.
        _ = lv.Handle;
        foreach (var (t, n) in new[] { ("b", 20L), ("a", 5L), ("c", 100L), ("d", -1L) })
        {
            var it = new ListViewItem(t);
            // Row d gets plain "?" text with no number attached through UI.Num.
            if (n < 0) it.SubItems.Add("?"); else UI.Num(it, n, n.ToString());
            lv.Items.Add(it);
        }
        Click(lv, 1);
        // The first click on the numeric column sorts descending: 100, 20, 5, then d.
        Assert.Equal("cbad", Order(lv));           // a row without a number sorts below every number
        Assert.Equal((1, true), UI.SortState(lv));
        Click(lv, 1);
        // A second click reverses the order, putting d first and then 5, 20, 100.
        Assert.Equal("dabc", Order(lv));
        Assert.Equal((1, false), UI.SortState(lv));
        // A text column sorts ascending on its first click.
        Click(lv, 0);
        Assert.Equal("abcd", Order(lv));
    }

    [Fact]
    public void LanguageSwitchTranslatesAndFormats()
    {
        // Every path ends back on ru, which the window test expects as its starting language.
        try
        {
            L.Set("en");
            Assert.Equal("en", L.Code);
            Assert.Equal("Scan", L.T("Сканировать"));
            Assert.Equal("1 folders; likely leftovers 2 (3 MB)", L.F("{0} папок; вероятных остатков {1} ({2})", 1, 2, "3 MB"));
            // A string with no translation comes back as given.
            Assert.Equal("нет такого ключа", L.T("нет такого ключа"));
            L.Set("es");
            Assert.Equal("Escanear", L.T("Сканировать"));
            L.Set("xx");
            // An unknown code falls back to ru.
            Assert.Equal("ru", L.Code);
            Assert.Equal("Сканировать", L.T("Сканировать"));
            // "auto" must resolve to one of the listed language codes.
            Assert.Contains(L.Languages, l => l.Code == L.Resolve("auto"));
        }
        finally { L.Set("ru"); }
    }

    [Fact]
    public void SettingsAreSavedAndReadBack()
    {
        using var host = new Host();
        // Clearing _current makes Current load again from the file under the host's LOCALAPPDATA.
        var field = typeof(Settings).GetField("_current", BindingFlags.NonPublic | BindingFlags.Static)!;
        field.SetValue(null, null);
        // No file exists yet, so the default of 300 is expected.
        Assert.Equal(300, Settings.Current.MinMB);
        Settings.Current.MinMB = 50; Settings.Current.Language = "es"; Settings.Current.ServiceModes["Svc"] = "Automatic";
        Settings.Current.Save();
        // Cleared again so the values asserted below come from disk, not from memory.
        field.SetValue(null, null);
        Assert.True(File.Exists(host.P(@"Users\user\AppData\Local\TelsaNix\settings.json")));
        Assert.Equal((50, "es", "Automatic"), (Settings.Current.MinMB, Settings.Current.Language, Settings.Current.ServiceModes["Svc"]));
        // Left cleared so later tests load their own settings.
        field.SetValue(null, null);
    }

    [Fact]
    public void MainWindowHasSevenPagesAndFollowsTheLanguage()
    {
        using var host = new Host();
        using var form = new MainForm();
        try
        {
            var ru = form.NavTitles();
            Assert.Equal(7, ru.Count);
            Assert.Equal("Очистка", ru[0]);
            L.Set("en"); form.Relocalize();
            Assert.Equal("Cleanup", form.NavTitles()[0]);
            // Every character below 1024 (U+0400, where Cyrillic begins) means no Russian text is
            // left in the titles.
            Assert.All(form.NavTitles(), t => Assert.True(t.All(c => c < 1024), t));
            L.Set("ru"); form.Relocalize();
            Assert.Equal(ru, form.NavTitles());
        }
        finally { L.Set("ru"); }
    }
}
