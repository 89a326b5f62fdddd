using System.Diagnostics;

namespace GarleBex;

/// <summary>Scans and cleans the rules of Rules.All().</summary>
public static class Cleaner
{
    /// <summary>
    /// Deleted and Failed count files (event logs count as files), and Freed adds the sizes
    /// recorded at scan time, not sizes measured after deleting.
    /// </summary>
    public sealed class Result { public int Deleted, Failed; public long Freed; public List<string> Errors = []; }

    // An event log's file: a "/" in the log name is written "%4".
    static string Evtx(string log) => Path.Combine(U.Env("%SystemRoot%"), "System32", "winevt", "Logs", log.Replace("/", "%4") + ".evtx");

    /// <summary>
    /// Rebuilds Files, Dirs and Roots from scratch. Scanned stays false if the scan was cancelled,
    /// so a partial list is never taken as complete.
    /// </summary>
    public static void Scan(Rule rule, CancellationToken ct)
    {
        // Without clearing, a rescan would add its hits on top of the previous run's.
        rule.Files.Clear(); rule.Dirs.Clear(); rule.Roots.Clear();
        var now = DateTime.UtcNow;
        bool Keep(string p) => !rule.ExcludeContains.Any(x => p.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0);
        // Only files at least MinAgeDays old are kept. For example, with MinAgeDays 1, a file
        // written 3 days ago is added and one written today is not.
        void Add(FileInfo f) { if (Keep(f.FullName) && (now - f.LastWriteTimeUtc).TotalDays >= rule.MinAgeDays) rule.Files.Add((f.FullName, f.Length)); }
        switch (rule.Kind)
        {
            // The recycle bin lists no files; its size comes from U.RecycleBinSize below.
            case RuleKind.RecycleBin: break;
            case RuleKind.EventLogs:
                // The Security log is never listed, so it is never cleared. A log whose .evtx file
                // does not exist is skipped.
                foreach (var log in U.Run("wevtutil.exe", "el", ct).Out.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()))
                    if (!log.Equals("Security", StringComparison.OrdinalIgnoreCase) && new FileInfo(Evtx(log)) is { Exists: true } f) rule.Files.Add((f.FullName, f.Length));
                break;
            default:
                // Distinct stops a path matched by two patterns from being counted and deleted
                // twice.
                foreach (var hit in rule.Patterns.SelectMany(U.Glob).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (ct.IsCancellationRequested) break;
                    if (File.Exists(hit)) { Add(new FileInfo(hit)); continue; }
                    // A Files rule takes only files; a folder with RequireSibling counts only beside a folder of that name.
                    if (rule.Kind == RuleKind.Files || rule.RequireSibling is { } sib && !Directory.Exists(Path.Combine(Path.GetDirectoryName(hit)!, sib))) continue;
                    // The matched folder is recorded so the empty-folder sweep keeps it even when
                    // it ends up empty.
                    rule.Roots.Add(hit);
                    var root = new DirectoryInfo(hit);
                    foreach (var f in root.EnumerateFiles(rule.FileMask, U.NoReparseRecursive)) { if (ct.IsCancellationRequested) break; Add(f); }
                    // Subfolders with their age in days, for the empty-folder sweep after cleaning.
                    foreach (var d in root.EnumerateDirectories("*", U.NoReparseRecursive))
                        if (Keep(d.FullName)) rule.Dirs.Add((d.FullName, (int)(now - d.LastWriteTimeUtc).TotalDays));
                }
                break;
        }
        rule.Size = rule.Kind == RuleKind.RecycleBin ? U.RecycleBinSize() : rule.Files.Sum(f => f.Size);
        rule.Count = rule.Files.Count;
        // A cancelled scan leaves Scanned false, and CleanPage.Clean then scans the rule again
        // before cleaning it.
        rule.Scanned = !ct.IsCancellationRequested;
    }

    public static Result Clean(Rule rule, CancellationToken ct)
    {
        var r = new Result();
        // Services stay stopped and processes stay killed only for the cleaning. The finally block
        // starts the services again even if deleting throws.
        foreach (var s in rule.StopServices) U.ServiceControl(s, false);
        foreach (var n in rule.KillProcesses)
            foreach (var p in Process.GetProcessesByName(n)) try { p.Kill(); p.WaitForExit(5000); } catch { } finally { p.Dispose(); }
        try
        {
            if (rule.Kind == RuleKind.RecycleBin)
            {
                int hr = U.EmptyRecycleBin();
                if (hr == 0) r.Freed = rule.Size; else { r.Failed++; r.Errors.Add(U.Win32Msg(hr)); }
            }
            else foreach (var (p, size) in rule.Files)
            {
                if (ct.IsCancellationRequested) break;
                string? err = null;
                if (rule.Kind == RuleKind.EventLogs)
                {
                    // Reverses Evtx: "%4" in the file name goes back to "/" in the log name.
                    var log = Path.GetFileNameWithoutExtension(p).Replace("%4", "/");
                    var pr = U.Run("wevtutil.exe", $"cl \"{log}\"", ct);
                    // A cleared log counts as deleted, and its scanned size counts as freed,
                    // although the file itself stays.
                    if (pr.Code != 0) err = log + ": " + (pr.Err + pr.Out).Trim();
                }
                else if (!U.DeleteFile(p, out int code)) err = p + ": " + U.Win32Msg(code);
                if (err == null) { r.Deleted++; r.Freed += size; } else { r.Failed++; r.Errors.Add(err); }
            }
            // Empty folders go deepest first (a child's path is longer than its parent's); a folder still
            // holding anything is refused by RemoveDir. Reparse points never enter Dirs.
            foreach (var d in rule.Dirs.Where(d => d.Days >= rule.MinAgeDays).Select(d => d.Dir).Distinct().Except(rule.Roots).OrderByDescending(d => d.Length))
                U.RemoveDir(d);
        }
        finally
        {
            foreach (var s in rule.StopServices) U.ServiceControl(s, true);
            // Explorer is started again only when this rule killed it.
            if (rule.KillProcesses.Contains("explorer", StringComparer.OrdinalIgnoreCase)) try { Process.Start("explorer.exe")?.Dispose(); } catch { }
        }
        return r;
    }
}

public sealed class CleanPage : Page
{
    public override string Title => L.T("Очистка");
    readonly ListView _lv = UI.List(true, (L.T("Категория"), 400), (L.T("Размер"), 90), (L.T("Файлов"), 70), (L.T("Риск"), 90), (L.T("Примечание"), 620));
    readonly Button _bScan, _bStop, _bClean;
    readonly List<Rule> _rules = Rules.All();

    public CleanPage()
    {
        _bScan = UI.Btn(L.T("Сканировать"), (_, _) => Scan(), true);
        _bStop = UI.Btn(L.T("Стоп"), (_, _) => CancelWork());
        _bStop.Enabled = false;
        _bClean = UI.Btn(L.T("Очистить отмеченное"), (_, _) => Clean());
        Bar.Controls.AddRange([_bScan, _bStop, _bClean,
            UI.Btn(L.T("Отметить по умолчанию"), (_, _) => { foreach (ListViewItem i in _lv.Items) i.Checked = ((Rule)i.Tag!).Default; }),
            UI.Btn(L.T("Снять всё"), (_, _) => { foreach (ListViewItem i in _lv.Items) i.Checked = false; }), Status]);
        _lv.Columns[1].Tag = "num"; _lv.Columns[2].Tag = "num";
        var groups = new Dictionary<string, ListViewGroup>();
        foreach (var r in _rules)
        {
            if (!groups.TryGetValue(r.Group, out var g)) _lv.Groups.Add(g = groups[r.Group] = new ListViewGroup(r.Group));
            var it = new ListViewItem(r.Name, g) { Tag = r, Checked = r.Default, ToolTipText = r.Note };
            // Empty placeholders for the size and count columns, filled in after a scan.
            UI.Num(it, 0, ""); UI.Num(it, 0, "");
            it.SubItems.Add(r.Risk switch { Risk.Safe => L.T("Безопасно"), Risk.Medium => L.T("Средний"), _ => L.T("Высокий") });
            it.SubItems.Add(r.Note);
            if (r.Risk != Risk.Safe) it.ForeColor = Palette.Current.Warn;
            _lv.Items.Add(it);
        }
        _lv.ItemChecked += (_, _) => Totals();
        Controls.Add(_lv); Controls.Add(Bar);
    }

    List<Rule> Checked() => [.. _lv.CheckedItems.Cast<ListViewItem>().Select(i => (Rule)i.Tag!)];

    void Totals() => Say(L.F("Найдено {0} в {1} файлах; отмечено {2}", U.Bytes(_rules.Sum(r => r.Size)), _rules.Sum(r => r.Count), U.Bytes(Checked().Sum(r => r.Size))));

    void Busy(bool on) { _bScan.Enabled = _bClean.Enabled = !on; _bStop.Enabled = on; }

    void Scan()
    {
        Busy(true);
        int n = 0;
        // Up to 4 rules are scanned at once. Interlocked is needed because the progress count is
        // bumped from several threads.
        RunBg(ct => Parallel.ForEach(_rules, new ParallelOptions { MaxDegreeOfParallelism = 4 },
            r => { Cleaner.Scan(r, ct); Say(L.F("Сканирование… {0} из {1}", Interlocked.Increment(ref n), _rules.Count)); }), () =>
        {
            _lv.BeginUpdate();
            foreach (ListViewItem it in _lv.Items)
            {
                var r = (Rule)it.Tag!;
                // A rule whose scan was cancelled shows blanks. Tag keeps the raw number, with
                // size and count both as long.
                it.SubItems[1].Text = r.Scanned ? U.Bytes(r.Size) : ""; it.SubItems[1].Tag = r.Size;
                it.SubItems[2].Text = r.Scanned ? r.Count.ToString() : ""; it.SubItems[2].Tag = (long)r.Count;
            }
            _lv.EndUpdate();
            Busy(false); Totals();
        });
    }

    void Clean()
    {
        var sel = Checked();
        // With nothing checked, no dialog is shown.
        if (sel.Count == 0) return;
        var risky = sel.Where(r => r.Risk != Risk.Safe).Select(r => r.Name).ToList();
        if (!UI.Confirm(this, L.F("Очистить {0} категорий ({1})?\n\n", sel.Count, U.Bytes(sel.Sum(r => r.Size))) + string.Join("\n", sel.Select(r => r.Name))
            + (risky.Count > 0 ? "\n\n" + L.F("Средний и высокий риск: {0}", string.Join(", ", risky)) : ""))) return;
        Busy(true);
        var res = new List<(Rule Rule, Cleaner.Result R)>();
        RunBg(ct =>
        {
            // Once cancelled, no further rule is started. The rule in progress stops at its own
            // checks.
            foreach (var r in sel.TakeWhile(_ => !ct.IsCancellationRequested))
            {
                Say(L.F("Очистка: {0}", r.Name));
                // A rule never scanned, or scanned only partly, is scanned first so Clean works on
                // a full file list.
                if (!r.Scanned) Cleaner.Scan(r, ct);
                res.Add((r, Cleaner.Clean(r, ct)));
            }
        }, () =>
        {
            using (var report = new ReportForm(L.T("Очистка — результат"), L.F("Освобождено {0}: удалено {1}, не удалось {2}", U.Bytes(res.Sum(x => x.R.Freed)), res.Sum(x => x.R.Deleted), res.Sum(x => x.R.Failed)),
                res.Select(x => (x.Rule.Name, L.F("{0}: удалено {1}, не удалось {2}", U.Bytes(x.R.Freed), x.R.Deleted, x.R.Failed), string.Join("; ", x.R.Errors.Take(3)))))) report.ShowDialog(this);
            // Rescans so the list shows what is left.
            Scan();
        });
    }
}
