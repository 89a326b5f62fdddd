/*
 * Two tab pages share the Page base's Bar, Status, Say and RunBg, where RunBg gets a worker that
 * takes a cancellation token plus an action that runs when the worker finishes. The first page
 * scans the checked fixed drives for files at or above a size threshold. Found files go into a
 * locked buffer, and a 500 ms timer adds them to the list in batches; when the scan ends, the page
 * offers a file view or a folder-tree view, deletion and NTFS compression. The second page loads
 * startup entries, scheduled tasks or services, then enables, disables, deletes or opens them. A
 * service's start mode is saved to Settings.Current when it is disabled, so that enabling it can
 * restore that mode.
 */
using System.Diagnostics;

namespace GarleBex;

// ═══════════════ вкладка: крупные файлы (TreeSize) ═══════════════
public sealed class LargePage : Page
{
    public override string Title => L.T("Большие файлы");
    readonly Button _bScan, _bStop;
    readonly ListView _lv = UI.List(false, (L.T("Файл"), 260), (L.T("Размер"), 90), (L.T("Изменён"), 120), (L.T("Тип"), 200), (L.T("Папка"), 520));
    readonly FlowLayoutPanel _drives = new() { AutoSize = true, Margin = new Padding(0) };
    /// <summary>
    /// The saved MinMB is clamped to 1..1000000 before it is assigned, because setting Value
    /// outside Minimum/Maximum makes NumericUpDown throw.
    /// </summary>
    readonly NumericUpDown _min = new() { Minimum = 1, Maximum = 1000000, Value = Math.Clamp(Settings.Current.MinMB, 1, 1000000), Width = 80, Margin = new Padding(0, 5, 8, 0) };
    readonly CheckBox _onlyAnom = UI.Chk(L.T("только аномалии"), Settings.Current.OnlyAnomalies);
    readonly ComboBox _view = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230, Margin = new Padding(0, 5, 8, 0) };
    List<LargeFiles.DirStat> _dirs = [];
    readonly List<BigFile> _all = [];

    public LargePage()
    {
        foreach (var d in LargeFiles.FixedDrives())
        {
            string used;
            // If reading the drive sizes throws, the label falls back to the bare drive name.
            try { used = $"{d.Name.TrimEnd('\\')} {U.Bytes(d.TotalSize - d.TotalFreeSpace)}/{U.Bytes(d.TotalSize)}"; } catch { used = d.Name; }
            // When no drives are saved, only drives whose name starts with "C" are pre-checked;
            // otherwise exactly the saved drive names are checked.
            _drives.Controls.Add(UI.Chk(used, Settings.Current.Drives.Count > 0 ? Settings.Current.Drives.Contains(d.Name) : d.Name.StartsWith("C")));
            // The drive name kept in Tag is what Scan reads back as a scan root.
            _drives.Controls[^1].Tag = d.Name;
        }
        _bScan = UI.Btn(L.T("Сканировать"), (_, _) => Scan(), true);
        _bStop = UI.Btn(L.T("Стоп"), (_, _) => CancelWork());
        _bStop.Enabled = false;
        _onlyAnom.CheckedChanged += (_, _) => { Settings.Current.OnlyAnomalies = _onlyAnom.Checked; Fill(); };
        _view.Items.AddRange([L.T("Файлы ≥ порога"), L.T("Папки ≥ порога (дерево)")]);
        _view.SelectedIndex = 0;
        _view.SelectedIndexChanged += (_, _) => Fill();
        Bar.Controls.AddRange([_bScan, _bStop, _view, UI.Lbl(L.T("Диски:")), _drives, UI.Lbl(L.T("мин. размер, МБ:")), _min, _onlyAnom, Status]);
        _lv.Columns[1].Tag = "num"; _lv.Columns[2].Tag = "num";
        var cm = new ContextMenuStrip();
        cm.Items.Add(L.T("Открыть в Проводнике"), null, (_, _) => { if (SelPath() is { } p) U.OpenInExplorer(p); });
        cm.Items.Add(L.T("Удалить в Корзину"), null, (_, _) => Del(true));
        cm.Items.Add(L.T("Удалить безвозвратно"), null, (_, _) => Del(false));
        cm.Items.Add(L.T("Копировать путь"), null, (_, _) => { if (SelPath() is { } p) Clipboard.SetText(p); });
        // Compression is offered only when the first selected row is a DirStat, which happens only
        // in the folder view.
        cm.Items.Add(L.T("Сжать папку NTFS (LZX)…"), null, (_, _) => { if (_lv.SelectedItems.Count > 0 && _lv.SelectedItems[0].Tag is LargeFiles.DirStat d) CompactDir(d.Path); });
        _lv.ContextMenuStrip = cm;
        _lv.DoubleClick += (_, _) => { if (SelPath() is { } p) U.OpenInExplorer(p); };
        // Delete sends files to the Recycle Bin; Shift+Delete deletes them permanently.
        _lv.KeyDown += (_, e) => { if (e.KeyCode == Keys.Delete) Del(!e.Shift); };
        Controls.Add(_lv); Controls.Add(Bar);
    }

    /// <summary>
    /// Only file rows count, so in the folder view Sel is empty and Del does nothing.
    /// </summary>
    List<BigFile> Sel() => [.. _lv.SelectedItems.Cast<ListViewItem>().Select(i => i.Tag).OfType<BigFile>()];
    string? SelPath()
    {
        if (_lv.SelectedItems.Count == 0) return null;
        return _lv.SelectedItems[0].Tag is BigFile b ? b.Path : (_lv.SelectedItems[0].Tag as LargeFiles.DirStat)?.Path;
    }

    void Scan()
    {
        // Every control in _drives is cast to CheckBox and its Tag taken as the root path.
        var roots = _drives.Controls.Cast<CheckBox>().Where(c => c.Checked).Select(c => (string)c.Tag!).ToList();
        if (roots.Count == 0) { Say(L.T("Выберите диск")); return; }
        _all.Clear(); _dirs.Clear(); _lv.Items.Clear();
        _bScan.Enabled = false; _bStop.Enabled = true;
        Settings.Current.MinMB = (int)_min.Value; Settings.Current.Drives = roots; Settings.Current.Save();
        // Megabytes become bytes, e.g. 500 → 500·1024·1024 = 524,288,000.
        long min = (long)_min.Value * 1024 * 1024;
        var sw = Stopwatch.StartNew(); int n = 0;
        var pending = new List<BigFile>();
        // The per-file callback only appends to pending under its lock. Each tick swaps the buffer
        // out under that lock and calls Add outside it, so the list grows in batches rather than
        // once per file.
        var flush = new System.Windows.Forms.Timer { Interval = 500 };
        flush.Tick += (_, _) => { List<BigFile> part; lock (pending) { part = [.. pending]; pending.Clear(); } if (part.Count > 0) Add(part); };
        flush.Start();
        // Scan's return value replaces _dirs, the folder statistics that the tree view shows.
        RunBg(ct => _dirs = LargeFiles.Scan(roots, min, ct,
            b => { lock (pending) pending.Add(b); Interlocked.Increment(ref n); },
            s => Say(L.F("{0} файлов ≥ {1} · {2}", n, U.Bytes(min), s))),
            () =>
            {
                // The timer is stopped before the final drain so that no tick can run afterwards,
                // and the drain picks up files found after the last tick.
                flush.Stop(); flush.Dispose();
                List<BigFile> rest; lock (pending) { rest = [.. pending]; pending.Clear(); }
                if (rest.Count > 0) Add(rest);
                _bScan.Enabled = true; _bStop.Enabled = false;
                Say(L.F("{0} файлов ≥ {1}, всего {2}, аномалий {3}; папок ≥ порога {4} · {5:0.0} с",
                    _all.Count, U.Bytes(min), U.Bytes(_all.Sum(b => b.Size)), _all.Count(b => b.Anomaly), _dirs.Count, sw.Elapsed.TotalSeconds));
                // Fill rebuilds the list sorted by size, because Add appended rows in the order
                // they arrived.
                Fill();
            });
    }

    // добавка во время сканирования
    void Add(List<BigFile> list)
    {
        _all.AddRange(list);
        // In the folder view, batches are only collected; folder rows come from _dirs once the
        // scan ends.
        if (_view.SelectedIndex != 0) return;
        // A whole batch with no anomalies is skipped without touching the list while the filter is
        // on.
        if (_onlyAnom.Checked && !list.Any(b => b.Anomaly)) return;
        _lv.BeginUpdate();
        foreach (var b in list) { if (_onlyAnom.Checked && !b.Anomaly) continue; _lv.Items.Add(Item(b)); }
        _lv.EndUpdate();
    }

    ListViewItem Item(BigFile b)
    {
        var li = new ListViewItem(b.Name) { Tag = b };
        UI.Num(li, b.Size, U.Bytes(b.Size)); UI.Date(li, b.Modified); li.SubItems.Add(b.Tag); li.SubItems.Add(b.Dir);
        // Anomaly colouring takes precedence over the muted colour for system files.
        if (b.Anomaly) li.ForeColor = Palette.Current.Warn; else if (b.IsSystem) li.ForeColor = Palette.Current.Muted;
        return li;
    }

    void Fill()
    {
        _lv.BeginUpdate(); _lv.Items.Clear();
        if (_view.SelectedIndex == 0)
        {
            _lv.Columns[0].Text = L.T("Файл"); _lv.Columns[2].Text = L.T("Изменён"); _lv.Columns[3].Text = L.T("Тип"); _lv.Columns[4].Text = L.T("Папка");
            foreach (var b in _all.Where(b => !_onlyAnom.Checked || b.Anomaly).OrderByDescending(b => b.Size))
                _lv.Items.Add(Item(b));
        }
        else
        {
            _lv.Columns[0].Text = L.T("Папка (дерево)"); _lv.Columns[2].Text = L.T("Файлов"); _lv.Columns[3].Text = L.T("Уровень"); _lv.Columns[4].Text = L.T("Полный путь");
            foreach (var d in _dirs)
            {
                // Rows are indented four spaces per level below the first. For example, depth 3
                // gives 8 spaces plus the last path segment, while depth 1 shows the full path.
                var li = new ListViewItem(new string(' ', Math.Max(0, d.Depth - 1) * 4) + (d.Depth <= 1 ? d.Path : Path.GetFileName(d.Path))) { Tag = d };
                // In this view columns 2 and 3 hold the file count and depth, which is why their
                // headers are renamed above.
                UI.Num(li, d.Size, U.Bytes(d.Size)); UI.Num(li, d.Files, d.Files.ToString()); UI.Num(li, d.Depth, d.Depth.ToString()); li.SubItems.Add(d.Path);
                if (d.Depth <= 1) li.Font = new Font(_lv.Font, FontStyle.Bold);
                _lv.Items.Add(li);
            }
        }
        _lv.EndUpdate();
    }

    void CompactDir(string dir)
    {
        if (!UI.Confirm(this, L.F("Сжать {0} алгоритмом LZX (compact /c /exe:lzx /s)?\nФайлы остаются прозрачно доступны; экономия 20–60 % на коде/текстах, почти 0 на видео/архивах. Чтение чуть медленнее, запись в сжатые файлы снимает сжатие.", dir))) return;
        Say(L.T("compact.exe работает…"));
        RunBg(ct =>
        {
            var r = Tools.CompactDir(dir, "lzx", false, ct);
            // Only the exit code and the last four output lines of compact are logged.
            Log.W($"compact {dir}: exit {r.Code}\r\n{string.Join("\r\n", r.Out.Split('\n').TakeLast(4))}");
        }, () => Say(L.T("сжатие завершено — см. журнал")));
    }

    void Del(bool recycle)
    {
        // System files are silently left out, so a selection made only of system files does
        // nothing.
        var list = Sel().Where(b => !b.IsSystem).ToList();
        if (list.Count == 0) return;
        // The confirmation lists at most eight paths and adds an ellipsis when more were chosen.
        if (!UI.Confirm(this, L.F("{0} {1} файл(ов), {2}?\n\n", recycle ? L.T("Удалить в Корзину") : L.T("Удалить БЕЗВОЗВРАТНО"), list.Count, U.Bytes(list.Sum(b => b.Size))) + string.Join("\n", list.Take(8).Select(b => b.Path)) + (list.Count > 8 ? "\n…" : "")))
            return;
        int code = U.ShellDelete(list.Select(b => b.Path), recycle);
        Log.W(L.F("Удаление {0} файлов ({1}): код {2}", list.Count, U.Bytes(list.Sum(b => b.Size)), code));
        // The delete return code is only logged. Entries leave _all only when their file no longer
        // exists, so files that failed or were declined stay listed.
        foreach (var b in list) if (!File.Exists(b.Path)) _all.Remove(b);
        Fill();
    }
}

// ═══════════════ вкладка: автозагрузка (Autoruns) ═══════════════
public sealed class StartupPage : Page
{
    public override string Title => L.T("Автозагрузка");
    readonly ListView _lv = UI.List(false, (L.T("Имя"), 240), (L.T("Где"), 170), (L.T("Команда / путь"), 460), (L.T("Состояние"), 110), (L.T("Издатель"), 180), (L.T("Подробности"), 300));
    readonly ComboBox _mode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200, Margin = new Padding(0, 5, 8, 0) };
    readonly CheckBox _ms = UI.Chk(L.T("показывать Microsoft/Windows"), false);
    List<StartItem> _items = [];

    public StartupPage()
    {
        _mode.Items.AddRange([L.T("Автозагрузка (Run + папки)"), L.T("Задачи планировщика"), L.T("Службы")]);
        _mode.SelectedIndex = 0;
        _mode.SelectedIndexChanged += (_, _) => LoadItems();
        _ms.CheckedChanged += (_, _) => LoadItems();
        Bar.Controls.AddRange([_mode, UI.Btn(L.T("Обновить"), (_, _) => LoadItems(), true), UI.Btn(L.T("Отключить"), (_, _) => Toggle(false)),
            UI.Btn(L.T("Включить"), (_, _) => Toggle(true)), UI.Btn(L.T("Удалить"), (_, _) => Delete()),
            UI.Btn(L.T("Открыть расположение"), (_, _) => Open()), _ms, Status]);
        _lv.DoubleClick += (_, _) => Open();
        Controls.Add(_lv); Controls.Add(Bar);
        // The first load waits until the control's handle exists.
        HandleCreated += (_, _) => LoadItems();
    }
    StartItem? Cur => _lv.SelectedItems.Count > 0 ? _lv.SelectedItems[0].Tag as StartItem : null;

    void LoadItems()
    {
        // The mode and the checkbox are read on the UI side before the worker starts.
        int mode = _mode.SelectedIndex; bool ms = _ms.Checked;
        Say(L.T("Загрузка…"));
        RunBg(ct =>
        {
            // Modes map 0 → Run keys and folders, 1 → tasks, any other → services. Only tasks and
            // services take the Microsoft flag.
            var items = mode switch { 0 => Startup.Autoruns(), 1 => Startup.Tasks(ms), _ => Startup.Services(ms) };
            // Autoruns gets no flag, so Microsoft entries are filtered out here when the box is
            // unchecked.
            if (mode == 0 && !ms) items = items.Where(i => !i.Microsoft).ToList();
            // The result is stored in _items, which the completion action reads to build the rows.
            _items = items;
        }, () =>
        {
            _lv.BeginUpdate(); _lv.Items.Clear();
            foreach (var i in _items)
            {
                var li = new ListViewItem(i.Name) { Tag = i };
                // Tasks and services show their Location; other kinds show KindText.
                li.SubItems.Add(i.Kind == StartKind.Task ? i.Location : i.Kind == StartKind.Service ? i.Location : i.KindText);
                li.SubItems.Add(i.Command);
                li.SubItems.Add(i.Enabled ? L.T("включено") : L.T("отключено"));
                li.SubItems.Add(i.Publisher); li.SubItems.Add(i.Extra);
                if (!i.Enabled) li.ForeColor = Palette.Current.Muted;
                _lv.Items.Add(li);
            }
            _lv.EndUpdate();
            Say(L.F("{0} записей", _items.Count));
        });
    }

    void Toggle(bool on)
    {
        var sel = _lv.SelectedItems.Cast<ListViewItem>().Select(i => (StartItem)i.Tag!).ToList();
        if (sel.Count == 0) return;
        // Confirmation is asked only when disabling a selection that includes at least one
        // service.
        if (sel.Any(i => i.Kind == StartKind.Service) && !on &&
            !UI.Confirm(this, L.T("Отключить службу(ы)? Тип запуска станет «Отключена», служба будет остановлена:\n") + string.Join("\n", sel.Select(i => i.Name))))
            return;
        foreach (var i in sel)
        {
            // Each item is handled in its own try, so a failure is logged and the rest still run.
            try
            {
                if (i.Kind == StartKind.Service)
                {
                    if (!on)
                    {
                        // The text after the last '/' in Extra is taken as the current start mode;
                        // for example, an Extra of "x / Automatic" yields "Automatic".
                        var prev = i.Extra.Split('/').Last().Trim();
                        // An empty or "Disabled" mode is not stored, so an earlier saved mode is
                        // kept. Execution then falls through to SetEnabled(i, false).
                        if (prev.Length > 0 && prev != "Disabled") Settings.Current.ServiceModes[i.Name] = prev;
                        Settings.Current.Save();
                    }
                    else
                    {
                        // If no mode was saved, to stays null; the log then shows "Manual".
                        Settings.Current.ServiceModes.TryGetValue(i.Name, out var to);
                        Startup.SetServiceMode(i, to);
                        Log.W(L.F("Включено: служба {0} → {1}", i.Name, to ?? "Manual"));
                        // Enabled services skip the generic SetEnabled call below.
                        continue;
                    }
                }
                Startup.SetEnabled(i, on);
                Log.W(L.F("{0}: {1} {2}", on ? L.T("Включено") : L.T("Отключено"), i.KindText, i.Name));
            }
            catch (Exception ex) { Log.W(i.Name + ": " + ex.Message); }
        }
        // Reloading shows the state as it is after the changes, including items that failed.
        LoadItems();
    }

    void Delete()
    {
        var sel = _lv.SelectedItems.Cast<ListViewItem>().Select(i => (StartItem)i.Tag!).ToList();
        if (sel.Count == 0) return;
        if (!UI.Confirm(this, L.T("Удалить записи? Это необратимо (для папки Автозагрузка — в Корзину):\n") + string.Join("\n", sel.Select(i => i.KindText + ": " + i.Name))))
            return;
        foreach (var i in sel)
        {
            try { Startup.Delete(i); Log.W(L.F("Удалено: {0} {1}", i.KindText, i.Name)); }
            catch (Exception ex) { Log.W(i.Name + ": " + ex.Message); }
        }
        LoadItems();
    }

    void Open()
    {
        if (Cur is not { } i) return;
        // ServiceFolder and TaskHidden entries use Command directly as the path; other kinds
        // extract the executable path from the command line. An empty result opens nothing.
        string p = i.Kind is StartKind.ServiceFolder or StartKind.TaskHidden ? i.Command : Startup.ExePath(i.Command);
        if (p.Length > 0) U.OpenInExplorer(p);
    }
}
