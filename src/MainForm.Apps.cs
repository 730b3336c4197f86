/*
 * Manages Android apps over adb and fills the device tab's helpers. The package list comes from
 * `pm list packages`. Each APK is pulled to a temp file to read its label and icon, and the info
 * window is built the same way. LoadApps fills `_appCache` and the list view, then
 * LoadAppsInfoAsync spreads the per-package pulls over eight pool workers running ProcessAppInfo,
 * which post SetAppIcon and SetAppLabel back through BeginInvoke. Rows are keyed by package name,
 * so check marks survive a reload and label updates find their row. The rest adds copy menus with
 * Ctrl+C, centres child windows, wakes the device and formats spec values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;

namespace LorroVel
{
    public partial class MainForm : Form
    {
        // ---------- Управление программами ----------
        private void ShowAppInfo()
        {
            AppItem app = GetSelectedApp();
            if (app == null) { LogApps("Выберите приложение из списка."); return; }

            // Системные framework-пакеты не скачиваются — для них окно
            // показываем по имеющимся в списке данным без подтягивания APK.
            if (app.ApkPath != null && (app.ApkPath.IndexOf("/framework/", StringComparison.OrdinalIgnoreCase) >= 0
                || app.ApkPath.IndexOf("/system/framework", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                // Framework APKs get an info window built only from the list data: label, version,
                // description and icon are all passed as null.
                var infoForm = new AppInfoForm(app, null, null, null, null);
                infoForm.StartPosition = FormStartPosition.Manual;
                infoForm.Location = CenterOverMain(infoForm);
                infoForm.Show(this);
                return;
            }

            // A null serial ends the request here, before anything is queued.
            string serial = GetManagementSerial();
            if (serial == null) return;
            LogApps("--> Получение информации о " + app.Package + " ...");
            // The pull can take minutes, so it runs on a pool thread and only the finished result
            // is posted to the UI.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string adb = CurrentAdbPath();

                    // Скачиваем APK с устройства, делая несколько попыток.
                    string tmpApk = Path.Combine(Path.GetTempPath(),
                        "adbapp_info_" + Process.GetCurrentProcess().Id.ToString()
                        + "_" + Guid.NewGuid().ToString("N").Substring(0, 8)
                        + "_" + app.Package.Replace('.', '_') + ".apk");
                    // Up to three pulls, each allowed 300000 ms, so a dead device can hold this
                    // thread for about fifteen minutes. Success is judged by the temp file
                    // existing, not by adb's output. An exception only moves on to the next
                    // attempt.
                    bool pulled = false;
                    for (int i = 0; i < 3 && !pulled; i++)
                    {
                        try
                        {
                            // 5 мин на pull.
                            Adb.Run(adb, "-s " + serial + " pull \"" + app.ApkPath + "\" \"" + tmpApk + "\"", 300000);
                            pulled = File.Exists(tmpApk);
                        }
                        catch (Exception) { /* pair/retry */ }
                    }

                    string label = null, version = null, desc = null;
                    Bitmap bmp = null, small = null;
                    // If every pull failed, the info window still opens, with null label, version,
                    // description and icon.
                    if (pulled)
                    {
                        try
                        {
                            label = ApkLabelExtractor.GetLabel(tmpApk);
                            version = ApkLabelExtractor.GetVersionName(tmpApk);
                            desc = ApkLabelExtractor.GetDescription(tmpApk);
                            // Two sizes are read from the same temp file: 64 px for the info
                            // window and 16 px to refresh the list row while the APK is at hand.
                            bmp = IconExtractor.Extract(tmpApk, 64);  // для AppInfoForm
                            small = IconExtractor.Extract(tmpApk, 16); // для списка
                        }
                        finally
                        {
                            // Deleting in finally removes the temp file even when an extractor
                            // throws. That exception then reaches the outer catch and is logged.
                            try { File.Delete(tmpApk); } catch (Exception) { /* ignore */ }
                        }
                    }

                    // Control and form work must run on the UI thread, so the results are handed
                    // over with BeginInvoke. Label and small icon also refresh the list row and
                    // cache.
                    BeginInvoke(new Action(delegate
                    {
                        try
                        {
                            if (label != null) SetAppLabel(app.Package, label);
                            if (small != null) SetAppIcon(app.Package, small);

                            var infoForm = new AppInfoForm(app, label, version, desc, bmp);
                            infoForm.StartPosition = FormStartPosition.Manual;
                            infoForm.Location = CenterOverMain(infoForm);
                            infoForm.Show(this);
                        }
                        catch (Exception ex)
                        {
                            LogApps("ОШИБКА при отображении информации: " + ex.Message);
                        }
                    }));
                }
                catch (Exception ex)
                {
                    // Errors from the worker, including extractor failures, are logged on the UI
                    // thread.
                    BeginInvoke(new Action(delegate { LogApps("ОШИБКА: " + ex.Message); }));
                }
            });
        }

        /// <summary>
        /// Общий загрузчик списка приложений: pm list packages c путями + иконки/названия в фоне.
        /// </summary>
        private void LoadApps()
        {
            string serial = GetManagementSerial();
            if (serial == null) return;

            // The flag is set as soon as a serial exists, even if the adb calls below later fail.
            _appsLoaded = true;
            // Check marks are taken before the list is cleared and put back on the reloaded list.
            HashSet<string> checkedBefore = GetCheckedPackages();
            // Once cleared, the list has no checked rows. That is why PopulateAppsList's own
            // GetCheckedPackages returns nothing here, and `checkedBefore` is reapplied at the
            // end.
            lstApps.Items.Clear();
            prgApps.Style = ProgressBarStyle.Marquee;
            lblProgress.Text = "Загрузка списка приложений...";
            LogApps("--> Загрузка списка приложений...");

            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string adb = CurrentAdbPath();
                    // `-f` gives lines of the form "package:<apk path>=<package>". The `-s` call
                    // lists system packages only and is used just as a set for the IsSystem flag.
                    string listOut = Adb.Run(adb, "-s " + serial + " shell pm list packages -f", 60000);
                    string sysOut = Adb.Run(adb, "-s " + serial + " shell pm list packages -s", 60000);

                    var sysSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    string[] sysLines = sysOut.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string l in sysLines)
                    {
                        if (l.StartsWith("package:", StringComparison.OrdinalIgnoreCase))
                            sysSet.Add(l.Substring("package:".Length).Trim());
                    }

                    var items = new List<AppItem>();
                    string[] lines = listOut.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string line in lines)
                    {
                        if (!line.StartsWith("package:", StringComparison.OrdinalIgnoreCase)) continue;
                        string rest = line.Substring("package:".Length);
                        // The last '=' splits path from package, so an '=' inside the path stays
                        // in the path. "package:/data/app/x==/base.apk=com.a" gives path
                        // "/data/app/x==/base.apk" and package "com.a".
                        int idx = rest.LastIndexOf('=');
                        if (idx < 0) continue;
                        string apkPath = rest.Substring(0, idx).Trim();
                        string pkg = rest.Substring(idx + 1).Trim();
                        if (pkg.Length == 0) continue;
                        items.Add(new AppItem(pkg, apkPath, sysSet.Contains(pkg)));
                    }

                    // Сначала пользовательские (custom), затем системные — внутри группы
                    // сортируем по имени/пакету.
                    items.Sort(delegate(AppItem a, AppItem b)
                    {
                        // bool.CompareTo puts false before true, so non-system packages come
                        // first. Within each group the order follows AppName, ignoring case.
                        int cmpSys = a.IsSystem.CompareTo(b.IsSystem);
                        if (cmpSys != 0) return cmpSys;
                        return string.Compare(AppName(a), AppName(b), StringComparison.OrdinalIgnoreCase);
                    });

                    BeginInvoke(new Action(delegate
                    {
                        prgApps.Style = ProgressBarStyle.Continuous;
                        prgApps.Minimum = 0;
                        // Maximum is at least 1 even when no packages were found.
                        prgApps.Maximum = Math.Max(items.Count, 1);
                        prgApps.Value = 0;
                        lblProgress.Text = "Загружено 0 из " + items.Count.ToString();
                        // `_appCache` is replaced wholesale; SetAppLabel later writes labels into
                        // these same AppItem objects.
                        _appCache = items;
                        PopulateAppsList(items);
                        // Rows are matched by Name, which PopulateAppsList sets to the package, so
                        // a package checked before the reload is checked again.
                        foreach (ListViewItem li in lstApps.Items) if (checkedBefore.Contains(li.Name)) li.Checked = true;
                        LogApps("Найдено приложений: " + items.Count.ToString());
                    }));

                    // The population delegate was posted first. Icon and label updates that
                    // workers post later are processed after it, so they find the rows and the new
                    // cache.
                    LoadAppsInfoAsync(serial, items);
                }
                catch (Exception ex)
                {
                    BeginInvoke(new Action(delegate
                    {
                        prgApps.Style = ProgressBarStyle.Continuous;
                        lblProgress.Text = "";
                        LogApps("ОШИБКА: " + ex.Message);
                    }));
                }
            });
        }

        private void PopulateAppsList(List<AppItem> items)
        {
            // When called on a filled list, the current check marks are kept and reapplied by
            // package name.
            HashSet<string> checkedPkgs = GetCheckedPackages();
            lstApps.Items.Clear();
            foreach (AppItem a in items)
            {
                ListViewItem li = new ListViewItem(a.Label ?? a.Package);
                // The package is the row key used by SetAppLabel, check restoring and
                // `_iconIndex`.
                li.Name = a.Package;
                li.SubItems.Add(a.Package);
                li.SubItems.Add(a.IsSystem ? "системное" : "пользовательское");
                li.SubItems.Add(a.ApkPath);
                li.Tag = a;
                li.Checked = checkedPkgs.Contains(a.Package);
                // Icons already cached from an earlier load are shown at once; new ones arrive
                // through SetAppIcon.
                if (_iconIndex.ContainsKey(a.Package)) li.ImageIndex = _iconIndex[a.Package];
                lstApps.Items.Add(li);
            }
        }

        /// <summary>
        /// Collects checked packages case-insensitively. Rows whose Tag is not an AppItem are
        /// ignored even when checked.
        /// </summary>
        private HashSet<string> GetCheckedPackages()
        {
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ListViewItem li in lstApps.Items)
            {
                AppItem a = li.Tag as AppItem;
                if (li.Checked && a != null) set.Add(a.Package);
            }
            return set;
        }

        private void LoadAppsInfoAsync(string serial, List<AppItem> items)
        {
            // Иконки и названия подтягиваем пакетами (1 pull на пакет, несколько
            // потоков через ThreadPool.QueueUserWorkItem). Тяжёлый ресурс —
            // Bitmap и getter-вызовы идут только в фоне, через BeginInvoke — UI.
            ThreadPool.QueueUserWorkItem(delegate
            {
                // `index` is the next item to hand out and `done` counts finished items. Both are
                // shared by all workers through the closure and changed only under `sync`.
                int total = items.Count;
                int index = 0;
                int done = 0;
                object sync = new object();
                // Eight workers take items from the shared index until it reaches `total`. At most
                // eight pulls run at once, whatever the list size.
                for (int t = 0; t < 8; t++)
                {
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        while (true)
                        {
                            AppItem a = null;
                            int i;
                            lock (sync)
                            {
                                if (index >= total) return;
                                // Taking and advancing the index under the lock gives each item to
                                // exactly one worker.
                                i = index; index++;
                                a = items[i];
                            }
                            // A failing package is skipped so its worker goes on to the next item.
                            try { ProcessAppInfo(serial, a); }
                            catch (Exception) { /* пропускаем пакет */ }
                            lock (sync)
                            {
                                done++;
                                // UpdateProgress is called under the lock, so the counts it
                                // receives rise one by one without gaps.
                                UpdateProgress(done, total);
                                // `done` reaches `total` only once, so exactly one worker posts
                                // the completion message.
                                if (done == total)
                                {
                                    BeginInvoke(new Action(delegate
                                    {
                                        lblProgress.Text = "Готово: " + total.ToString() + " приложений";
                                        LogApps("Загрузка информации об приложениях завершена.");
                                    }));
                                }
                            }
                        }
                    });
                }
            });
        }

        private void ProcessAppInfo(string serial, AppItem a)
        {
            // Once the form is disposed, remaining items are skipped, which avoids BeginInvoke on
            // a dead form.
            if (IsDisposed) return;
            // framework-пакеты (core-oj, core-libart и т.п.) лежат в /system/framework и
            // недоступны без root; pull для них бессмыслен и только засоряет лог.
            if (a.ApkPath != null && (a.ApkPath.IndexOf("/framework/", StringComparison.OrdinalIgnoreCase) >= 0
                || a.ApkPath.IndexOf("/system/framework", StringComparison.OrdinalIgnoreCase) >= 0)) return;
            string adb = CurrentAdbPath();
            // Уникальное имя на пакет: иначе параллельные запросы затрут файлы друг друга.
            string tmpApk = Path.Combine(Path.GetTempPath(),
                "adbapp_" + Process.GetCurrentProcess().Id.ToString()
                + "_" + Guid.NewGuid().ToString("N").Substring(0, 8)
                + "_" + a.Package.Replace('.', '_') + ".apk");

            // Если pull провалился — пробуем ещё раз (не более 2 попыток).
            bool pulled = false;
            // Two attempts here against three in ShowAppInfo, to bound the time per package during
            // a bulk load. Success is again judged by the file existing.
            for (int attempt = 0; attempt < 2 && !pulled; attempt++)
            {
                try
                {
                    Adb.Run(adb, "-s " + serial + " pull \"" + a.ApkPath + "\" \"" + tmpApk + "\"", 300000);   // до 5 мин
                    pulled = File.Exists(tmpApk);
                }
                catch (Exception) { /* pair/retry */ }
            }
            // A failed package is logged and keeps its package name and no icon.
            if (!pulled)
            {
                BeginInvoke(new Action(delegate { LogApps("Не удалось получить данные: " + a.Package); }));
                return;
            }

            try
            {
                // 16x16 — размер строки списка; 64x64 извлекается при открытии окна информации.
                Bitmap icon = IconExtractor.Extract(tmpApk, 16);
                string label = ApkLabelExtractor.GetLabel(tmpApk);

                // Each result is posted on its own; a null icon or label leaves that part of the
                // row unchanged.
                if (icon != null)
                    BeginInvoke(new Action(delegate { SetAppIcon(a.Package, icon); }));
                if (label != null)
                    BeginInvoke(new Action(delegate { SetAppLabel(a.Package, label); }));
            }
            finally
            {
                // The temp file is removed whether extraction succeeded or threw.
                try { File.Delete(tmpApk); }
                catch (Exception) { /* ignore */ }
            }
        }

        private void SetAppLabel(string package, string label)
        {
            // Empty labels are ignored, so the row keeps showing the package name. Longer labels
            // are cut to 300 characters.
            if (string.IsNullOrEmpty(label)) return;
            if (label.Length > 300) label = label.Substring(0, 300);

            // Every row whose Name matches, ignoring case, gets the label. In the cache only the
            // first matching item is changed.
            foreach (ListViewItem li in lstApps.Items)
            {
                if (string.Equals(li.Name, package, StringComparison.OrdinalIgnoreCase))
                    li.Text = label;
            }
            foreach (AppItem a in _appCache)
            {
                if (string.Equals(a.Package, package, StringComparison.OrdinalIgnoreCase))
                {
                    a.Label = label;
                    break;
                }
            }
            // Пересортируем только если активна сортировка именно по названию.
            if (_sortColumn == 0) SortApps();
        }

        // ---------- Копирование текста ----------
        private enum CopySourceKind { RichText, ListBox, ListView }

        /// <summary>
        /// Gives a control a one-item context menu and a Ctrl+C handler. Both go to CopyFrom with
        /// the same kind, so `kind` must match the control's real type.
        /// </summary>
        private void SetupCopyMenu(Control ctl, string menuText, CopySourceKind kind, bool caretFromMouse)
        {
            ContextMenuStrip ctx = new ContextMenuStrip();
            ToolStripMenuItem mi = new ToolStripMenuItem(menuText);
            mi.Click += delegate { CopyFrom(ctl, kind); };
            ctx.Items.Add(mi);
            // Для RichTextBox ставим курсор в точку ПКМ, чтобы копировалась строка под курсором.
            ctx.Opening += delegate(object s, System.ComponentModel.CancelEventArgs e)
            {
                if (caretFromMouse)
                {
                    RichTextBox rt = ctl as RichTextBox;
                    if (rt != null)
                    {
                        Point p = ctl.PointToClient(Cursor.Position);
                        int idx = rt.GetCharIndexFromPosition(p);
                        // GetCharIndexFromPosition is clamped at 0, and the empty selection makes
                        // CopyFrom take the line at the caret.
                        rt.SelectionStart = Math.Max(0, idx);
                        rt.SelectionLength = 0;
                    }
                }
            };
            // Any existing context menu on the control is replaced.
            ctl.ContextMenuStrip = ctx;
            ctl.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.Control && e.KeyCode == Keys.C)
                {
                    CopyFrom(ctl, kind);
                    e.Handled = true;
                    // SuppressKeyPress stops the control from also handling Ctrl+C itself after
                    // our copy.
                    e.SuppressKeyPress = true;
                }
            };
        }

        /// <summary>
        /// Each kind casts the control to its type. A wrong pairing throws InvalidCastException,
        /// which the catch below swallows, so nothing is copied.
        /// </summary>
        private void CopyFrom(Control ctl, CopySourceKind kind)
        {
            try
            {
                string text = null;
                switch (kind)
                {
                    case CopySourceKind.RichText:
                        RichTextBox rt = (RichTextBox)ctl;
                        // A selection is copied as is; with none, the whole line at the caret is
                        // taken.
                        if (rt.SelectionLength > 0) text = rt.SelectedText;
                        else text = LineAtCaret(rt);
                        break;
                    case CopySourceKind.ListBox:
                        ListBox lb = (ListBox)ctl;
                        if (lb.SelectedItem != null) text = lb.SelectedItem.ToString();
                        break;
                    case CopySourceKind.ListView:
                        ListView lv = (ListView)ctl;
                        // Only the first selected row is copied, its sub-items joined by tabs,
                        // such as label, package, type and path for the app list.
                        if (lv.SelectedItems.Count > 0)
                        {
                            ListViewItem li = lv.SelectedItems[0];
                            StringBuilder sb = new StringBuilder();
                            for (int i = 0; i < li.SubItems.Count; i++)
                            {
                                if (i > 0) sb.Append('\t');
                                sb.Append(li.SubItems[i].Text);
                            }
                            text = sb.ToString();
                        }
                        break;
                }
                // Empty or null text is not passed on, since Clipboard.SetText rejects it.
                if (!string.IsNullOrEmpty(text)) Clipboard.SetText(text);
            }
            catch (Exception) { /* буфер занят */ }
        }

        private string LineAtCaret(RichTextBox rt)
        {
            string s = rt.Text;
            // The caret is clamped to 0..Length, so an out-of-range SelectionStart cannot break
            // Substring.
            int idx = Math.Min(Math.Max(rt.SelectionStart, 0), s.Length);
            if (s.Length == 0) return "";
            // Search back from idx-1 so a caret sitting right after a '\n' picks the line that
            // starts there, not the one before; a caret at the beginning starts at 0 without a
            // search, so a leading '\n' is not taken for the end of an earlier line.
            int line = (idx > 0) ? s.LastIndexOf('\n', idx - 1) : -1;
            // For "ab\r\ncd" with the caret at 4, the '\n' at 3 is found, so the line starts at 4.
            // IndexOf then finds none, giving "cd".
            line = (line < 0) ? 0 : line + 1;
            int end = s.IndexOf('\n', idx);
            end = (end < 0) ? s.Length : end;
            // A trailing '\r' of a CRLF line is dropped. With the caret at 2 in "ab\r\ncd", end is
            // 3 and drops to 2, giving "ab".
            if (end > line && s[end - 1] == '\r') end--;
            return s.Substring(line, end - line);
        }

        // ---------- Вспомогательное ----------
        private Point CenterOverMain(Form child)
        {
            // Centres on the main window's bounds. A main window at (100,100) sized 800x600 and a
            // 400x300 child give (300,250).
            int x = Location.X + (Width - child.Width) / 2;
            int y = Location.Y + (Height - child.Height) / 2;
            // Не давать окну уехать за пределы экрана главного окна.
            try
            {
                Rectangle wa = Screen.GetWorkingArea(this);
                if (x < wa.Left) x = wa.Left;
                if (y < wa.Top) y = wa.Top;
                // Right and bottom are clamped after left and top. A child wider or taller than
                // the working area therefore ends flush with the right or bottom edge.
                if (x + child.Width > wa.Right) x = wa.Right - child.Width;
                if (y + child.Height > wa.Bottom) y = wa.Bottom - child.Height;
            }
            catch (Exception) { /* экран недоступен */ }
            return new Point(x, y);
        }

        // ---------- Устройство: поиск, пробуждение, характеристики ----------
        private void BtnDevRefresh_Click(object sender, EventArgs e)
        {
            LogDev("--> Поиск устройств");
            UpdateDevicesUi(cboDev, null, false);
        }

        private void BtnDevWake_Click(object sender, EventArgs e)
        {
            // The serial comes from the combo box, not from the management serial used for apps.
            string serial = GetComboSerial(cboDev);
            if (serial == null) { LogDev("Не выбрано устройство. Нажмите \"Обновить устройства\"."); return; }
            LogDev("--> Пробуждение устройства...");
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string adb = CurrentAdbPath();
                    // Разбудить/разблокировать панель: KEYCODE_WAKEUP + dismiss-keyguard.
                    Adb.Run(adb, "-s " + serial + " shell input keyevent KEYCODE_WAKEUP", 10000);
                    Adb.Run(adb, "-s " + serial + " shell wm dismiss-keyguard", 10000);
                    BeginInvoke(new Action(delegate { LogDev("Устройство разбужено."); }));
                }
                catch (Exception ex)
                {
                    BeginInvoke(new Action(delegate { LogDev("ОШИБКА: " + ex.Message); }));
                }
            });
        }

        private void BtnSpecs_Click(object sender, EventArgs e)
        {
            string serial = GetComboSerial(cboDev);
            if (serial == null) { LogDev("Не выбрано устройство. Нажмите \"Обновить устройства\"."); return; }
            LogDev("--> Получение характеристик...");
            pnlTermProgress.Visible = true;
            lblTermProgress.Text = "Получение характеристик...";
            prgTerm.Style = ProgressBarStyle.Marquee;
            // The adb path is read on the UI thread before the work is queued.
            string adb = CurrentAdbPath();
            ThreadPool.QueueUserWorkItem(delegate
            {
                string text;
                // A failure becomes the output text, so the panel is always hidden and something
                // is always printed.
                try { text = GatherDeviceSpecs(adb, serial); }
                catch (Exception ex) { text = "ОШИБКА: " + ex.Message; }
                BeginInvoke(new Action(delegate
                {
                    prgTerm.Style = ProgressBarStyle.Continuous;
                    pnlTermProgress.Visible = false;
                    lblTermProgress.Text = "";
                    AppendTerm("=== Характеристики устройства ===" + Environment.NewLine);
                    AppendTerm(text + Environment.NewLine);
                    LogDev("Характеристики получены.");
                }));
            });
        }

        /// <summary>
        /// Any failure, timeout after 15 s or null output becomes "". A missing value thus shows as
        /// blank instead of stopping the spec gathering.
        /// </summary>
        private static string ShellSpec(string adb, string serial, string cmd)
        {
            try
            {
                string o = Adb.Run(adb, "-s " + serial + " shell " + cmd, 15000);
                return (o == null) ? "" : o.Trim();
            }
            catch (Exception) { return ""; }
        }

        private static string GetPropSpec(string adb, string serial, string name)
        {
            return ShellSpec(adb, serial, "getprop " + name);
        }

        private static string FirstLine(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Only the text before the first '\n' is kept, trimmed, so a trailing '\r' is dropped
            // too.
            int nl = text.IndexOf('\n');
            return (nl < 0) ? text.Trim() : text.Substring(0, nl).Trim();
        }

        private static string FormatFreqKhz(string khz)
        {
            double v;
            // Input is in kHz and parsed invariantly. Non-numbers, zero and negatives give
            // "Недоступно".
            if (!double.TryParse(khz, System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out v) || v <= 0)
                return "Недоступно";
            // "1804800" is 1.8048 GHz, rounded to 1.8 and shown as "1.8 ГГц"; "900000" shows as
            // "900 МГц". The output uses the current culture's decimal separator.
            if (v >= 1000000) return Math.Round(v / 1000000.0, 2).ToString("0.##") + " ГГц";
            return Math.Round(v / 1000.0, 0).ToString("0") + " МГц";
        }

        private static string FormatGigabytes(long val)
        {
            if (val <= 0) return "Недоступно";
            // The value is taken as megabytes: 3900 gives 3.808, shown as "3.8 ГБ".
            return Math.Round(val / 1024.0, 1).ToString("0.#") + " ГБ";
        }

        private static void ParseDfMount(string dfOut, string mount, out string size, out string used)
        {
            // These defaults stay when no line matches the mount.
            size = "Недоступно";
            used = "Недоступно";
            string[] lines = dfOut.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                string[] p = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length < 4) continue;
                // The mount point is taken as the last column. A match needs at least four columns
                // and is compared exactly, case included.
                string m = p[p.Length - 1];
                if (!string.Equals(m, mount, StringComparison.Ordinal)) continue;
                // p: имя, size, used, [avail,] use%, mount — блоки в КБ.
                string s = p[1];
                string u = p[2];
                // A line whose size column holds '%' is skipped, and the search goes on. The first
                // usable matching line wins.
                if (string.IsNullOrEmpty(s) || s.IndexOf('%') >= 0) continue;
                size = HumanBytes(s);
                used = HumanBytes(u);
                break;
            }
        }

        private static string HumanBytes(string val)
        {
            long b;
            // Values are kilobytes. 52428800 becomes "50 ГБ", while 51200 is 0.049 GB, below 0.1,
            // and becomes "50 МБ". Non-numeric or non-positive text is returned unchanged.
            if (long.TryParse(val, out b) && b > 0)
            {
                double gb = b / (1024.0 * 1024.0);
                if (gb >= 0.1) return Math.Round(gb, 1).ToString("0.#") + " ГБ";
                double mb = b / 1024.0;
                if (mb >= 0.1) return Math.Round(mb, 0).ToString("0") + " МБ";
                return b.ToString() + " КБ";
            }
            return val;
        }

        private static string CellNameFromCode(int code)
        {
            // Maps a numeric mobile network type to a short name. Codes outside 1..20 give "".
            switch (code)
            {
                case 1: return "GPRS";
                case 2: return "EDGE";
                case 3: return "UMTS";
                case 4: return "CDMA";
                case 5: return "EVDO_0";
                case 6: return "EVDO_A";
                case 7: return "1xRTT";
                case 8: return "HSDPA";
                case 9: return "HSUPA";
                case 10: return "HSPA";
                case 11: return "iDEN";
                case 12: return "EVDO_B";
                case 13: return "LTE";
                case 14: return "EHRPD";
                case 15: return "HSPAP";
                case 16: return "GSM";
                case 17: return "TD_SCDMA";
                case 18: return "IWLAN";
                case 19: return "LTE_CA";
                case 20: return "NR";
                default: return "";
            }
        }
    }
}
