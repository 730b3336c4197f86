/*
 * Runs the device-tab actions. It captures a screenshot over adb and shows it in a ScreenshotForm,
 * and it starts scrcpy after finding it or unpacking it from an archive. It also drives the
 * device-template tab, which gathers settings and app data from a device and saves them as
 * preset.json plus pulled APK files. Blocking adb work runs on pool threads, and results go back
 * to the UI thread through BeginInvoke or through AppendTplData, which forwards itself. Template
 * saving asks for a folder and the section choices on the UI thread first, then filters the
 * gathered template by those choices before writing it and pulling each APK with up to three
 * tries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using System.Threading;
using System.Runtime.Serialization.Json;
using System.Drawing.Imaging;

namespace LorroVel
{
    public partial class MainForm : Form
    {
        // для скачивания скриншота делаем пробуждение экрана
        private void BtnScreenshot_Click(object sender, EventArgs e)
        {
            // A null serial means no device is chosen, so nothing is queued and the user is told
            // to refresh the list.
            string serial = GetComboSerial(cboDev);
            if (serial == null) { LogDev("Не выбрано устройство. Нажмите \"Обновить устройства\"."); return; }
            LogDev("--> Создание скриншота...");

            // adb calls can block for seconds, so they run on a pool thread; every control update
            // from here goes back through BeginInvoke.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string adb = CurrentAdbPath();

                    // пробуждаем экран и убираем блокировку клавиатуры (без пароля)
                    try
                    {
                        // Waking the screen and dismissing the keyguard are best effort, each with
                        // a 10000 ms timeout; any failure is swallowed so the capture is still
                        // tried, and the 500 ms pause gives the screen time to redraw first.
                        Adb.Run(adb, "-s " + serial + " shell input keyevent KEYCODE_WAKEUP", 10000);
                        Adb.Run(adb, "-s " + serial + " shell wm dismiss-keyguard", 10000);
                        Thread.Sleep(500);
                    }
                    catch (Exception) { }

                    // exec-out passes the PNG bytes straight to stdout and RunBytes returns them
                    // raw; a null or empty result is treated as a failed capture.
                    byte[] raw = Adb.RunBytes(adb, "-s " + serial + " exec-out screencap -p");
                    if (raw == null || raw.Length == 0)
                    {
                        BeginInvoke((Action)delegate { LogDev("Не удалось получить скриншот."); });
                        return;
                    }
                    Bitmap bmp;
                    // A Bitmap made from a stream needs that stream for its whole life, so the
                    // stream is left open (a MemoryStream holds nothing else to release). The raw
                    // bytes are also passed to the form separately, for saving the original PNG.
                    MemoryStream ms = new MemoryStream(raw);
                    bmp = new Bitmap(ms);
                    // The device name, bitmap and raw bytes are captured by the closure below and
                    // handed to ScreenshotForm together.
                    string deviceName = GetDeviceNameForFile(cboDev);
                    BeginInvoke((Action)delegate
                    {
                        ScreenshotForm sf = new ScreenshotForm(bmp, raw, deviceName);
                        sf.StartPosition = FormStartPosition.Manual;
                        // Location is only honoured when StartPosition is Manual, so that is set
                        // first and CenterOverMain supplies the point.
                        sf.Location = CenterOverMain(sf);
                        // Show with an owner keeps the form non-modal, so several screenshot
                        // windows can be open at once.
                        sf.Show(this);
                        LogDev("Скриншот получен.");
                    });
                }
                catch (Exception ex)
                {
                    // The exception is captured by the closure and its message is written to the
                    // log on the UI thread.
                    BeginInvoke((Action)delegate { LogDev("ОШИБКА: " + ex.Message); });
                }
            });
        }

        private void BtnScrcpy_Click(object sender, EventArgs e)
        {
            string serial = GetComboSerial(cboDev);
            if (serial == null) { LogDev("Не выбрано устройство. Нажмите \"Обновить устройства\"."); return; }

            // FindScrcpy may unpack archives, so this click can write files into the tools folder
            // before anything starts.
            string path = FindScrcpy();
            if (path == null)
            {
                LogDev("scrcpy.exe не найден. Скачайте архив scrcpy (https://github.com/Genymobile/scrcpy) и положите его в папку tools рядом с программой — нужные файлы будут извлечены автоматически.");
                return;
            }
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = path;
                psi.Arguments = "-s " + serial;
                // With shell execute the program starts as a separate process; nothing here waits
                // for it or watches its exit.
                psi.UseShellExecute = true;
                Process.Start(psi);
                LogDev("Запущен scrcpy для " + serial);
            }
            catch (Exception ex)
            {
                LogDev("ОШИБКА: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks in order: tools\scrcpy.exe, then scrcpy.exe in each direct subfolder of tools,
        /// then next to the program, then each PATH entry, and the first hit wins. Only when all of
        /// these miss does extraction run. Example: with tools\scrcpy-win64\scrcpy.exe present, the
        /// second step returns it and no zip is opened.
        /// </summary>
        private static string FindScrcpy()
        {
            string name = "scrcpy.exe";
            string tools = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools");
            string t = Path.Combine(tools, name);
            if (File.Exists(t)) return t;

            if (Directory.Exists(tools))
            {
                try
                {
                    // Only one level of subfolders is searched; an error while listing them is
                    // ignored and the search moves on.
                    foreach (string d in Directory.GetDirectories(tools))
                    {
                        string cand = Path.Combine(d, name);
                        if (File.Exists(cand)) return cand;
                    }
                }
                catch (Exception) { }
            }

            string local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
            if (File.Exists(local)) return local;

            string path = Environment.GetEnvironmentVariable("PATH");
            if (path != null)
            {
                // PATH is split on ';' and each entry is trimmed of spaces and quotes; an entry
                // that makes Path.Combine throw is caught and skipped.
                string[] parts = path.Split(';');
                foreach (string p in parts)
                {
                    try
                    {
                        string cand = Path.Combine(p.Trim().Trim('"'), name);
                        if (File.Exists(cand)) return cand;
                    }
                    catch (Exception) { }
                }
            }

            // извлечение из архивов в tools (поиск scrcpy.exe внутри zip)
            return TryExtractScrcpy(tools);
        }

        /// <summary>
        /// Each zip is unpacked into toolsDir with its inner folder layout, and existing files are
        /// overwritten. The first archive holding a scrcpy.exe entry ends the loop with that path,
        /// while archives without one are still fully extracted. A failure inside one archive drops
        /// it and goes on to the next, leaving the files already written.
        /// </summary>
        private static string TryExtractScrcpy(string toolsDir)
        {
            if (toolsDir == null || !Directory.Exists(toolsDir)) return null;
            string[] zips;
            try { zips = Directory.GetFiles(toolsDir, "*.zip"); }
            catch (Exception) { return null; }

            foreach (string zip in zips)
            {
                try
                {
                    List<ZipEntry> entries = MiniZip.ReadEntries(zip);
                    string exePath = null;
                    foreach (ZipEntry ent in entries)
                    {
                        // Names ending in '/' are folder entries; the folders are made instead
                        // from each file's own path below.
                        if (ent.Name.EndsWith("/", StringComparison.Ordinal)) continue;
                        // A null from SafeCombine means the entry resolves outside toolsDir or is
                        // not a valid path, so that entry is skipped.
                        string dest = SafeCombine(toolsDir, ent.Name);
                        if (dest == null) continue;
                        byte[] data = MiniZip.ReadEntryData(zip, ent);
                        string dir = Path.GetDirectoryName(dest);
                        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                        File.WriteAllBytes(dest, data);
                        // The match uses the file name alone and ignores case; if one archive
                        // holds several, the last one written is returned.
                        if (string.Equals(Path.GetFileName(ent.Name), "scrcpy.exe", StringComparison.OrdinalIgnoreCase))
                            exePath = dest;
                    }
                    if (exePath != null) return exePath;
                }
                catch (Exception) { }
            }
            return null;
        }

        /// <summary>
        /// Both paths go through GetFullPath so "..\" parts are resolved before the prefix test.
        /// Example: base C:\app\tools with entry "..\x.dll" resolves to C:\app\x.dll, which fails
        /// the test and gives null. Any exception from a malformed path also gives null.
        /// </summary>
        private static string SafeCombine(string baseDir, string entry)
        {
            try
            {
                string full = Path.GetFullPath(Path.Combine(baseDir, entry));
                string basePath = Path.GetFullPath(baseDir);
                if (!full.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)) return null;
                return full;
            }
            catch (Exception) { return null; }
        }

        private void LogDev(string message)
        {
            // Each message gets an HH:mm:ss time stamp and a trailing newline before it goes to
            // the shared terminal output.
            AppendTerm(DateTime.Now.ToString("HH:mm:ss") + "  " + message + Environment.NewLine);
        }

        // ------------------------------------------------------------------
        //  ВКЛАДКА "ШАБЛОНЫ УСТРОЙСТВ"
        // ------------------------------------------------------------------
        private void BtnTplDevicesRefresh_Click(object sender, EventArgs e)
        {
            LogTpl("--> Поиск устройств");
            UpdateDevicesUi(cboTplDevices, null, false);
        }

        private void BtnTplGet_Click(object sender, EventArgs e)
        {
            string serial = GetComboSerial(cboTplDevices);
            if (serial == null) { LogTpl("Не выбрано устройство. Нажмите \"Обновить устройства\"."); return; }

            // Output and progress are reset before the work is queued, so an earlier result is not
            // shown during the new fetch.
            txtTplData.Text = "";
            prgTpl.Style = ProgressBarStyle.Continuous;
            prgTpl.Value = 0;
            lblTplProgress.Text = "Получение данных...";
            LogTpl("--> Получение данных с устройства...");

            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string adb = CurrentAdbPath();
                    // The progress callback is invoked from this worker thread, and it passes the
                    // done and total counts on to UpdateTplProgress.
                    string data = BuildTemplateData(adb, serial, delegate(int done, int total) { UpdateTplProgress(done, total); });
                    BeginInvoke((Action)delegate
                    {
                        txtTplData.Text = data;
                        lblTplProgress.Text = "Готово";
                        LogTpl("Данные получены.");
                    });
                }
                catch (Exception ex)
                {
                    BeginInvoke((Action)delegate
                    {
                        lblTplProgress.Text = "Ошибка";
                        LogTpl("ОШИБКА: " + ex.Message);
                    });
                }
            });
        }

        /// <summary>
        /// Folder and options are settled on the UI thread before anything is queued; cancelling
        /// either dialog ends the click without creating anything.
        /// </summary>
        private void BtnTplSave_Click(object sender, EventArgs e)
        {
            string serial = GetComboSerial(cboTplDevices);
            if (serial == null) { LogTpl("Не выбрано устройство. Нажмите \"Обновить устройства\"."); return; }

            string folder = txtTplFolder.Text.Trim();
            // An empty or missing folder opens a picker, and the folder in use is written back to
            // the text box so the next save reuses it.
            if (folder.Length == 0 || !Directory.Exists(folder))
            {
                FolderBrowserDialog dlg = new FolderBrowserDialog();
                dlg.Description = "Выберите папку, в которую будет сохранён шаблон устройства";
                dlg.ShowNewFolderButton = true;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                folder = dlg.SelectedPath;
                if (folder.Length == 0) return;
            }
            txtTplFolder.Text = folder;

            // The choices are copied to locals so the worker closure reads plain values instead of
            // the dialog.
            TemplateSaveOptionsForm selForm = new TemplateSaveOptionsForm();
            if (selForm.ShowDialog(this) != DialogResult.OK) return;
            bool saveDevice = selForm.SaveDevice;
            bool saveGlobal = selForm.SaveGlobal;
            bool saveSecure = selForm.SaveSecure;
            bool saveSystem = selForm.SaveSystem;
            bool saveUserApps = selForm.SaveUserApps;
            bool saveSysApps = selForm.SaveSysApps;
            bool saveLauncher = selForm.SaveLauncher;

            // The subfolder is the device name plus a time stamp to the second, so two saves
            // within the same second use the same folder; CreateDirectory on an existing folder
            // does not fail.
            string folderName = GetDeviceNameForFile(cboTplDevices) + "_" + DateTime.Now.ToString("ddMMyyHHmmss");
            string deviceFolder = Path.Combine(folder, folderName);
            try
            {
                Directory.CreateDirectory(deviceFolder);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Не удалось создать папку: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string jsonPath = Path.Combine(deviceFolder, "preset.json");
            string apkFolder = Path.Combine(deviceFolder, "APK");

            LogTpl("--> Создание шаблона: " + deviceFolder);
            txtTplData.Text = "";
            prgTpl.Style = ProgressBarStyle.Continuous;
            prgTpl.Value = 0;
            lblTplProgress.Text = "";

            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string adb = CurrentAdbPath();

                    // Собираем данные с устройства
                    DeviceTemplate t = GatherTemplateData(adb, serial);

                    // Фильтруем по флагам
                    if (!saveDevice)  t.DeviceInfo.Clear();
                    // Unchecked sections are cleared in the gathered object before it is written
                    // to preset.json.
                    if (!saveGlobal)  t.Global.Clear();
                    if (!saveSecure)  t.Secure.Clear();
                    if (!saveSystem)  t.System.Clear();
                    if (!saveLauncher) { t.DefaultLauncher = ""; t.LauncherInfo = ""; }
                    // With neither kind of app chosen only the package-path map is emptied;
                    // t.Packages is left as it is.
                    if (!saveUserApps && !saveSysApps)
                    {
                        t.PackagePaths.Clear();
                    }
                    else
                    {
                        // pm list packages -s gives the system packages, and any package not in
                        // that set counts as a user app. Example: with only user apps chosen, a
                        // package found in sysPkgs is dropped and one missing from it is kept.
                        HashSet<string> sysPkgs = ParsePackageSet(RunDeviceCmd(adb, serial, "shell pm list packages -s", 60000));
                        Dictionary<string, string> filtered = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (KeyValuePair<string, string> kv in t.PackagePaths)
                        {
                            bool isSys = sysPkgs.Contains(kv.Key);
                            if (isSys && saveSysApps)      filtered[kv.Key] = kv.Value;
                            else if (!isSys && saveUserApps) filtered[kv.Key] = kv.Value;
                        }
                        // The kept entries are collected apart because t.PackagePaths is being
                        // enumerated above, then refilled into the same dictionary object.
                        t.PackagePaths.Clear();
                        foreach (KeyValuePair<string, string> kv in filtered) t.PackagePaths[kv.Key] = kv.Value;
                    }

                    // Сохраняем preset.json
                    DeviceTemplateIO.Save(t, jsonPath);

                    // Создаём папку APK
                    try { Directory.CreateDirectory(apkFolder); } catch (Exception) { }

                    // Собираем список пакетов с APK
                    List<string> pkgsToPull = new List<string>();
                    // Packages come from t.Packages and are looked up in PackagePaths; only those
                    // with a non-empty device path are pulled.
                    foreach (string p in t.Packages)
                    {
                        if (!string.IsNullOrEmpty(t.PackagePaths[p])) pkgsToPull.Add(p);
                    }

                    BeginInvoke((Action)delegate
                    {
                        txtTplData.Text = TemplateToText(t) + Environment.NewLine
                            + "=== ЗАГРУЗКА APK ПРИЛОЖЕНИЙ ===" + Environment.NewLine
                            + "Всего приложений: " + pkgsToPull.Count;
                    });

                    // preset.json is already written at this point, so with nothing to pull the
                    // save finishes here.
                    if (pkgsToPull.Count == 0)
                    {
                        BeginInvoke((Action)delegate
                        {
                            lblTplProgress.Text = "Готово (APK не выбраны)";
                            LogTpl("Шаблон сохранён (без APK): " + deviceFolder);
                            MessageBox.Show(this, "Шаблон сохранён (без APK).\n\nПапка: " + deviceFolder,
                                "Сохранение завершено", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        });
                        return;
                    }

                    // Загружаем APK каждого пакета
                    int total = pkgsToPull.Count;
                    // done grows after every package whether or not its pull succeeded, so it
                    // counts packages processed.
                    int done = 0;
                    foreach (string pkg in pkgsToPull)
                    {
                        // The number is taken now: done is already larger when the delegate runs.
                        int number = done + 1;
                        BeginInvoke((Action)delegate
                        {
                            lblTplProgress.Text = "Скачивание APK: " + pkg + " (" + number + " из " + total + ")";
                        });
                        AppendTplData("Скачивание " + pkg + " ...");

                        string devPath = t.PackagePaths[pkg];
                        string localFile = Path.Combine(apkFolder, pkg + ".apk");
                        bool pulled = false;
                        // Up to three tries, each with a 300000 ms timeout; success is judged only
                        // by the local file existing afterwards, and an exception counts as a
                        // failed try.
                        for (int attempt = 0; attempt < 3 && !pulled; attempt++)
                        {
                            try
                            {
                                Adb.Run(adb, "-s " + serial + " pull \"" + devPath + "\" \"" + localFile + "\"", 300000);
                                pulled = File.Exists(localFile);
                            }
                            catch (Exception) { }
                        }
                        AppendTplData(pkg + ": " + (pulled ? "OK" : "ОШИБКА"));
                        if (!pulled)
                        {
                            BeginInvoke((Action)delegate { LogTpl("Не удалось сохранить APK: " + pkg); });
                        }
                        done++;
                        // Progress is reported straight from the worker thread after each package.
                        UpdateTplProgress(done, total);
                    }

                    BeginInvoke((Action)delegate
                    {
                        txtTplData.AppendText(Environment.NewLine + "Готово. Скачано APK: " + done + " из " + total);
                        lblTplProgress.Text = "Готово";
                        LogTpl("Шаблон сохранён: " + deviceFolder + " (APK: " + apkFolder + ")");
                        MessageBox.Show(this,
                            "Шаблон сохранён.\n\nПапка: " + deviceFolder
                            + "\nAPK приложений: " + done + " из " + total
                            + "\nПапка с APK: " + apkFolder,
                            "Сохранение завершено", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    });
                }
                catch (Exception ex)
                {
                    BeginInvoke((Action)delegate
                    {
                        lblTplProgress.Text = "Ошибка";
                        LogTpl("ОШИБКА: " + ex.Message);
                    });
                }
            });
        }

        /// <summary>
        /// Off the UI thread it posts itself to the text box's thread and returns; on it, it
        /// appends the line and moves the caret to the end so the newest line stays in view.
        /// BeginInvoke queues calls in order, so lines keep their order.
        /// </summary>
        private void AppendTplData(string line)
        {
            if (txtTplData.InvokeRequired)
            {
                txtTplData.BeginInvoke((Action)delegate { AppendTplData(line); });
                return;
            }
            txtTplData.AppendText(line + Environment.NewLine);
            txtTplData.SelectionStart = txtTplData.TextLength;
            txtTplData.ScrollToCaret();
        }

        private void BtnTplBrowse_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog dlg = new FolderBrowserDialog();
            dlg.Description = "Выберите папку шаблона устройства";
            dlg.ShowNewFolderButton = true;
            string cur = txtTplFolder.Text.Trim();
            // The current folder is preselected only when it exists; cancelling leaves the text
            // box unchanged.
            if (Directory.Exists(cur)) dlg.SelectedPath = cur;
            if (dlg.ShowDialog(this) == DialogResult.OK) txtTplFolder.Text = dlg.SelectedPath;
        }
    }
}
