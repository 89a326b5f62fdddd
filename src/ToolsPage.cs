/*
 * Builds a tabbed maintenance page that starts Windows disk-cleanup and repair tools and shows
 * what they report. The first tab streams DISM and SFC console output into a read-only text box.
 * Driver packages and Windows Installer files are listed in checkable views and deleted from the
 * checked rows. A fourth tab manages shadow-copy storage, hibernation, reserved storage,
 * CompactOS, the search index and the crash-dump setting. Slow work goes through RunBg as a work
 * delegate plus an optional completion delegate that refreshes the UI. Output from the work
 * delegate reaches controls only through Out, Log.W or BeginInvoke.
 */
using Microsoft.Win32;
using System.Windows.Forms;

namespace GarleBex;

public sealed class ToolsPage : Page
{
    public override string Title => L.T("Инструменты");
    /// <summary>
    /// The four tabs are added in a fixed order, and index 0 is the DISM output tab that several
    /// actions switch to.
    /// </summary>
    readonly TabControl _tabs;
    /// <summary>
    /// Shared console for every streamed command; Out appends to it from background work.
    /// </summary>
    readonly RichTextBox _out;
    readonly ListView _drv, _msi;
    readonly CheckBox _resetBase, _force;
    readonly Label _hib;
    readonly ListView _vss;
    readonly NumericUpDown _vssPct;
    readonly Label _res, _idx;
    readonly ComboBox _dump;

    public ToolsPage()
    {
        _tabs = new TabControl { Dock = DockStyle.Fill };

        // WordWrap is off so that wide tabular DISM and SFC output keeps its columns.
        _out = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, Font = new Font("Consolas", 9.5f), WordWrap = false };
        // Cells are filled in column order: Published, original file name, class, provider,
        // version, one cell from UI.Date, one from UI.Num for the size, then status.
        _drv = UI.List(true, ("INF", 110), (L.T("Оригинал"), 180), (L.T("Класс"), 130), (L.T("Поставщик"), 180), (L.T("Версия"), 120), (L.T("Дата"), 90), (L.T("Размер"), 90), (L.T("Статус"), 160));
        _msi = UI.List(true, (L.T("Файл"), 260), (L.T("Тип"), 90), (L.T("Размер"), 90), (L.T("Продукт (из SummaryInfo)"), 420));
        _resetBase = UI.Chk(L.T("/ResetBase (необратимо: нельзя будет удалить установленные обновления)"), false);
        _force = UI.Chk(L.T("/force (удалить даже если драйвер используется устройством)"), false);
        _hib = UI.Lbl("");
        _vss = UI.List(false, (L.T("Диск"), 60), (L.T("Занято"), 100), (L.T("Выделено"), 100), (L.T("Лимит"), 100), (L.T("Точек"), 60));
        // Percentage limit for shadow storage, from 1 to 50, passed as a whole number to VssLimit.
        _vssPct = new NumericUpDown { Minimum = 1, Maximum = 50, Value = 5, Width = 60, Margin = new Padding(0, 5, 8, 0) };
        _res = UI.Lbl("");
        _idx = UI.Lbl("");
        _dump = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Margin = new Padding(0, 5, 8, 0) };

        Controls.Add(_tabs);

        var t1 = new TabPage("WinSxS / DISM");
        var bar1 = UI.Bar();
        bar1.Controls.AddRange(new Control[] {
            UI.Btn(L.T("Анализ хранилища компонентов"), (_,_) => RunDism("/Cleanup-Image /AnalyzeComponentStore"), true),
            UI.Btn(L.T("Очистить WinSxS (StartComponentCleanup)"), (_,_) => { if (_resetBase.Checked && !UI.Confirm(this,
                L.T("ResetBase удаляет возможность отката любых установленных обновлений. Продолжить?"))) return; RunDism("/Cleanup-Image /StartComponentCleanup" + (_resetBase.Checked ? " /ResetBase" : "")); }),
            _resetBase,
            UI.Btn(L.T("Проверить целостность (ScanHealth)"), (_,_) => RunDism("/Cleanup-Image /ScanHealth")),
            UI.Btn(L.T("Восстановить (RestoreHealth)"), (_,_) => RunDism("/Cleanup-Image /RestoreHealth")),
            UI.Btn("SFC /scannow", (_,_) => RunProc("sfc.exe", "/scannow")),
            UI.Btn(L.T("Очистить вывод"), (_,_) => _out.Clear()), Status });
        // The fill control is added before its bar because WinForms docking lays out later-added
        // controls first, so the bar takes its edge and the output fills what is left.
        t1.Controls.Add(_out); t1.Controls.Add(bar1);
        _tabs.TabPages.Add(t1);

        var t2 = new TabPage(L.T("Драйверы (DriverStore)"));
        var bar2 = UI.Bar();
        bar2.Controls.AddRange(new Control[] {
            UI.Btn(L.T("Сканировать"), (_,_) => LoadDrivers(), true),
            UI.Btn(L.T("Отметить старые версии"), (_,_) => { foreach (ListViewItem it in _drv.Items) it.Checked = ((DriverPkg)it.Tag).Old; }),
            UI.Btn(L.T("Удалить отмеченные"), (_,_) => DelDrivers()),
            _force });
        // Column 6 holds the size cell written by UI.Num and is tagged "num" to mark it as
        // numeric.
        _drv.Columns[6].Tag = "num";
        _drv.DoubleClick += (_, _) => { if (_drv.SelectedItems.Count > 0 && _drv.SelectedItems[0].Tag is DriverPkg d) U.OpenInExplorer(d.Dir); };
        t2.Controls.Add(_drv); t2.Controls.Add(bar2);
        _tabs.TabPages.Add(t2);

        var t3 = new TabPage(L.T("Windows\\Installer (сироты MSI/MSP)"));
        var bar3 = UI.Bar();
        bar3.Controls.AddRange(new Control[] {
            UI.Btn(L.T("Сканировать"), (_,_) => LoadMsi(), true),
            UI.Btn(L.T("Отметить сирот"), (_,_) => { foreach (ListViewItem it in _msi.Items) it.Checked = it.Group?.Name == "orph"; }),
            UI.Btn(L.T("Удалить отмеченные"), (_,_) => DelMsi()),
            UI.Lbl(L.T("Сирота = файл в C:\\Windows\\Installer, на который не ссылается ни один установленный продукт/патч в реестре."), "muted") });
        _msi.Columns[2].Tag = "num";
        // The order of these two groups matters because LoadMsi picks them by index, with 0 for
        // orphans and 1 for used files.
        _msi.Groups.Add(new ListViewGroup("orph", L.T("Сироты (можно удалять)")));
        _msi.Groups.Add(new ListViewGroup("used", L.T("Используются установленными продуктами — не трогать")));
        _msi.DoubleClick += (_, _) => { if (_msi.SelectedItems.Count > 0 && _msi.SelectedItems[0].Tag is InstallerFile f) U.OpenInExplorer(f.Path); };
        t3.Controls.Add(_msi); t3.Controls.Add(bar3);
        _tabs.TabPages.Add(t3);

        var t4 = new TabPage(L.T("Прочее"));
        var outer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoScroll = true, Padding = new Padding(4) };
        // The shadow-copy list gets a fixed 200-pixel row, and the stack of other settings sizes
        // itself below it.
        outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 200));
        outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Columns 1 to 3 hold byte counts written through UI.Num; the point count in column 4 is
        // also written through UI.Num but is not tagged.
        _vss.Columns[1].Tag = "num"; _vss.Columns[2].Tag = "num"; _vss.Columns[3].Tag = "num";
        var vssCard = new Panel { Dock = DockStyle.Fill, Tag = "card" };
        var vssBar = UI.Bar();
        vssBar.Controls.AddRange(new Control[] {
            UI.Lbl(L.T("Точки восстановления (теневые копии VSS):")),
            UI.Btn(L.T("Обновить"), (_,_) => LoadVss(), true),
            UI.Btn(L.T("Оставить только последнюю"), (_,_) => DelVss(false)),
            UI.Btn(L.T("Удалить все на диске"), (_,_) => DelVss(true)),
            UI.Lbl(L.T("лимит, %:")), _vssPct,
            UI.Btn(L.T("Задать лимит"), (_,_) => VssLimit())
        });
        vssCard.Controls.Add(_vss); vssCard.Controls.Add(vssBar);
        outer.Controls.Add(vssCard, 0, 0);

        var stack = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(4, 8, 4, 4) };
        stack.Controls.Add(Row(_hib, UI.Btn(L.T("Отключить гибернацию (удалит hiberfil.sys)"), (_,_) => Hib("off")),
            UI.Btn(L.T("Уменьшенный hiberfil (только быстрый запуск)"), (_,_) => Hib("reduced")), UI.Btn(L.T("Полный"), (_,_) => Hib("full")), UI.Btn(L.T("Включить"), (_,_) => Hib("on"))));
        stack.Controls.Add(Row(_res, UI.Btn(L.T("Отключить зарезервированное хранилище (~7 ГБ)"), (_,_) => Reserved(false)), UI.Btn(L.T("Включить"), (_,_) => Reserved(true)),
            UI.Lbl(L.T("Переключается только когда нет ожидающих обновлений."), "muted")));
        stack.Controls.Add(Row(UI.Lbl(L.T("CompactOS (сжатие системных файлов, обычно −2…3 ГБ):")), UI.Btn(L.T("Состояние"), (_,_) => Compact("query")),
            UI.Btn(L.T("Включить"), (_,_) => Compact("always")), UI.Btn(L.T("Выключить"), (_,_) => Compact("never"))));
        stack.Controls.Add(Row(_idx, UI.Btn(L.T("Перестроить индекс поиска"), (_,_) => RebuildIndex()),
            UI.Lbl(L.T("Служба WSearch перезапускается, индекс строится заново в фоне."), "muted")));
        // The combo items follow the order of Tools.DumpKinds, so a selected index maps straight
        // back to that array in UpdMisc and ApplyDump.
        _dump.Items.AddRange(Tools.DumpKinds.Select(k => k.Label).ToArray());
        stack.Controls.Add(Row(UI.Lbl(L.T("Дамп памяти при BSOD:")), _dump, UI.Btn(L.T("Применить"), (_,_) => ApplyDump()),
            UI.Lbl(L.T("«малый» = 256 КБ Minidump вместо MEMORY.DMP размером с ОЗУ."), "muted")));
        outer.Controls.Add(stack, 0, 1);
        t4.Controls.Add(outer);
        _tabs.TabPages.Add(t4);

        // The first reads wait for the window handle because UpdMisc and Out call BeginInvoke,
        // which needs a handle.
        HandleCreated += (_, _) => { UpdHib(); UpdMisc(); LoadVss(); };
    }

    void UpdHib()
    {
        // A size of zero or less is read as no hiberfil.sys present.
        var sz = Tools.HiberfilSize();
        _hib.Text = sz > 0 ? "hiberfil.sys: " + U.Bytes(sz) : L.T("hiberfil.sys отсутствует (гибернация выключена)");
    }

    void UpdMisc()
    {
        _idx.Text = L.F("Индекс поиска Windows: {0}", U.Bytes(Tools.SearchIndexSize()));
        var kind = Tools.CrashDumpKind();
        // If the current value matches no entry, FindIndex returns -1 and Math.Max turns it into
        // 0, so the first dump kind is shown instead of leaving no selection.
        _dump.SelectedIndex = Math.Max(0, Array.FindIndex(Tools.DumpKinds, d => d.Value == kind));
        _res.Text = L.T("Зарезервированное хранилище: …");
        // The reserved-storage query runs in the work delegate, and its nullable result is
        // marshalled back: null shows "unknown", true shows "on" and false shows "off".
        RunBg(ct => { var r = Tools.ReservedStorage(ct); BeginInvoke(() => _res.Text = L.T("Зарезервированное хранилище: ") + (r == null ? L.T("неизвестно") : r.Value ? L.T("включено") : L.T("выключено"))); });
    }

    void Hib(string mode)
    {
        RunBg(ct => {
            // "reduced" and "full" have their own calls, and every other mode goes to Hibernate
            // with true only for "on", so "off" disables it. The label is refreshed by UpdHib
            // afterwards.
            U.ProcResult r = mode switch { "reduced" => Tools.HibernateReduced(ct), "full" => Tools.HibernateFull(ct), _ => Tools.Hibernate(mode == "on", ct) };
            Log.W($"powercfg /hibernate {mode}: {r.Code} {r.Out.Trim()} {r.Err.Trim()}");
        }, UpdHib);
    }

    void Reserved(bool on)
    {
        // Switches to the output tab so that the streamed text from SetReservedStorage is visible,
        // then reruns UpdMisc to show the new state.
        _tabs.SelectedIndex = 0;
        RunBg(ct => { var r = Tools.SetReservedStorage(on, ct, Out); Out($"[exit {r.Code}]"); }, UpdMisc);
    }

    void Compact(string mode)
    {
        // Only "always" asks for confirmation; "query" and "never" run at once.
        if (mode == "always" && !UI.Confirm(this, L.T("Включить CompactOS? Системные файлы сжимаются (XPRESS), освобождается 2–3 ГБ; на быстрых SSD/CPU разница в скорости незаметна. Отключается обратно той же кнопкой."))) return;
        _tabs.SelectedIndex = 0; Out("> compact /CompactOS:" + mode);
        RunBg(ct => { var r = Tools.CompactOs(mode, ct, Out); Out($"[exit {r.Code}]"); });
    }

    void RebuildIndex()
    {
        if (!UI.Confirm(this, L.T("Удалить базу индекса поиска и перестроить? Поиск в Проводнике/Пуске будет неполным, пока индекс не построится (минуты–часы)."))) return;
        // The rebuild result is written to the log, and UpdMisc then shows the new index size.
        RunBg(ct => Log.W(Tools.RebuildSearchIndex(ct)), UpdMisc);
    }

    void ApplyDump()
    {
        // SelectedIndex is always valid here because the combo is a drop-down list whose index
        // UpdMisc sets to at least 0.
        try { Tools.SetCrashDumpKind(Tools.DumpKinds[_dump.SelectedIndex].Value); Log.W($"CrashDumpEnabled = {Tools.DumpKinds[_dump.SelectedIndex].Value} ({Tools.DumpKinds[_dump.SelectedIndex].Label})"); }
        catch (Exception ex) { Log.W("CrashControl: " + ex.Message); }
    }

    void LoadVss()
    {
        // The list is replaced in the work delegate and read in the completion delegate, so the
        // code relies on the second running after the first finishes.
        var list = new List<Tools.ShadowVol>();
        RunBg(ct => list = Tools.Shadows(ct), () => {
            _vss.BeginUpdate(); _vss.Items.Clear();
            foreach (var s in list)
            {
                var it = new ListViewItem(s.Drive) { Tag = s };
                UI.Num(it, s.Used, U.Bytes(s.Used));
                UI.Num(it, s.Allocated, U.Bytes(s.Allocated));
                // A negative limit or one above 2^50 bytes (1125899906842624) is shown as no
                // limit; for example Max = -1 displays "без лимита" instead of a byte count.
                UI.Num(it, s.Max, s.Max < 0 || s.Max > (1L << 50) ? L.T("без лимита") : U.Bytes(s.Max));
                UI.Num(it, s.Count, s.Count.ToString());
                _vss.Items.Add(it);
            }
            _vss.EndUpdate();
            if (list.Count == 0) Log.W(L.T("VSS: теневых хранилищ нет (защита системы выключена?)"));
        });
    }

    /// <summary>
    /// Returns the drive of the first selected row, or null when nothing is selected or the row has
    /// no ShadowVol tag.
    /// </summary>
    string? VssDrive() => _vss.SelectedItems.Count > 0 && _vss.SelectedItems[0].Tag is Tools.ShadowVol s ? s.Drive : null;

    void DelVss(bool all)
    {
        var drv = VssDrive();
        if (drv == null) { Log.W(L.T("VSS: выберите диск в списке")); return; }
        if (!UI.Confirm(this, all ? L.F("Удалить ВСЕ точки восстановления на {0}?", drv) : L.F("Удалить все точки восстановления на {0}, кроме самой новой?", drv))) return;
        // With all = false the newest point is kept, as the prompt says. Line breaks in the tool
        // output are joined with " | " so that each result stays on one log line, and the list is
        // reloaded afterwards.
        RunBg(ct => Log.W("VSS " + drv + ": " + Tools.DeleteShadows(drv, all, ct).Replace("\r\n", " | ")), LoadVss);
    }

    void VssLimit()
    {
        var drv = VssDrive();
        if (drv == null) { Log.W(L.T("VSS: выберите диск в списке")); return; }
        // The value is read on the UI thread before the background call, so the work delegate
        // never touches the control.
        int pct = (int)_vssPct.Value;
        RunBg(ct => Log.W("VSS " + drv + ": " + Tools.ResizeShadowStorage(drv, pct, ct).Replace("\r\n", " | ")), LoadVss);
    }

    /// <summary>
    /// Messages sent before the handle exists are dropped, because BeginInvoke needs a handle to
    /// marshal the append onto the UI thread.
    /// </summary>
    void Out(string s) { if (IsHandleCreated) BeginInvoke(() => { _out.AppendText(s + "\r\n"); _out.ScrollToCaret(); }); }

    void RunDism(string args)
    {
        _tabs.SelectedIndex = 0; Out("> dism /Online " + args); Say(L.T("DISM работает…"));
        // The command is echoed first, and the completion delegate clears the status text once
        // DISM exits.
        RunBg(ct => { var r = Tools.Dism(args, ct, Out); Out($"[exit {r.Code}]"); }, () => Say(""));
    }

    void RunProc(string exe, string args)
    {
        _tabs.SelectedIndex = 0; Out("> " + exe + " " + args);
        RunBg(ct => { var r = U.Run(exe, args, ct, Out); Out($"[exit {r.Code}]"); });
    }

    // ---------------- Drivers ----------------
    void LoadDrivers()
    {
        Say("Get-WindowsDriver -Online…");
        List<DriverPkg> drv = new();
        // The scan result replaces the empty list only after the background call returns, and the
        // view is rebuilt from it in the completion step.
        RunBg(ct => { drv = Tools.Drivers(ct); }, () => {
            _drv.BeginUpdate(); _drv.Items.Clear();
            foreach (var d in drv)
            {
                var it = new ListViewItem(d.Published) { Tag = d };
                it.SubItems.Add(Path.GetFileName(d.Original)); it.SubItems.Add(d.Class); it.SubItems.Add(d.Provider);
                it.SubItems.Add(d.Version); UI.Date(it, d.Date); UI.Num(it, d.Size, d.Size >= 0 ? U.Bytes(d.Size) : "");
                // The status column shows "old version" first, and "boot-critical" appears only
                // for packages that are not old.
                it.SubItems.Add(d.Old ? L.T("старая версия (есть новее)") : d.BootCritical ? "boot-critical" : "");
                if (d.Old) it.ForeColor = Palette.Current.Warn;
                _drv.Items.Add(it);
            }
            // Unknown sizes are negative and shown blank, so Math.Max(0, Size) keeps them from
            // lowering the total; for example old sizes of 1000 and -1 add up to 1000.
            _drv.EndUpdate(); Say(L.F("{0} пакетов, старых версий {1} ({2})", drv.Count, drv.Count(d=>d.Old), U.Bytes(drv.Where(d=>d.Old).Sum(d=>Math.Max(0,d.Size)))));
        });
    }

    void DelDrivers()
    {
        // The checked packages and the force flag are captured on the UI thread before the
        // background loop starts, so later changes to the checkboxes do not affect the running
        // deletion.
        var sel = _drv.CheckedItems.Cast<ListViewItem>().Select(i => (DriverPkg)i.Tag!).ToList();
        if (sel.Count == 0) return;
        // A second prompt appears only if a checked package is not an old version, so deleting
        // only old versions needs a single confirmation.
        if (sel.Any(d => !d.Old) && !UI.Confirm(this, L.T("Среди отмеченных есть НЕ старые версии — это текущие драйверы устройств. Точно удалять?"))) return;
        if (!UI.Confirm(this, L.F("pnputil /delete-driver для {0} пакетов{1}?", sel.Count, _force.Checked ? L.T(" с /force") : ""))) return;
        bool force = _force.Checked;
        // Cancellation is checked between packages, so a package already being deleted finishes,
        // and after the loop LoadDrivers rescans the store.
        RunBg(ct => { foreach (var d in sel) { if (ct.IsCancellationRequested) return; var r = Tools.DeleteDriver(d, force, ct); Log.W($"{d.Published} ({Path.GetFileName(d.Original)}): exit {r.Code} {Last(r.Out)}"); } }, LoadDrivers);
    }

    /// <summary>
    /// Returns the last non-blank line of the output, or "" if there is none; for example
    /// "a\r\n\r\nDone.\r\n" gives "Done.".
    /// </summary>
    static string Last(string s) { var ln = s.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray(); return ln.Length > 0 ? ln[^1] : ""; }

    // ---------------- MSI ----------------
    void LoadMsi()
    {
        Say(L.T("Чтение реестра Installer…"));
        List<InstallerFile> orph = new(), used = new();
        // InstallerScan returns the orphan and used lists as a tuple, and both are captured for
        // the completion step.
        RunBg(ct => { var (a, b) = Tools.InstallerScan(ct); orph = a; used = b; }, () => {
            _msi.BeginUpdate(); _msi.Items.Clear();
            foreach (var f in orph)
            {
                var it = new ListViewItem(Path.GetFileName(f.Path)) { Tag = f, Group = _msi.Groups[0] };
                it.SubItems.Add(f.Kind); UI.Num(it, f.Size, U.Bytes(f.Size)); it.SubItems.Add(f.Product);
                it.ForeColor = Palette.Current.Warn; _msi.Items.Add(it);
            }
            foreach (var f in used)
            {
                var it = new ListViewItem(Path.GetFileName(f.Path)) { Tag = f, Group = _msi.Groups[1] };
                it.SubItems.Add(f.Kind); UI.Num(it, f.Size, U.Bytes(f.Size)); it.SubItems.Add(f.Product);
                it.ForeColor = Palette.Current.Muted; _msi.Items.Add(it);
            }
            // The status line shows the count and total bytes of each group, and the counts match
            // the rows in each group.
            _msi.EndUpdate(); Say(L.F("сирот {0} ({1}), используемых {2} ({3})", orph.Count, U.Bytes(orph.Sum(f=>f.Size)), used.Count, U.Bytes(used.Sum(f=>f.Size))));
        });
    }

    void DelMsi()
    {
        var sel = _msi.CheckedItems.Cast<ListViewItem>().Select(i => (InstallerFile)i.Tag!).ToList();
        if (sel.Count == 0) return;
        if (!UI.Confirm(this, L.F("Удалить {0} файл(ов) из Windows\\Installer ({1})?\nЕсли файл всё же нужен, установщик продукта попросит оригинальный дистрибутив при ремонте/удалении.", sel.Count, U.Bytes(sel.Sum(f=>f.Size))))) return;
        long freed = 0;
        // Deletions run one after another in the calling thread; only files that were deleted add
        // to freed, and each failure logs its Win32 message.
        foreach (var f in sel)
            if (U.DeleteFile(f.Path, out int err)) freed += f.Size; else Log.W(f.Path + ": " + U.Win32Msg(err));
        Log.W(L.F("Installer: освобождено {0}", U.Bytes(freed)));
        // Rescans so that deleted files disappear and the group totals are counted again.
        LoadMsi();
    }

    /// <summary>
    /// Puts the given controls on one line that does not wrap and sizes to fit, with a 6-pixel
    /// bottom margin to separate stacked rows.
    /// </summary>
    internal static FlowLayoutPanel Row(params Control[] cs) { var f = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 6) }; f.Controls.AddRange(cs); return f; }
}
