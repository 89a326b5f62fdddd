/*
 * Builds WinForms controls with shared spacing and sizing, and adds click-to-sort to list views.
 * List creates a details-view ListView, applies the dark Explorer theme when the palette is dark,
 * and registers a Sorter for it. SortBy updates that sorter's column and direction, sorts once,
 * detaches the comparer so items added later are not re-sorted automatically, and sets the header
 * arrow through raw header messages. Num and Date put typed Tags on subitems so the sorter
 * compares values instead of display text.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace GarleBex;

static class UI
{
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)] static extern int SetWindowTheme(nint hwnd, string app, string? sub);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern nint SendMessage(nint h, int msg, nint w, nint l);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern nint SendMessage(nint h, int msg, nint w, ref HDITEM l);
    /// <summary>
    /// The full header-item layout is declared so its size matches what the header control reads.
    /// Only mask and fmt are used here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct HDITEM { public uint mask; public int cxy; public nint pszText, hbm; public int cchTextMax, fmt; public nint lParam; public int iImage, iOrder; public uint type; public nint pvFilter; public uint state; }

    public static Button Btn(string text, EventHandler onClick, bool accent = false, int w = 0)
    {
        var b = new Button
        {
            Text = text, AutoSize = true, Padding = new Padding(10, 4, 10, 4),
            Margin = new Padding(0, 0, 8, 0), MinimumSize = new Size(w, 32), Tag = accent ? "accent" : null
        };
        b.Click += onClick;
        return b;
    }

    public static Label Lbl(string text, string? tag = null)
        => new() { Text = text, AutoSize = true, Tag = tag, Margin = new Padding(0, 8, 12, 0) };

    public static CheckBox Chk(string text, bool on = false)
        => new() { Text = text, AutoSize = true, Checked = on, Margin = new Padding(0, 7, 12, 0) };

    public static FlowLayoutPanel Bar()
        => new() { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.LeftToRight,
                   WrapContents = true, Padding = new Padding(8, 8, 8, 4) };

    public static ListView List(bool checks, params (string Text, int Width)[] cols)
    {
        var lv = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            CheckBoxes = checks,
            HideSelection = false,
            MultiSelect = true,
            ShowItemToolTips = true,
        };
        foreach (var (t, w) in cols) lv.Columns.Add(t, w);
        // The theme is applied on HandleCreated because the native handle does not exist before
        // then. Palette.Current is read at that moment, not when List is called.
        lv.HandleCreated += (_, _) => { if (Palette.Current.Dark) SetWindowTheme(lv.Handle, "DarkMode_Explorer", null); };
        Sortable(lv);
        return lv;
    }

    /// <summary>
    /// Entries in this weak table do not keep a list alive, so each sorter is released together
    /// with its ListView.
    /// </summary>
    private static readonly ConditionalWeakTable<ListView, Sorter> Sorters = new();

    // Clickable columns on any list: numbers sort by Tag(long), dates by Tag(DateTime),
    // names alphabetically.
    public sealed class Sorter : System.Collections.IComparer
    {
        public int Col = -1;
        public bool Desc;
        public int Compare(object? a, object? b)
        {
            var x = (ListViewItem)a!; var y = (ListViewItem)b!;
            // A missing column on either item makes the two items compare as equal.
            if (Col < 0 || Col >= x.SubItems.Count || Col >= y.SubItems.Count) return 0;
            var sa = x.SubItems[Col]; var sb = y.SubItems[Col];
            // For example, Tags 5L and 12L give -1. An item with a long Tag sorts after one
            // without a long Tag, and otherwise text is compared case-insensitively.
            int c = sa.Tag is long la && sb.Tag is long lb ? la.CompareTo(lb)
                  : sa.Tag is DateTime da && sb.Tag is DateTime db ? da.CompareTo(db)
                  : sa.Tag is long && sb.Tag is not long ? 1
                  : sb.Tag is long && sa.Tag is not long ? -1
                  : string.Compare(sa.Text, sb.Text, StringComparison.CurrentCultureIgnoreCase);
            return Desc ? -c : c;
        }
    }

    private static void Sortable(ListView lv)
    {
        // This guard stops a second ColumnClick handler from being attached to the same list.
        if (Sorters.TryGetValue(lv, out _)) return;
        var s = new Sorter(); Sorters.Add(lv, s);
        lv.ColumnClick += (_, e) => SortBy(lv, e.Column);
    }

    // desc: null = toggle on a click; bool = apply saved state.
    public static void SortBy(ListView lv, int col, bool? desc = null)
    {
        // A sorter created here has no ColumnClick handler, so clicking that list's headers does
        // not sort it.
        if (!Sorters.TryGetValue(lv, out var s)) { s = new Sorter(); Sorters.Add(lv, s); }
        if (desc.HasValue) { s.Col = col; s.Desc = desc.Value; }
        else if (s.Col == col) s.Desc = !s.Desc;
        else { s.Col = col; s.Desc = lv.Columns[col].Tag is "num"; }   // new column: bigger first
        lv.BeginUpdate();
        lv.ListViewItemSorter = s;
        lv.Sort();
        lv.ListViewItemSorter = null;
        lv.EndUpdate();
        SortArrow(lv, s.Col, s.Desc);
    }

    public static (int Col, bool Desc) SortState(ListView lv)
        => Sorters.TryGetValue(lv, out var s) ? (s.Col, s.Desc) : (-1, false);

    private static void SortArrow(ListView lv, int col, bool desc)
    {
        // Without a native handle there is no header to update, so no arrow is drawn.
        if (!lv.IsHandleCreated) return;
        var h = SendMessage(lv.Handle, 0x101F, 0, 0); // LVM_GETHEADER
        if (h == 0) return;
        for (int i = 0; i < lv.Columns.Count; i++)
        {
            var it = new HDITEM { mask = 0x4 }; // HDI_FORMAT
            if (SendMessage(h, 0x120B, i, ref it) == 0) continue; // HDM_GETITEMW
            it.fmt &= ~(0x200 | 0x400);                         // HDF_SORT(UP|DOWN)
            // Every column has both sort flags cleared, and then only the sorted column gets one
            // flag back.
            if (i == col) it.fmt |= desc ? 0x200 : 0x400;
            SendMessage(h, 0x120C, i, ref it);                  // HDM_SETITEMW
        }
    }

    // Bytes column that sorts numerically: Text = "1.2 GB", Tag = 1.2e9
    public static ListViewItem.ListViewSubItem Num(ListViewItem it, long v, string text)
    {
        // The Tag holds the raw long value, so "900 MB" sorts below "1.2 GB".
        var s = it.SubItems.Add(text); s.Tag = v; return s;
    }
    public static ListViewItem.ListViewSubItem Date(ListViewItem it, DateTime d)
    {
        // A default date shows empty text but keeps its default Tag, so it sorts as the earliest
        // date.
        var s = it.SubItems.Add(d == default ? "" : d.ToString("dd.MM.yyyy HH:mm")); s.Tag = d; return s;
    }

    /// <summary>
    /// The default button is No, so pressing Enter declines.
    /// </summary>
    public static bool Confirm(IWin32Window owner, string text, string? title = null)
        => MessageBox.Show(owner, text, title ?? L.T("Подтверждение"), MessageBoxButtons.YesNo,
               MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
}
