/*
 * A page that lists Store app packages for all users and removes the checked ones. Loading runs
 * Appx.List in the background, then fills the list view in a completion callback. Removal takes
 * the checked rows and confirms them with the user. It then calls Appx.Remove for each package in
 * the background and reloads the list afterwards.
 */
using Microsoft.Win32;

namespace GarleBex;

// ============================================================ AppxPage
public sealed class AppxPage : Page
{
    private readonly Button _bDel;
    public override string Title => L.T("Приложения Store");
    private readonly ListView _lv = UI.List(true,
        (L.T("Пакет"), 320), (L.T("Размер"), 90), (L.T("Версия"), 110), (L.T("Издатель"), 220),
        (L.T("Рекомендация"), 220), (L.T("Примечание"), 200));
    /// <summary>
    /// Replaced as a whole by the background load, and read by the completion callback that builds
    /// the rows.
    /// </summary>
    private List<AppxItem> _items = [];
    public AppxPage()
    {
        _bDel = UI.Btn(L.T("Удалить отмеченные"), (_, _) => Remove());
        Bar.Controls.AddRange([
            UI.Btn(L.T("Обновить"), (_, _) => LoadApps(), true),
            UI.Btn(L.T("Отметить рекомендуемые"), (_, _) =>
            { foreach (ListViewItem it in _lv.Items) it.Checked = ((AppxItem)it.Tag!).Recommend.Length > 0; }),
            UI.Btn(L.T("Снять всё"), (_, _) => { foreach (ListViewItem it in _lv.Items) it.Checked = false; }),
            _bDel, Status]);
        _lv.Columns[1].Tag = "num";
        _lv.DoubleClick += (_, _) => { if (_lv.SelectedItems.Count > 0 && _lv.SelectedItems[0].Tag is AppxItem a && a.Location.Length > 0) U.OpenInExplorer(a.Location); };
        Controls.Add(_lv); Controls.Add(Bar);
        // The first load starts when the control's handle is created, not in the constructor.
        HandleCreated += (_, _) => LoadApps();
    }
    private void LoadApps()
    {
        Say("Get-AppxPackage -AllUsers…");
        RunBg(ct => { _items = Appx.List(ct); }, () =>
        {
            _lv.BeginUpdate(); _lv.Items.Clear();
            foreach (var a in _items)
            {
                var it = new ListViewItem(a.Name) { Tag = a };
                // A negative size leaves the cell text empty. For example, a size of -1 shows "".
                UI.Num(it, a.Size, a.Size >= 0 ? U.Bytes(a.Size) : "");
                it.SubItems.Add(a.Version); it.SubItems.Add(a.Publisher);
                it.SubItems.Add(a.Recommend.Length > 0 ? L.T("удалить: ") + a.Recommend : "");
                it.SubItems.Add((a.NonRemovable ? L.T("неудаляемое ") : "") + (a.Provisioned ? L.T("предустановлено для новых пользователей") : ""));
                // A recommendation takes priority over non-removable, so a row with both gets the
                // warning colour.
                if (a.Recommend.Length > 0) it.ForeColor = Palette.Current.Warn;
                else if (a.NonRemovable) it.ForeColor = Palette.Current.Muted;
                _lv.Items.Add(it);
            }
            _lv.EndUpdate();
            Say(L.F("{0} пакетов, рекомендовано к удалению {1}", _items.Count, _items.Count(a => a.Recommend.Length > 0)));
        });
    }
    private void Remove()
    {
        // Checked non-removable packages are dropped silently. If only those were checked, the
        // method returns without asking.
        var sel = _lv.CheckedItems.Cast<ListViewItem>().Select(i => (AppxItem)i.Tag!).Where(a => !a.NonRemovable).ToList();
        if (sel.Count == 0) return;
        if (!UI.Confirm(this, L.F("Удалить {0} пакет(ов) для всех пользователей (и из предустановки)?\n\n", sel.Count)
               + string.Join("\n", sel.Select(a => a.Name)))) return;
        _bDel.Enabled = false;
        // When the job completes, the button is re-enabled and the list is reloaded to show what
        // is left.
        RunBg(ct =>
        {
            foreach (var a in sel)
            {
                // Cancellation is checked before each package, so packages already handled stay
                // removed.
                if (ct.IsCancellationRequested) return;
                Say(L.F("Удаление {0}…", a.Name));
                // Line breaks are replaced with " | " so each package's result becomes a single
                // log line.
                Log.W(a.Name + ": " + Appx.Remove(a, ct).Replace("\r\n", " | "));
            }
        }, () => { _bDel.Enabled = true; LoadApps(); });
    }
}
