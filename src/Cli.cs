/*
 * Runs the program without a window when started as "--cli <out> <command> [args]". It sends the
 * command word to a scanner or lister, turns each result into a fixed-width text line in one
 * StringBuilder, and writes that buffer to the output path as UTF-8 without a BOM. Log.Sink is
 * pointed at the same buffer before any command runs, so log lines appear among the results. An
 * exception from a command is appended to the report rather than thrown, and an ELAPSED line
 * always closes the report. The selftest command builds a scratch tree in the temp directory and
 * tallies PASS and FAIL checks for cleaning, globbing, list sorting and language switching.
 */
using System.Diagnostics;

namespace GarleBex;

// Headless modes: --cli <out> <command> [args]
//   scan | big [root] [MB] | startup | tasks | services | appx | drivers | msi | selftest
//        | leftovers [days] | dups [root] [MB] | vss
static class Cli
{
    /// <summary>
    /// Returns false without side effects when there are fewer than three arguments or the first is
    /// not "--cli", so the caller can go on to normal startup. Otherwise it returns true once the
    /// file is written, even when the command is unknown or threw.
    /// </summary>
    public static bool TryRun(string[] a)
    {
        if (a.Length < 3 || a[0] != "--cli") return false;
        var sb = new System.Text.StringBuilder();         // own buffer for the report
        var ct = CancellationToken.None;
        // Log.Sink is replaced here and not restored, so later logging in this process also goes
        // into the report buffer.
        Log.Sink = s => sb.AppendLine("LOG " + s);
        var sw = Stopwatch.StartNew();
        try
        {
            switch (a[2])
            {
                case "scan":
                {
                    var rules = Rules.All();
                    // At most four rules are scanned at once, and each Cleaner.Scan fills in that
                    // rule's own Size and Count. Sorting happens only after ForEach returns, by
                    // which point every scan has finished.
                    Parallel.ForEach(rules, new ParallelOptions { MaxDegreeOfParallelism = 4 },
                        r => Cleaner.Scan(r, ct));
                    foreach (var r in rules.OrderByDescending(r => r.Size))
                        sb.AppendLine($"{r.Size,14} {r.Count,8}  {r.Risk,-6} {(r.Default ? "*" : " ")} {r.Group} / {r.Name}   roots={r.Roots.Count}");
                    // The first total covers every rule. The second covers only rules with Default
                    // set, which are the ones marked "*" above.
                    sb.AppendLine($"TOTAL {rules.Sum(r => r.Size)}  default-checked {rules.Where(r => r.Default).Sum(r => r.Size)}");
                    break;
                }
                case "big":
                {
                    var root = a.Length > 3 ? a[3] : @"C:\";
                    // The MB argument becomes bytes, for example "500" gives 500*1024*1024 =
                    // 524288000. A non-numeric value makes long.Parse throw, and the outer catch
                    // reports it as EXC.
                    long min = (a.Length > 4 ? long.Parse(a[4]) : 300L) * 1024 * 1024;
                    var hits = new List<BigFile>();
                    // The callback takes a lock on the list because it may run on several threads
                    // at once. The returned value is the separate per-directory summary.
                    var dirs = LargeFiles.Scan([root], min, ct, b => { lock (hits) hits.Add(b); });
                    // Only the 200 largest files are printed, but the COUNT line below counts
                    // every hit.
                    foreach (var b in hits.OrderByDescending(b => b.Size).Take(200))
                        sb.AppendLine($"{b.Size,14} {(b.Anomaly ? "!" : " ")} {b.Tag,-34} {b.Path}");
                    sb.AppendLine($"COUNT {hits.Count} anomalies {hits.Count(b => b.Anomaly)}");
                    sb.AppendLine("DIRS (tree, cumulative >= min):");
                    // Only directories up to depth 3 are printed, indented two spaces per level,
                    // so depth 2 gets four spaces.
                    foreach (var d in dirs.Where(d => d.Depth <= 3))
                        sb.AppendLine($"{d.Size,14} {d.Files,8} {new string(' ', d.Depth * 2)}{d.Path}");
                    break;
                }
                case "startup":
                    foreach (var r in Startup.Autoruns())
                        sb.AppendLine($"{(r.Enabled ? "on " : "off")} {r.KindText,-28} {r.Name,-30} {r.Publisher,-25} {r.Command}");
                    break;
                case "tasks":
                    // Any fourth argument, whatever its value, turns on the flag passed to
                    // Startup.Tasks, and the same holds for services.
                    foreach (var t in Startup.Tasks(a.Length > 3))
                        sb.AppendLine($"{(t.Enabled ? "on " : "off")} {t.Location}{t.Name,-40} {t.Publisher,-25} {t.Command}");
                    break;
                case "services":
                    foreach (var s in Startup.Services(a.Length > 3))
                        sb.AppendLine($"{(s.Enabled ? "on " : "off")} {s.Name,-30} {s.Extra,-20} {s.Publisher,-25} {s.Command}");
                    break;
                case "appx":
                    foreach (var p in Appx.List(ct))
                        sb.AppendLine($"{p.Size,12} {(p.NonRemovable ? "NR" : "  ")} {(p.Provisioned ? "P" : " ")} {p.Name,-50} {p.Recommend}");
                    break;
                case "drivers":
                    foreach (var d in Tools.Drivers(ct))
                        sb.AppendLine($"{d.Size,12} {(d.Old ? "OLD" : "   ")} {d.Published,-10} {Path.GetFileName(d.Original),-30} {d.Class,-20} {d.Provider,-25} {d.Version} {d.Date:yyyy-MM-dd}");
                    break;
                case "msi":
                    var (orph, used) = Tools.InstallerScan(ct);
                    foreach (var f in orph)
                        sb.AppendLine($"ORPHAN {f.Size,12} {f.Kind,-10} {Path.GetFileName(f.Path),-20} {f.Product}");
                    // Gives the count and total bytes of the orphaned list and of the used list.
                    sb.AppendLine($"orphans {orph.Count} {orph.Sum(f => f.Size)}  used {used.Count} {used.Sum(f => f.Size)}");
                    break;
                case "selftest":
                    SelfTest(sb);
                    break;
                case "leftovers":
                {
                    // Defaults to 180 days. A non-integer argument throws and is reported as EXC.
                    int days = a.Length > 3 ? int.Parse(a[3]) : 180;
                    // Progress messages are prefixed with "  .. " so they stand apart from the
                    // result lines.
                    foreach (var it in Leftovers.Scan(days, ct, s => sb.AppendLine("  .. " + s)))
                        sb.AppendLine($"{it.Size,13} {(it.Candidate ? "CAND" : "    ")} {it.AgeDays,5}d {(it.HasExe ? "exe" : "   ")} {it.Area,-22} {it.Path}  [{it.Reason}]");
                    break;
                }
                case "dups":
                {
                    string root = a.Length > 3 ? a[3] : @"C:\";
                    long min = (a.Length > 4 ? long.Parse(a[4]) : 1L) * 1024 * 1024;
                    // Any value other than exactly "0" leaves the creation-time match on, so "no"
                    // or "false" still enables it.
                    bool created = a.Length > 5 ? a[5] != "0" : true;         // a[5]: match creation time too (default on)
                    bool content = a.Length > 6 && a[6] == "1";                // a[6]: compare content by the XXH64 of the whole file
                    bool includeSystem = a.Length > 7 && a[7] == "1";          // a[7]: include Windows and Program Files
                    var groups = Duplicates.Scan([root], min, created, content, includeSystem, ct, s => sb.AppendLine("  .. " + s));
                    // Only the first 60 groups are printed, in the order Duplicates.Scan returns
                    // them, while the GROUPS line counts all of them.
                    foreach (var g in groups.Take(60))
                    {
                        sb.AppendLine($"GROUP {g.Count} x {g[0].Size}");
                        foreach (var f in g) sb.AppendLine($"    {f.Created:yyyy-MM-dd HH:mm:ss} {f.Modified:yyyy-MM-dd HH:mm:ss} {f.Path}");
                    }
                    // Waste counts every copy after the first. For example, a group of 3 files of
                    // 10 MB each adds 2 × 10 MB = 20 MB.
                    sb.AppendLine($"GROUPS {groups.Count} waste {groups.Sum(g => g[0].Size * (g.Count - 1))}");
                    break;
                }
                case "vss":
                    foreach (var v in Tools.Shadows(ct))
                        sb.AppendLine($"{v.Drive} used={v.Used} alloc={v.Allocated} max={v.Max} count={v.Count}");
                    // A single summary line of machine-wide storage figures follows the per-drive
                    // shadow lines.
                    sb.AppendLine($"reserved={Tools.ReservedStorage(ct)} index={Tools.SearchIndexSize()} dump={Tools.CrashDumpKind()} hiber={Tools.HiberfilSize()}");
                    break;
                // An unknown command still produces an output file with the ELAPSED line and still
                // returns true.
                default: sb.AppendLine("unknown command"); break;
            }
        }
        catch (Exception ex) { sb.AppendLine("EXC " + ex); }
        // This line is appended after the catch, so it is present whether or not the command
        // threw.
        sb.AppendLine($"ELAPSED {sw.Elapsed.TotalSeconds:0.0}s admin={U.IsAdmin()}");
        // WriteAllText overwrites any existing file. This call sits outside the try, so a failure
        // to write propagates out of TryRun.
        File.WriteAllText(a[1], sb.ToString(), new System.Text.UTF8Encoding(false));
        return true;
    }

    // Built-in regression suite: scanner safety, cleaner safety, list sorting and interface language.
    // Never runs against real user data — everything happens in a fresh temp directory that is
    // removed at the end. Writes PASS/FAIL lines and a final RESULT line. Cases covered:
    //   - recursive delete must not follow a directory junction into its target
    //   - delete must not be abandoned on the first locked file
    //   - scan and delete must agree about long paths and device names
    static void SelfTest(System.Text.StringBuilder sb)
    {
        // Check is a local function that appends one PASS or FAIL line and bumps the matching
        // counter, which feeds the RESULT line.
        int pass = 0, fail = 0;
        void Check(string name, bool ok)
        {
            sb.AppendLine((ok ? "PASS " : "FAIL ") + name);
            if (ok) pass++; else fail++;
        }

        string root = Path.Combine(Path.GetTempPath(), "GarleBexSelfTest");
        string outside = Path.Combine(Path.GetTempPath(), "GarleBexSelfTest_outside");
        // Trees left by an earlier run are removed first, with errors ignored, so the expected
        // counts start from a known state.
        foreach (var d in new[] { root, outside })
            if (Directory.Exists(d))
            {
                try { U.Run("cmd.exe", "/c rmdir /s /q \"" + d + "\""); } catch { }
            }

        Directory.CreateDirectory(Path.Combine(root, "a", "b", "c"));
        Directory.CreateDirectory(Path.Combine(root, "empty1", "empty2"));
        Directory.CreateDirectory(outside);
        File.WriteAllText(Path.Combine(root, "a", "b", "c", "deep.txt"), "x");
        File.WriteAllText(Path.Combine(root, "plain.txt"), "x");

        string ro = Path.Combine(root, "readonly.txt");
        File.WriteAllText(ro, "x");
        File.SetAttributes(ro, FileAttributes.ReadOnly);

        string hid = Path.Combine(root, "hiddensys.txt");
        File.WriteAllText(hid, "x");
        File.SetAttributes(hid, FileAttributes.Hidden | FileAttributes.System);

        // The two 120-character segments push the full path past the classic 260-character limit,
        // so the directory, its file and the later existence checks all go through U.Wide.
        string longDir = Path.Combine(root, new string('L', 120), new string('M', 120));
        Directory.CreateDirectory(U.Wide(longDir));
        File.WriteAllText(U.Wide(Path.Combine(longDir, "long.txt")), "x");
        // "nul" is a reserved Windows device name, so this file can only be created through
        // U.Wide.
        File.WriteAllText(U.Wide(Path.Combine(root, "nul")), "device-named");

        string aged = Path.Combine(root, "old.log");
        File.WriteAllText(aged, "x");
        // The file is ten days old, older than the MinAgeDays of 5 used below, while plain.txt is
        // fresh.
        File.SetLastWriteTimeUtc(aged, DateTime.UtcNow.AddDays(-10));
        File.WriteAllText(Path.Combine(outside, "keep.txt"), "must survive");
        // The junction root\link points at the outside directory, whose keep.txt must survive
        // scanning and cleaning of root.
        U.Run("cmd.exe", $"/c mklink /J \"{Path.Combine(root, "link")}\" \"{outside}\"");

        string lck = Path.Combine(root, "locked.txt");
        File.WriteAllText(lck, "x");
        // FileShare.None keeps locked.txt unopenable by anyone else until the finally block closes
        // the stream, which also lets the cleanup below remove it.
        var hold = new FileStream(lck, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        try
        {
            bool admin = U.IsAdmin();
            string foreign = Path.Combine(root, "foreign.txt");
            if (admin)
            {
                // SYSTEM as owner with no inherited ACE for us. Needs privileges, hence the gate.
                File.WriteAllText(foreign, "x");
                U.Run("icacls.exe", $"\"{foreign}\" /setowner *S-1-5-18 /Q", oem: true);
                U.Run("icacls.exe", $"\"{foreign}\" /inheritance:r /grant *S-1-5-18:F /Q", oem: true);
            }

            // Both patterns match a file, but only old.log passes the five-day age filter, so
            // exactly one file is expected.
            var rule = new Rule { Id = "t_age", Name = "age", Kind = RuleKind.Files, Patterns = [root + @"\*.log", Path.Combine(root, "plain.txt")], MinAgeDays = 5 };
            Cleaner.Scan(rule, CancellationToken.None);
            Check("MinAgeDays keeps only old file", rule.Files.Count == 1 && rule.Files[0].Path.EndsWith("old.log"));

            // Directory a\b holds only subdirectory c, so no .txt file sits directly in any *\b,
            // and the next pattern, one level deeper, finds just deep.txt.
            var m = U.Glob(root + @"\*\b\*.txt");
            Check("Glob wildcard segments", m.Count == 0);
            m = U.Glob(root + @"\*\b\c\*.txt");
            Check("Glob deep wildcard", m.Count == 1);
            // keep.txt is reachable only through the junction, so any match here would mean the
            // glob entered it.
            Check("Glob does not enter junction", U.Glob(root + @"\*\keep.txt").Count == 0);

            rule = new Rule { Id = "t_dir", Name = "dir", Kind = RuleKind.DirContents, Patterns = [root] };
            Cleaner.Scan(rule, CancellationToken.None);
            sb.AppendLine($"  scanned files={rule.Count} dirs={rule.Dirs.Count} size={rule.Size}");
            // 9 = plain.txt, readonly, hiddensys, deep, long, device, old.log, locked + foreign (admin only)
            Check("scan counts files (incl. long path, device name, locked)", rule.Count == (admin ? 9 : 8));
            Check("scan does not count junction content", !rule.Files.Any(f => f.Path.Contains("keep.txt")));

            // Clean runs on the rule that was just scanned, and its counts and errors are logged
            // before the checks.
            var res = Cleaner.Clean(rule, CancellationToken.None);
            sb.AppendLine($"  clean deleted={res.Deleted} failed={res.Failed} freed={res.Freed}");
            foreach (var e in res.Errors) sb.AppendLine("  err: " + e);

            Check("junction target survived", File.Exists(Path.Combine(outside, "keep.txt")));
            Check("junction itself still present (never entered, never removed)", Directory.Exists(Path.Combine(root, "link")));
            // The locked file must remain and be reported as at least one failure, without
            // stopping the other deletions.
            Check("locked file skipped and reported", File.Exists(lck) && res.Failed >= 1);
            Check("readonly deleted", !File.Exists(ro));
            Check("hidden+system deleted", !File.Exists(hid));
            Check("deep file deleted", !File.Exists(Path.Combine(root, "a", "b", "c", "deep.txt")));
            Check("long path deleted", !File.Exists(U.Wide(Path.Combine(longDir, "long.txt"))));
            Check("device-named file deleted", !File.Exists(U.Wide(Path.Combine(root, "nul"))));
            Check("empty subdirs removed", !Directory.Exists(Path.Combine(root, "empty1")) && !Directory.Exists(Path.Combine(root, "a")) && !Directory.Exists(U.Wide(longDir)));
            // DirContents empties the pattern directory but must leave the directory itself in
            // place.
            Check("root kept", Directory.Exists(root));
            if (admin) Check("foreign-owner file deleted via backup semantics", !File.Exists(foreign));
            else sb.AppendLine("SKIP foreign-owner test (not admin)");
        }
        finally { hold.Close(); }
        // This runs after hold is closed. The "&" runs the second rmdir even if the first fails.
        try { U.Run("cmd.exe", $"/c rmdir /s /q \"{root}\" & rmdir /s /q \"{outside}\""); } catch { }

        // A ListView is created but never shown; its handle is forced before items are added and sorted.
        try
        {
            // Setting Tag to "num" on column 1 marks it numeric for the sorting logic under test.
            var lv = UI.List(true, ("Имя", 100), ("Размер", 80));
            lv.Columns[1].Tag = "num";
            _ = lv.Handle;
            foreach (var (t, n) in new[] { ("b", 20L), ("a", 5L), ("c", 100L) })
            {
                var it = new ListViewItem(t);
                UI.Num(it, n, n.ToString());
                lv.Items.Add(it);
            }
            // OnColumnClick is protected, so it is invoked through reflection to simulate a header
            // click without showing the control.
            var m = typeof(ListView).GetMethod("OnColumnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
            m.Invoke(lv, [new ColumnClickEventArgs(1)]);
            // A descending sort on the numeric column gives c (100), b (20), a (5).
            bool descending = lv.Items[0].Text == "c" && lv.Items[2].Text == "a";
            var st = UI.SortState(lv);
            Check("header click on numeric column sorts descending", descending && st.Col == 1 && st.Desc);
            m.Invoke(lv, [new ColumnClickEventArgs(1)]);
            st = UI.SortState(lv);
            // A handler attached twice would toggle twice per click and stay descending, which
            // would fail this check.
            Check("second click toggles to ascending (handler attached exactly once)", lv.Items[0].Text == "a" && lv.Items[2].Text == "c" && st.Col == 1 && st.Desc == false);
            m.Invoke(lv, [new ColumnClickEventArgs(0)]);
            // Column 0 sorts by text, and a first click sorts it ascending.
            Check("text column sorts ascending on first click", lv.Items[0].Text == "a" && lv.Items[1].Text == "b" && lv.Items[2].Text == "c");
            lv.Dispose();
        }
        catch (Exception ex) { Check("ListView sorting test ran: " + ex.Message, false); }

        // Interface language:
        //   - every non-Russian catalogue loads at least 300 strings with no placeholder mismatches
        //     and no empty entries,
        //   - switching through Set() translates keys and {0}/{1}/{2} still render,
        //   - switching back returns the Russian key verbatim,
        //   - "auto" still resolves to a supported code.
        string lang0 = L.Code;
        foreach (var (code, label) in L.Languages.Where(l => l.Code != "ru"))
        {
            var (n, badPH, empty) = L.Audit(code);
            Check($"lang {code}: {n} strings loaded, {badPH} placeholder mismatches, {empty} empty", n >= 300 && badPH == 0 && empty == 0);
            L.Set(code);
            Check($"lang {code}: L.T translates and L.F formats", L.T("Сканировать") != "Сканировать" && L.F("{0} папок; вероятных остатков {1} ({2})", 1, 2, "3 MB").Contains("3 MB"));
        }
        // The starting language is restored before the checks that depend on it.
        L.Set(lang0);
        // The verbatim check applies only when the starting language was "ru"; otherwise this
        // check passes as written.
        Check($"lang: back to {lang0}, Russian key returned verbatim", lang0 != "ru" || L.T("Сканировать") == "Сканировать");
        Check("lang: auto resolves to a supported code", L.Languages.Any(l => l.Code == L.Resolve("auto")));

        // End to end: build the real main window, switch to another language and back through
        // Set() -> Relocalize(), and compare the visible navigation. Switching back must give
        // exactly what the first pass had.
        try
        {
            using var form = new MainForm();
            // The other language is "es" when the current one is "en" and "en" otherwise, so it
            // always differs from lang0.
            string other = lang0 == "en" ? "es" : "en";
            string first = string.Join("|", form.NavTitles());
            L.Set(other); form.Relocalize();
            string tr = string.Join("|", form.NavTitles());
            L.Set(lang0); form.Relocalize();
            string back = string.Join("|", form.NavTitles());
            // Every character below 1024 means no Cyrillic (U+0400 and up) is left in the
            // translated titles, and exactly 7 navigation entries are expected.
            Check($"main window relocalizes on the fly ({first.Split('|')[0]} → {tr.Split('|')[0]} → {back.Split('|')[0]})", first != tr && tr.All(c => c < 1024) && back == first && form.NavTitles().Count == 7);
        }
        catch (Exception ex) { Check("main window relocalize test ran: " + ex.Message, false); }

        // This RESULT line is the final line of the selftest section, ahead of the ELAPSED line
        // that TryRun appends.
        sb.AppendLine($"RESULT pass={pass} fail={fail}");
    }
}
