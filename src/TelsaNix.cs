/*
 * Windows Forms screens of a disk tool: a modal result table, a page for stale program folders, a
 * page for duplicate files, and the process entry point. Both pages follow the same cycle. Scan
 * hands work to RunBg, then rebuilds a checkable ListView whose item Tags carry the scanned
 * records. Delete collects the checked records and passes their paths to U.ShellDelete. It then
 * checks the disk for each path and reports the outcome in a ReportForm. Main prepares encodings,
 * privileges and language, gives the command line first claim, and only then opens the main
 * window.
 */
using System.CodeDom.Compiler;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Diagnostics.CodeAnalysis;

namespace GarleBex;

/// <summary>
/// Read-only dialog that shows one summary line above a three-column table built from (category,
/// result, details) tuples; the rows are enumerated once, in the constructor.
/// </summary>
public sealed class ReportForm : Form
{
	public ReportForm(string title, string summary, IEnumerable<(string, string, string)> rows)
	{
		Text = title; ClientSize = new Size(860, 520); StartPosition = FormStartPosition.CenterParent;
		MinimizeBox = false; ShowInTaskbar = false;
		var head = new Label { Dock = DockStyle.Top, Height = 44, Text = summary, Font = new Font("Segoe UI", 11, FontStyle.Bold), Padding = new Padding(10, 10, 10, 0), Tag = "accent" };
		var lv = UI.List(false, (L.T("Категория"), 330), (L.T("Результат"), 220), (L.T("Подробности"), 290));
		foreach (var (cat, res, det) in rows)
		{
			var it = new ListViewItem(cat);
			it.SubItems.Add(res);
			it.SubItems.Add(det);
			// The tooltip repeats the details column, so text cut off in the 290-pixel column can
			// still be read in full.
			it.ToolTipText = det;
			lv.Items.Add(it);
		}
		var c = new Button { Text = L.T("Закрыть"), DialogResult = DialogResult.OK, Dock = DockStyle.Bottom, Height = 36 };
		// Adding the list first puts it last in docking order, so the docked heading and the Close
		// button claim their edges before it.
		Controls.Add(lv);
		Controls.Add(head);
		Controls.Add(c);
		// One button is both Accept and Cancel, so Enter, Escape and a click all close the dialog
		// with DialogResult.OK.
		AcceptButton = c;
		CancelButton = c;
		Load += (_, _) => Palette.Current.Apply(this);
	}
}

public sealed class LeftoversPage : Page
{
	public override string Title => L.T("Остатки программ");
	readonly ListView _lv = UI.List(true, (L.T("Папка"), 300), (L.T("Где"), 160), (L.T("Размер"), 90), (L.T("Файлов"), 70), (L.T("Изменена"), 120), (L.T("Признаки"), 520));
	/// <summary>
	/// Age threshold in days, from 7 to 3650, default 180; Scan passes it to Leftovers.Scan.
	/// </summary>
	readonly NumericUpDown _days = new() { Minimum = 7, Maximum = 3650, Value = 180, Width = 70, Margin = new Padding(0, 5, 8, 0) };
	readonly Button _bDel;
	List<Leftover> _items = [];
	public LeftoversPage()
	{
		_bDel = UI.Btn(L.T("Удалить отмеченные в Корзину"), (_, _) => Delete());
		Bar.Controls.AddRange([
			UI.Btn(L.T("Сканировать"), (_, _) => Scan(), true),
			UI.Lbl(L.T("считать остатком, если не менялась дней:")), _days,
			UI.Btn(L.T("Отметить вероятные остатки"), (_, _) => { foreach (ListViewItem i in _lv.Items) i.Checked = ((Leftover)i.Tag!).Candidate; }),
			UI.Btn(L.T("Снять всё"), (_, _) => { foreach (ListViewItem i in _lv.Items) i.Checked = false; }),
			_bDel, Status,
		]);
		var note = new Label
		{
			Dock = DockStyle.Top,
			AutoSize = false,
			Height = 40,
			Padding = new Padding(8, 0, 8, 4),
			Tag = "muted",
			Text = L.T("Эвристика: папка в AppData / ProgramData / Program Files, на которую не ссылаются ни «Программы и компоненты», ни службы, задачи, автозагрузка, ярлыки или запущенные процессы, и которая давно не менялась. ") +
				L.T("Android SDK, .gradle, NuGet, Python, Hermes, драйверы и всё от Microsoft не показываются. Удаление только в Корзину. Двойной клик — открыть папку.")
		};
		// Marks the size, file-count and date columns as numeric, matching the UI.Num and UI.Date
		// cells filled in Scan.
		_lv.Columns[2].Tag = "num";
		_lv.Columns[3].Tag = "num";
		_lv.Columns[4].Tag = "num";
		_lv.DoubleClick += (_, _) => { if (_lv.SelectedItems.Count > 0 && _lv.SelectedItems[0].Tag is Leftover l) U.OpenInExplorer(l.Path); };
		Controls.Add(_lv);
		Controls.Add(note);
		Controls.Add(Bar);
	}
	void Scan()
	{
		// Read once when the scan starts, so the background delegate gets a plain int rather than
		// touching the control.
		int days = (int)_days.Value;
		Say(L.T("Сканирование…"));
		RunBg(ct => _items = Leftovers.Scan(days, ct, Say), () =>
		{
			_lv.BeginUpdate();
			_lv.Items.Clear();
			foreach (var l in _items)
			{
				var it = new ListViewItem(Path.GetFileName(l.Path)) { Tag = l, ToolTipText = l.Path };
				it.SubItems.Add(l.Area);
				UI.Num(it, l.Size, U.Bytes(l.Size));
				UI.Num(it, l.Files, l.Files + (l.HasExe ? " (.exe)" : ""));
				UI.Date(it, l.LastWrite);
				it.SubItems.Add(l.Reason);
				// Three colours: candidates in the warning colour, unreferenced folders that are
				// not candidates in normal text, all others muted.
				it.ForeColor = l.Candidate ? Palette.Current.Warn : l.Unreferenced ? Palette.Current.Text : Palette.Current.Muted;
				_lv.Items.Add(it);
			}
			_lv.EndUpdate();
			// Only candidates count toward the "likely leftovers" number and byte total; the first
			// number counts every folder found.
			Say(L.F("{0} папок; вероятных остатков {1} ({2})", _items.Count, _items.Count(x => x.Candidate), U.Bytes(_items.Where(x => x.Candidate).Sum(x => x.Size))));
		});
	}
	void Delete()
	{
		var sel = _lv.CheckedItems.Cast<ListViewItem>().Select(i => (Leftover)i.Tag!).ToList();
		if (sel.Count == 0) return;
		// The prompt lists at most 12 paths; with 15 selected it shows 12 lines and then "…".
		if (!UI.Confirm(this, L.F("Отправить в Корзину {0} папок ({1})?\n\n", sel.Count, U.Bytes(sel.Sum(x => x.Size))) + string.Join("\n", sel.Take(12).Select(x => x.Path)) + (sel.Count > 12 ? "\n…" : ""))) return;
		int code = U.ShellDelete(sel.Select(x => x.Path), true);
		// Success is decided by whether each folder still exists after the call, not by the
		// returned code, which is only appended to the summary when non-zero.
		var sent = sel.Where(x => !Directory.Exists(x.Path)).ToList();
		using (var report = new ReportForm(L.T("Остатки программ — результат"), L.F("В Корзину отправлено {0} из {1} папок, {2}", sent.Count, sel.Count, U.Bytes(sent.Sum(x => x.Size))) + (code != 0 ? L.F(" (код оболочки {0})", code) : ""), sel.Select(x => (x.Path, Directory.Exists(x.Path) ? L.T("не удалена") : L.T("в Корзине"), U.Bytes(x.Size))))) report.ShowDialog(this);
		// A full rescan follows, so the list and candidate flags match the disk after partial
		// failures.
		Scan();
	}
}

public sealed class DuplicatesPage : Page
{
	public override string Title => L.T("Дубликаты");
	readonly ListView _lv = UI.List(true, (L.T("Файл"), 260), (L.T("Размер"), 90), (L.T("Создан"), 120), (L.T("Изменён"), 120), (L.T("Папка"), 560));
	readonly FlowLayoutPanel _drives = new() { AutoSize = true, Margin = new Padding(0) };
	/// <summary>
	/// Minimum size in MB; 0 lets files of any size through.
	/// </summary>
	readonly NumericUpDown _min = new() { Minimum = 0, Maximum = 1000000, Value = 1, Width = 70, Margin = new Padding(0, 5, 8, 0) };
	readonly CheckBox _created = UI.Chk(L.T("учитывать время создания"), true), _content = UI.Chk(L.T("сверять содержимое (медленнее)"), false), _sys = UI.Chk(L.T("включая Windows и Program Files"), false);
	readonly Button _bScan, _bStop, _bDel;
	readonly List<string> _extra = [];
	List<List<DupFile>> _groups = [];
	public DuplicatesPage()
	{
		foreach (var d in LargeFiles.FixedDrives())
		{
			// Only drives whose name starts with "C" start checked. The Tag keeps the full root
			// such as "C:\", while the label drops the trailing backslash.
			var cb = UI.Chk(d.Name.TrimEnd('\\'), d.Name.StartsWith("C"));
			cb.Tag = d.Name;
			_drives.Controls.Add(cb);
		}
		_bScan = UI.Btn(L.T("Сканировать"), (_, _) => Scan(), true);
		_bStop = UI.Btn(L.T("Стоп"), (_, _) => CancelWork());
		_bStop.Enabled = false;
		_bDel = UI.Btn(L.T("Удалить отмеченные в Корзину"), (_, _) => Delete());
		Bar.Controls.AddRange([
			_bScan, _bStop, UI.Lbl(L.T("Диски:")), _drives,
			UI.Btn(L.T("Папка…"), (_, _) => AddFolder()), UI.Lbl(L.T("мин. размер, МБ:")), _min, _created, _content, _sys,
			UI.Btn(L.T("Отметить копии (оставить первую в группе)"), (_, _) => MarkCopies()),
			UI.Btn(L.T("Снять всё"), (_, _) => { foreach (ListViewItem i in _lv.Items) i.Checked = false; }),
			_bDel, Status,
		]);
		var note = new Label
		{
			Dock = DockStyle.Top,
			AutoSize = false,
			Height = 40,
			Padding = new Padding(8, 0, 8, 4),
			Tag = "muted",
			Text = L.T(
				"Дубликат = совпадают имя, размер байт в байт, время изменения и (по умолчанию) время создания. Копия, сделанная Проводником, получает новое время создания — для её поиска снимите галочку «учитывать время создания». ") +
				L.T("Жёсткие ссылки (один файл под несколькими именами) не считаются копиями. Windows и Program Files по умолчанию не сканируются. В каждой группе первая по пути строка — оригинал, остальные — копии.")
		};
		_lv.Columns[1].Tag = "num";
		_lv.Columns[2].Tag = "num";
		_lv.Columns[3].Tag = "num";
		_lv.DoubleClick += (_, _) => { if (_lv.SelectedItems.Count > 0 && _lv.SelectedItems[0].Tag is DupFile f) U.OpenInExplorer(f.Path); };
		Controls.Add(_lv);
		Controls.Add(note);
		Controls.Add(Bar);
	}
	void AddFolder()
	{
		using var d = new FolderBrowserDialog { Description = L.T("Папка для поиска дубликатов") };
		if (d.ShowDialog(this) == DialogResult.OK)
		{
			_extra.Add(d.SelectedPath);
			var cb = UI.Chk(d.SelectedPath, true);
			cb.Tag = d.SelectedPath;
			_drives.Controls.Add(cb);
		}
	}
	void Scan()
	{
		// Roots come from the checkbox Tags, so folders added through AddFolder are scanned only
		// while their box stays checked.
		var roots = _drives.Controls.Cast<CheckBox>().Where(c => c.Checked).Select(c => (string)c.Tag!).ToList();
		if (roots.Count == 0) { Say(L.T("Выберите диск или папку")); return; }
		// Cast to long before multiplying; 1 MB becomes 1,048,576 bytes, and the maximum of
		// 1,000,000 MB stays within range.
		long min = (long)_min.Value * 1024 * 1024;
		bool cr = _created.Checked, vc = _content.Checked, sy = _sys.Checked;
		_bScan.Enabled = false;
		_bStop.Enabled = true;
		_lv.Items.Clear();
		_lv.Groups.Clear();
		var sw = Stopwatch.StartNew();
		RunBg(ct => _groups = Duplicates.Scan(roots, min, cr, vc, sy, ct, Say), () =>
		{
			_bScan.Enabled = true;
			_bStop.Enabled = false;
			_lv.BeginUpdate();
			// At most 2000 groups are drawn; the status line flags the cut-off, while its totals
			// still cover every group.
			foreach (var g in _groups.Take(2000))
			{
				// The header shows size times (count − 1) as the surplus: three copies of a 10 MB
				// file report 20 MB.
				var grp = new ListViewGroup(L.F("{0} — {1} × {2} (лишние копии: {3})", g[0].Path.Split('\\').Last(), U.Bytes(g[0].Size), g.Count, U.Bytes(g[0].Size * (g.Count - 1))));
				_lv.Groups.Add(grp);
				foreach (var f in g)
				{
					var it = new ListViewItem(Path.GetFileName(f.Path)) { Tag = f, Group = grp };
					UI.Num(it, f.Size, U.Bytes(f.Size));
					UI.Date(it, f.Created);
					UI.Date(it, f.Modified);
					it.SubItems.Add(Path.GetDirectoryName(f.Path) ?? "");
					_lv.Items.Add(it);
				}
			}
			_lv.EndUpdate();
			long waste = _groups.Sum(g => g[0].Size * (g.Count - 1));
			Say(L.F("групп {0}, лишних копий {1} на {2} · {3:0.0} с", _groups.Count, _groups.Sum(g => g.Count - 1), U.Bytes(waste), sw.Elapsed.TotalSeconds) + (_groups.Count > 2000 ? L.T(" (показаны первые 2000 групп)") : ""));
		});
	}
	/// <summary>
	/// Works in list order: HashSet.Add succeeds only for the first item seen with a given Group
	/// number, so that item stays unchecked and every later one in the group is checked.
	/// </summary>
	void MarkCopies()
	{
		_lv.BeginUpdate();
		var kept = new HashSet<int>();
		foreach (ListViewItem i in _lv.Items)
		{
			var f = (DupFile)i.Tag!;
			i.Checked = !kept.Add(f.Group);
		}
		_lv.EndUpdate();
	}
	void Delete()
	{
		var sel = _lv.CheckedItems.Cast<ListViewItem>().Select(i => (DupFile)i.Tag!).ToList();
		if (sel.Count == 0) return;
		// A group whose every member is checked would leave no copy behind, so it triggers an
		// extra confirmation before the usual one.
		var all = _groups.Where(g => g.All(f => sel.Contains(f))).ToList();
		if (all.Count > 0 && !UI.Confirm(this, L.F("В {0} группах отмечены ВСЕ копии — после удаления файла не останется нигде. Продолжить?", all.Count))) return;
		if (!UI.Confirm(this, L.F("Отправить в Корзину {0} файлов ({1})?", sel.Count, U.Bytes(sel.Sum(f => f.Size))))) return;
		int code = U.ShellDelete(sel.Select(f => f.Path), true);
		var deleted = sel.Where(f => !File.Exists(f.Path)).ToList();
		using (var report = new ReportForm(L.T("Дубликаты — результат"), L.F("В Корзину отправлено {0} из {1} файлов, {2}", deleted.Count, sel.Count, U.Bytes(deleted.Sum(f => f.Size))) + (code != 0 ? L.F(" (код оболочки {0})", code) : ""), sel.Select(f => (f.Path, File.Exists(f.Path) ? L.T("не удалён") : L.T("в Корзине"), U.Bytes(f.Size))))) report.ShowDialog(this);
		// Files that are gone are pruned from their groups, and groups left with fewer than two
		// members are dropped, so _groups only holds real duplicates.
		foreach (var g in _groups) g.RemoveAll(f => !File.Exists(f.Path));
		_groups = _groups.Where(g => g.Count > 1).ToList();
		_lv.BeginUpdate();
		// Iterates a snapshot, because removing from Items while enumerating it directly would
		// invalidate the enumerator.
		foreach (ListViewItem i in _lv.Items.Cast<ListViewItem>().ToList())
			if (!File.Exists(((DupFile)i.Tag!).Path)) _lv.Items.Remove(i);
		_lv.EndUpdate();
	}
}

static class Program
{
	/// <summary>
	/// Windows Forms and its shell dialogs, such as FolderBrowserDialog, need a single-threaded
	/// apartment on the main thread.
	/// </summary>
	[STAThread]
	static void Main(string[] args)
	{
		// .NET Core exposes legacy code pages only after this provider is registered.
		Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		U.EnablePrivileges();
		L.Set(Settings.Current.Language);
		// When the command line is handled the process returns here, before the crash handlers are
		// installed and before any window exists.
		if (Cli.TryRun(args)) return;
		AppDomain.CurrentDomain.UnhandledException += (_, e) => Crash(e.ExceptionObject as Exception);
		Application.ThreadException += (_, e) => Crash(e.Exception);
		// CatchException sends UI-thread exceptions to ThreadException instead of ending the
		// process at once.
		Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
		ApplicationConfiguration.Initialize();
		Application.Run(new MainForm());
	}
	/// <summary>
	/// Appends a timestamped entry to crash.log under LocalApplicationData\TelsaNix, then shows the
	/// exception text; a null exception shows "unknown".
	/// </summary>
	static void Crash(Exception? ex)
	{
		try
		{
			string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelsaNix");
			Directory.CreateDirectory(dir);
			File.AppendAllText(Path.Combine(dir, "crash.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {ex}\r\n\r\n");
		}
		catch { }
		try { MessageBox.Show(ex?.ToString() ?? "unknown", L.T("TelsaNix — ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error); } catch { }
	}
}
