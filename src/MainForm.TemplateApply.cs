/*
 * Loads a device template from preset.json and applies it to an Android device over adb, and also
 * reads a device's state into a template or a text report. The click handler checks the folder and
 * template on the UI thread and asks which sections to sync. It then hands off to a thread-pool
 * worker, which reads the device's package lists, builds the install, uninstall and disable sets,
 * and asks for confirmation through a blocking Invoke. After confirmation it runs the adb commands
 * in a fixed order. Worker code reaches controls only through Invoke or BeginInvoke, and
 * UpdateTplProgress, LogTpl and UpdateProgress marshal themselves when called off the UI thread.
 * RunDeviceCmd turns any adb exception into a fixed error text, which the parsers and
 * CleanSavedValue treat as no data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace LorroVel
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Everything up to ThreadPool.QueueUserWorkItem runs on the UI thread, so dialogs, combo
        /// access and option reading happen there. The worker closure only captures the resulting
        /// values: folder, the template t, serial and the six sync flags.
        /// </summary>
        private void BtnTplLoad_Click(object sender, EventArgs e)
        {
            // An empty or missing folder path opens the folder picker. An existing path is used
            // directly without asking.
            string folder = txtTplFolder.Text.Trim();

            if (folder.Length == 0 || !Directory.Exists(folder))
            {
                var fb = new FolderBrowserDialog();
                fb.Description = "Выберите папку с шаблоном устройства";
                fb.ShowNewFolderButton = false;

                // Cancelling the picker, or getting an empty path back, ends the handler with no
                // message and no log entry.
                if (fb.ShowDialog(this) != DialogResult.OK)
                {
                    fb.Dispose();
                    return;
                }

                folder = fb.SelectedPath;
                fb.Dispose();
                if (folder.Length == 0)
                {
                    return;
                }
            }

            // The chosen folder is written back to the text box, so the next click reuses it
            // without showing the picker again.
            txtTplFolder.Text = folder;

            // The template file name is fixed. Only preset.json inside the folder is read.
            string jsonPath = Path.Combine(folder, "preset.json");
            if (!File.Exists(jsonPath))
            {
                MessageBox.Show(this, "В выбранной папке не найден файл шаблона \"preset.json\".", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                LogTpl("ОШИБКА: файл шаблона не найден в выбранной папке.");
                return;
            }

            DeviceTemplate t;
            try
            {
                // Any exception from DeviceTemplateIO.Load is reported to the user and stops the
                // handler. No partial template is ever applied.
                t = DeviceTemplateIO.Load(jsonPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Ошибка загрузки шаблона: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                LogTpl("ОШИБКА загрузки шаблона: " + ex.Message);
                return;
            }

            // The template is rejected as empty only when DeviceInfo, Global, Secure, System,
            // PackagePaths and LauncherInfo all hold nothing.
            if (t.DeviceInfo.Count == 0 && t.Global.Count == 0 && t.Secure.Count == 0 && t.System.Count == 0 && t.PackagePaths.Count == 0 && string.IsNullOrEmpty(t.LauncherInfo))
            {
                MessageBox.Show(this, "Выбранный файл не содержит данных шаблона.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                LogTpl("ОШИБКА: файл шаблона пуст.");
                return;
            }

            // The serial is read on the UI thread before the worker starts, because GetComboSerial
            // may change SelectedIndex when nothing is selected. A null result means the combo has
            // no items at all.
            string serial = GetComboSerial(cboTplDevices);
            if (serial == null)
            {
                LogTpl("Не выбрано устройство. Нажмите \"Обновить устройства\".");
                return;
            }

            // Чекбоксы — что синхронизировать.
            var syncForm = new TemplateSaveOptionsForm("Что синхронизировать", "Выберите, что применить к устройству из шаблона:", "Применить");
            // Cancelling the options dialog stops the handler before anything is shown or sent to
            // the device.
            if (syncForm.ShowDialog(this) != DialogResult.OK)
            {
                syncForm.Dispose();
                return;
            }

            // The flags are copied into locals before Dispose, so the worker never touches the
            // disposed form.
            bool syncGlobal = syncForm.SaveGlobal;
            bool syncSecure = syncForm.SaveSecure;
            bool syncSystem = syncForm.SaveSystem;
            bool syncUserApps = syncForm.SaveUserApps;
            bool syncSysApps = syncForm.SaveSysApps;
            bool syncLauncher = syncForm.SaveLauncher;
            syncForm.Dispose();

            // The loaded template is shown as text before applying. The result report is appended
            // to this same box later.
            txtTplData.Text = TemplateToText(t);
            LogTpl("--> Применение шаблона: " + Path.GetFileName(folder));
            // The progress bar is reset here. The worker then drives it through UpdateTplProgress.
            prgTpl.Style = ProgressBarStyle.Continuous;
            prgTpl.Value = 0;
            lblTplProgress.Text = "";

            ThreadPool.QueueUserWorkItem(
                delegate(object a)
                {
                    try
                    {
                        // From here on the code runs on a pool thread. Each exit path posts its
                        // message back with BeginInvoke.
                        string adb = CurrentAdbPath();

                        // Проверяем, доступно ли устройство — чтобы чётко объяснить
                        // "0 пакетов" для выключенного/не авторизованного устройства.
                        if (!IsDeviceAvailable(adb, serial))
                        {
                            // An unavailable device stops the run before any package query, so the
                            // user sees a clear reason instead of empty package lists.
                            this.BeginInvoke(new Action(delegate
                            {
                                lblTplProgress.Text = "Устройство недоступно";
                                MessageBox.Show(this,
                                    "Устройство '" + serial + "' не подключено или не авторизовано.\n" +
                                    "Подключите устройство и нажмите \"Обновить устройства\", затем повторите применение шаблона.",
                                    "Устройство недоступно", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                LogTpl("Устройство недоступно: " + serial);
                            }));
                            return;
                        }

                        // Both lists go through ParsePackageSet, so they compare package names
                        // case-insensitively. An adb failure gives an empty set rather than an
                        // exception.
                        HashSet<string> deviceAll = ParsePackageSet(RunDeviceCmd(adb, serial, "shell pm list packages", 60000));
                        HashSet<string> deviceSys = ParsePackageSet(RunDeviceCmd(adb, serial, "shell pm list packages -s", 60000));

                        // Both lists stay empty when app sync is off, so the install and uninstall
                        // steps then do nothing.
                        var toInstall = new List<string>();
                        var toUninstall = new List<string>();

                        // Пользователь отказался синхронизировать что-то вообще — очищаем соответствующие секции шаблона.
                        if (!syncGlobal) t.Global.Clear();
                        // Clearing a section on this freshly loaded template makes
                        // BuildSettingsLines skip it. The template file on disk is not changed.
                        if (!syncSecure) t.Secure.Clear();
                        if (!syncSystem) t.System.Clear();

                        // The whole app-sync block runs only when at least one of the two app
                        // checkboxes is ticked.
                        if (syncUserApps || syncSysApps)
                        {
                            // Пустой список при включённой синхронизации приложений = с устройства
                            // будут удалены ВСЕ приложения, поэтому применение отменяется.
                            if (t.Packages.Count == 0)
                            {
                                // The name is taken here because the closure posted to the UI
                                // thread shows it in the message.
                                string folderName = Path.GetFileName(folder);
                                this.BeginInvoke(new Action(delegate
                                {
                                    MessageBox.Show(this,
                                        "Шаблон '" + folderName + "' не содержит списка приложений.\n" +
                                        "Применение отменено: иначе со устройства были бы удалены ВСЕ приложения.",
                                        "Ошибка шаблона", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                    LogTpl("ОТМЕНЕНО: в шаблоне пустой список приложений.");
                                }));
                                return;
                            }

                            // Пустой список пакетов устройства — сбой adb (на устройстве всегда есть
                            // пакеты): иначе приложения были бы ошибочно установлены или удалены.
                            if (deviceAll.Count == 0 || deviceSys.Count == 0)
                            {
                                // An adb failure shows up here as an empty set, since
                                // RunDeviceCmd's error text has no "package:" lines. Stopping here
                                // keeps every device package from being seen as missing or extra.
                                this.BeginInvoke(new Action(delegate
                                {
                                    LogTpl("ОШИБКА: не удалось получить список приложений устройства. Применение отменено.");
                                }));
                                return;
                            }

                            // Синхронизация приложений — по тем же галочкам: пользователя/системы.
                            // Если отмечена только одна из галочек, список шаблона с неё ограничивается.
                            if (syncUserApps && !syncSysApps)
                            {
                                // Оставляем только приложения пользователя (не системные).
                                foreach (string sysPkg in deviceSys) { t.PackagePaths.Remove(sysPkg); }
                            }
                            else if (!syncUserApps && syncSysApps)
                            {
                                // Оставляем только системные приложения.
                                var keep = new List<string>();
                                // This is a two-pass filter, so the dictionary is never changed
                                // while it is being enumerated. Keys also present in deviceSys are
                                // kept and all others are removed.
                                foreach (KeyValuePair<string, string> kv in t.PackagePaths) { if (deviceSys.Contains(kv.Key)) keep.Add(kv.Key); }
                                var drop = new List<string>();
                                foreach (string pkg in t.PackagePaths.Keys) { if (!keep.Contains(pkg)) drop.Add(pkg); }
                                foreach (string pkg in drop) { t.PackagePaths.Remove(pkg); }
                            }

                            // The template set uses the same case-insensitive comparer as the
                            // device sets, so a name differing only in case still counts as
                            // present.
                            var tplPkgSet = new HashSet<string>(t.Packages, StringComparer.OrdinalIgnoreCase);
                            foreach (string pkg in t.Packages)
                            {
                                // A package is installed only when the device lacks it and the
                                // file "<package>.apk" exists in t.ApkFolder. Missing APK files
                                // are skipped without any report.
                                if (!deviceAll.Contains(pkg) && File.Exists(Path.Combine(t.ApkFolder, pkg + ".apk")))
                                    toInstall.Add(pkg);
                            }
                            // Удаляются только лишние приложения выбранного вида (пользовательские/системные).
                            foreach (string pkg in deviceAll)
                            {
                                // A device package absent from the template is removed only if its
                                // kind is selected. For example, with only the user checkbox
                                // ticked, an extra user app is uninstalled but an extra system app
                                // is kept.
                                if (!tplPkgSet.Contains(pkg) && (deviceSys.Contains(pkg) ? syncSysApps : syncUserApps))
                                    toUninstall.Add(pkg);
                            }
                        }

                        // настройки без отдельного чекбокса управляются общей галкой настроек (global/secure/system).
                        List<string[]> settingsLines = BuildSettingsLines(t);
                        // Disabling is tied to app sync. Only template-disabled packages that are
                        // currently on the device are listed, so absent ones are never sent to pm.
                        List<string> toDisable = new List<string>();
                        if (syncUserApps || syncSysApps)
                        {
                            foreach (string pkg in t.DisabledApps)
                            {
                                if (deviceAll.Contains(pkg)) toDisable.Add(pkg);
                            }
                        }

                        // ---- Предварительный просмотр перед проведением операций ----
                        bool proceed = false;
                        try
                        {
                            // Invoke blocks this worker until the modal confirmation closes on the
                            // UI thread. The dialog previews every planned change, and the
                            // launcher is passed only when that checkbox is on.
                            proceed = (bool)this.Invoke(new Func<bool>(delegate
                            {
                                using (var confirm = new TemplateApplyConfirmForm(toInstall, toUninstall, toDisable, settingsLines, syncLauncher ? t.DefaultLauncher : ""))
                                {
                                    return confirm.ShowDialog(this) == DialogResult.OK;
                                }
                            }));
                        }
                        catch (Exception)
                        {
                            // Any exception while showing the confirmation counts as a refusal, so
                            // nothing is changed on the device.
                            proceed = false;
                        }

                        if (!proceed)
                        {
                            this.BeginInvoke(new Action(delegate
                            {
                                LogTpl("Применение отменено.");
                            }));
                            return;
                        }

                        var sb = new StringBuilder();
                        var failedUninstall = new List<string>();
                        // These counters, failedUninstall and sb are written only on this worker.
                        // The final closure reads them after all steps have finished.
                        int removedFull = 0, removedForUser = 0;

                        // There is one step per install, uninstall, disable and setting, plus one
                        // for the launcher when it will be set. For example, 2 + 3 + 1 + 4 + 1 =
                        // 11. The disable check and the launcher restart are not counted.
                        int totalSteps = toInstall.Count + toUninstall.Count + toDisable.Count + settingsLines.Count + (syncLauncher && !string.IsNullOrEmpty(t.DefaultLauncher) ? 1 : 0);
                        int doneSteps = 0;

                        // 1) Установка недостающих приложений
                        foreach (string pkg in toInstall)
                        {
                            string apk = Path.Combine(t.ApkFolder, pkg + ".apk");
                            // The APK path is wrapped in double quotes for the host command line,
                            // and "-r" allows replacing an existing install. The timeout is five
                            // minutes, longer than for other commands. Empty output is reported as
                            // OK and anything else is logged as is.
                            string output = RunDeviceCmd(adb, serial, "install -r \"" + apk + "\"", 300000);
                            sb.AppendLine("Установка " + pkg + ": " + (string.IsNullOrEmpty(output) ? "OK" : output));
                            doneSteps++;
                            UpdateTplProgress(doneSteps, totalSteps);
                        }

                        // 2) Удаление лишних приложений
                        // Системные приложения удаляются только для пользователя 0, остальные — полностью.
                        // Не удалившиеся собираются в отдельный список.
                        foreach (string pkg in toUninstall)
                        {
                            bool isSys = deviceSys.Contains(pkg);
                            // System packages are removed only for user 0 through pm, and other
                            // packages go through adb uninstall. The same choice sets the label
                            // written to the report.
                            string cmd = isSys ? "shell pm uninstall --user 0 " + pkg : "uninstall " + pkg;
                            string output = RunDeviceCmd(adb, serial, cmd, 60000);
                            // Packages that IsDeleteFailed rejects go into failedUninstall and are
                            // left out of both removal counters. They are offered for disabling at
                            // the end.
                            if (IsDeleteFailed(output))
                            {
                                failedUninstall.Add(pkg);
                            }
                            else if (!isSys) removedFull++;
                            else removedForUser++;
                            sb.AppendLine("Удаление " + pkg + " (" + (isSys ? "для пользователя 0" : "полностью") + "): " + (string.IsNullOrEmpty(output) ? "OK" : output));
                            doneSteps++;
                            UpdateTplProgress(doneSteps, totalSteps);
                        }

                        // 2.5) Отключаем приложения, которые отключены в шаблоне
                        // и установлены на устройстве.
                        foreach (string pkg in toDisable)
                        {
                            // Each package is disabled for user 0 and then force-stopped. Both
                            // outputs are logged, and a failure in either does not stop the loop.
                            string disableOut = RunDeviceCmd(adb, serial, "shell pm disable-user --user 0 " + pkg, 60000);
                            string stopOut = RunDeviceCmd(adb, serial, "shell am force-stop " + pkg, 30000);
                            sb.AppendLine("Отключение " + pkg + ": " + (string.IsNullOrEmpty(disableOut) ? "OK" : disableOut) + "; остановка: " + (string.IsNullOrEmpty(stopOut) ? "OK" : stopOut));
                            doneSteps++;
                            UpdateTplProgress(doneSteps, totalSteps);
                        }

                        // Верификация: сверяем, реально ли отключились приложения из шаблона.
                        if (toDisable.Count > 0)
                        {
                            // The check re-reads the device's disabled list and compares it with
                            // toDisable. It only writes to the report and never retries.
                            HashSet<string> nowDisabled = ParsePackageSet(RunDeviceCmd(adb, serial, "shell pm list packages -d", 60000));
                            var notDisabled = new List<string>();
                            foreach (string p in toDisable) { if (!nowDisabled.Contains(p)) notDisabled.Add(p); }
                            if (notDisabled.Count == 0)
                            {
                                sb.AppendLine("Проверка: все " + toDisable.Count + " приложений отключены в системе.");
                            }
                            else
                            {
                                sb.AppendLine("Проверка: не отключились (" + notDisabled.Count + " из " + toDisable.Count + "): " + string.Join(", ", notDisabled.ToArray()));
                            }
                        }

                        // 3) Лаунчер по умолчанию
                        if (syncLauncher && !string.IsNullOrEmpty(t.DefaultLauncher))
                        {
                            // The component is passed through QuoteDeviceArg, so it reaches the
                            // device shell as a single quoted word.
                            string output = RunDeviceCmd(adb, serial, "shell cmd package set-home-activity " + QuoteDeviceArg(t.DefaultLauncher), 30000);
                            sb.AppendLine("Домашний экран: " + t.DefaultLauncher + " -> " + (string.IsNullOrEmpty(output) ? "OK" : output));
                            doneSteps++;
                            UpdateTplProgress(doneSteps, totalSteps);
                        }

                        // 3.5) Перезапуск лаунчера — обновляет меню домашнего экрана после
                        // disable/uninstall (иначе остаётся старое).
                        if (toDisable.Count > 0 || toUninstall.Count > 0)
                        {
                            // The restart runs only when apps were uninstalled or disabled. It
                            // follows the launcher step, so the launcher that is restarted is the
                            // newly set one.
                            string restartOut = RestartHomeLauncher(adb, serial);
                            sb.AppendLine("Перезапуск лаунчера для обновления меню: " + restartOut);
                        }

                        // 4) Системные настройки
                        foreach (string[] item in settingsLines)
                        {
                            // The namespace and key come from BuildSettingsLines, and only the
                            // value is quoted. The command output is ignored, so the report states
                            // the value as set either way.
                            RunDeviceCmd(adb, serial, "shell settings put " + item[0] + " " + item[1] + " " + QuoteDeviceArg(item[2]), 30000);
                            sb.AppendLine("Настройка " + item[0] + "." + item[1] + " = " + item[2]);
                            doneSteps++;
                            UpdateTplProgress(doneSteps, totalSteps);
                        }

                        // Packages that failed to uninstall are left out of the removal counts and
                        // reported as a separate number only when there are any.
                        sb.AppendLine("Готово. Установлено: " + toInstall.Count + ", удалено полностью: " + removedFull + ", удалено для пользователя 0: " + removedForUser + (failedUninstall.Count > 0 ? ", не удалилось: " + failedUninstall.Count : "") + ", отключено: " + toDisable.Count + ", применено настроек: " + settingsLines.Count);

                        string resultText = sb.ToString();
                        // The report and the dialogs are posted to the UI thread. The worker ends
                        // right after queuing them.
                        this.BeginInvoke(new Action(delegate
                        {
                            txtTplData.AppendText(Environment.NewLine + Environment.NewLine + "=== РЕЗУЛЬТАТ ПРИМЕНЕНИЯ ===" + Environment.NewLine + resultText);
                            LogTpl("Шаблон применён.");
                            // The summary is built in a delegate so it can run either at once or
                            // after the offer to disable failed packages. extraDisabled is the
                            // number added by that offer.
                            Action<int> showResult = new Action<int>(delegate(int extraDisabled)
                            {
                                string message = "Шаблон применён.";
                                message += "\n\nУстановлено: " + toInstall.Count;
                                if (removedFull > 0) message += "\nУдалено полностью: " + removedFull;
                                if (removedForUser > 0) message += "\nУдалено для пользователя 0: " + removedForUser;
                                message += "\nОтключено: " + toDisable.Count;
                                if (extraDisabled > 0)
                                    message += (extraDisabled < failedUninstall.Count
                                        ? " (" + toDisable.Count + " по списку шаблона, + " + extraDisabled + " не удалившихся)"
                                        : " (+ " + extraDisabled + " из не удалившихся при удалении)");
                                message += "\nПрименено настроек: " + settingsLines.Count;
                                if (syncLauncher && !string.IsNullOrEmpty(t.DefaultLauncher)) message += "\nДомашний экран: " + t.DefaultLauncher;
                                MessageBox.Show(this, message, "Применение завершено", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            });
                            if (failedUninstall.Count > 0)
                            {
                                // The summary appears only through the callback given to
                                // OfferDisableAppsTpl. When agreed is true it shows all failed
                                // packages as extra disabled, and otherwise it shows 0.
                                OfferDisableAppsTpl(failedUninstall, serial, new Action<bool>(delegate(bool agreed)
                                {
                                    showResult(agreed ? failedUninstall.Count : 0);
                                }));
                            }
                            else showResult(0);
                        }));
                    }
                    catch (Exception ex)
                    {
                        // Any exception not caught earlier in the worker ends up here. Steps
                        // already run on the device stay done, and only the label and log show the
                        // error.
                        this.BeginInvoke(new Action(delegate
                        {
                            lblTplProgress.Text = "Ошибка";
                            LogTpl("ОШИБКА: " + ex.Message);
                        }));
                    }
                }
            );
        }

        /// <summary>Экранирует значение для командной строки adb и оболочки устройства.</summary>
        private static string QuoteDeviceArg(string value)
        {
            // The value is wrapped in single quotes for the device shell, with each quote inside
            // turned into '\'' (close, escaped quote, reopen). For example, it's becomes
            // 'it'\''s'. A null value becomes ''.
            string quoted = "'" + (value ?? "").Replace("'", "'\\''") + "'";
            // Each double quote is turned into \" and the backslashes before it are doubled. For
            // example, a"b becomes 'a\"b' and x\"y becomes 'x\\\"y', so the host command line
            // gives back the literal text.
            quoted = Regex.Replace(quoted, "(\\\\*)\"", delegate(Match m) { return m.Groups[1].Value + m.Groups[1].Value + "\\\""; });
            // Outer double quotes keep the whole single-quoted word as one argument on the host
            // command line.
            return "\"" + quoted + "\"";
        }

        /// <summary>Проверяет, есть ли выбранное устройство среди подключённых и авторизованных.</summary>
        private bool IsDeviceAvailable(string adb, string serial)
        {
            // Only the state "device", compared case-insensitively, counts as available. Offline,
            // unauthorized, unknown and error cases all give false.
            return string.Equals(GetDeviceState(adb, serial), "device", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Статус выбранного serial: device / offline / unauthorized или пустая строка.</summary>
        private string GetDeviceState(string adb, string serial)
        {
            // The serial is matched case-insensitively against every line from Adb.GetDevices, and
            // the state of the first matching line is returned.
            try
            {
                List<string> lines = Adb.GetDevices(adb);
                foreach (string l in lines)
                {
                    if (string.Equals(Adb.DeviceSerial(l), serial, StringComparison.OrdinalIgnoreCase))
                        return StateOf(l);
                }
            }
            catch (Exception)
            {
            }
            // An unknown serial or any exception from the adb calls gives an empty string, which
            // IsDeviceAvailable treats as unavailable.
            return "";
        }

        /// <summary>
        /// The rows are built in the order global, secure, system, and each holds {namespace, key,
        /// value}. The apply loop runs them in this same order.
        /// </summary>
        private List<string[]> BuildSettingsLines(DeviceTemplate t)
        {
            var lines = new List<string[]>();
            AddSafeLines(lines, "global", t.Global);
            AddSafeLines(lines, "secure", t.Secure);
            AddSafeLines(lines, "system", t.System);
            return lines;
        }

        private void AddSafeLines(List<string[]> lines, string ns, Dictionary<string, string> dict)
        {
            foreach (KeyValuePair<string, string> kv in dict)
            {
                // Only keys found in SafeSettings are applied. Other template keys are still saved
                // and shown but never written to the device.
                if (SafeSettings.Contains(kv.Key)) lines.Add(new[] { ns, kv.Key, kv.Value });
            }
        }

        /// <summary>
        /// Every query runs in sequence on the calling thread, each with its own timeout. A failing
        /// command leaves an empty or missing entry and the method still returns a template.
        /// </summary>
        private DeviceTemplate GatherTemplateData(string adb, string serial)
        {
            var t = new DeviceTemplate();

            // Информация об устройстве
            t.DeviceInfo["Модель"] = CleanSavedValue(RunDeviceCmd(adb, serial, "shell getprop ro.product.model", 30000));
            t.DeviceInfo["Производитель"] = CleanSavedValue(RunDeviceCmd(adb, serial, "shell getprop ro.product.manufacturer", 30000));
            t.DeviceInfo["Бренд"] = CleanSavedValue(RunDeviceCmd(adb, serial, "shell getprop ro.product.brand", 30000));
            t.DeviceInfo["Кодовое имя"] = CleanSavedValue(RunDeviceCmd(adb, serial, "shell getprop ro.product.device", 30000));
            t.DeviceInfo["Версия Android"] = CleanSavedValue(RunDeviceCmd(adb, serial, "shell getprop ro.build.version.release", 30000));
            t.DeviceInfo["SDK"] = CleanSavedValue(RunDeviceCmd(adb, serial, "shell getprop ro.build.version.sdk", 30000));
            t.DeviceInfo["Сборка"] = CleanSavedValue(RunDeviceCmd(adb, serial, "shell getprop ro.build.display.id", 30000));
            // Only the first line of the cleaned output is kept for screen size and density.
            t.DeviceInfo["Экран"] = CleanSavedValueFirstLine(RunDeviceCmd(adb, serial, "shell wm size", 30000));
            t.DeviceInfo["Плотность"] = CleanSavedValueFirstLine(RunDeviceCmd(adb, serial, "shell wm density", 30000));

            // Системные настройки
            FillSettingsDict(t.Global, RunDeviceCmd(adb, serial, "shell settings list global", 60000));
            FillSettingsDict(t.Secure, RunDeviceCmd(adb, serial, "shell settings list secure", 60000));
            FillSettingsDict(t.System, RunDeviceCmd(adb, serial, "shell settings list system", 60000));

            // Установленные приложения: пакет -> путь к apk на устройстве
            string pkgList = RunDeviceCmd(adb, serial, "shell pm list packages -f", 60000);
            string[] pkgLines = pkgList.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string l in pkgLines)
            {
                // A line has the form "package:<path>=<package>", and Substring(8) drops the
                // eight-character "package:" prefix.
                if (!l.StartsWith("package:", StringComparison.OrdinalIgnoreCase)) continue;
                string rest = l.Substring(8);
                // The last '=' is used because a path may contain '=' itself. For example,
                // "package:/data/app/x==/base.apk=com.x" gives the path "/data/app/x==/base.apk"
                // and the package "com.x".
                int idx = rest.LastIndexOf('=');
                if (idx < 0) continue;
                string path = rest.Substring(0, idx).Trim();
                string pkg = rest.Substring(idx + 1).Trim();
                if (pkg.Length == 0) continue;
                // A package listed twice keeps its last path.
                t.PackagePaths[pkg] = path;
            }

            // Лаунчер (стартовый экран) по умолчанию
            string homeOut = RunDeviceCmd(adb, serial, "shell cmd package resolve-activity --brief -a android.intent.action.MAIN -c android.intent.category.HOME", 30000);
            // DefaultLauncher gets just the component, while LauncherInfo keeps the raw resolve
            // output plus the full launcher dump for display.
            t.DefaultLauncher = ExtractComponent(homeOut);
            t.LauncherInfo = "Домашний экран: " + homeOut + Environment.NewLine + Environment.NewLine
                + RunDeviceCmd(adb, serial, "shell dumpsys launcher", 30000);

            // Отключённые приложения
            HashSet<string> disabled = ParsePackageSet(RunDeviceCmd(adb, serial, "shell pm list packages -d", 60000));
            // The disabled list is copied into a sorted list, so the saved order does not depend
            // on HashSet ordering.
            t.DisabledApps = new List<string>(disabled);
            t.DisabledApps.Sort(StringComparer.OrdinalIgnoreCase);

            return t;
        }

        /// <summary>Извлекает имя компонента (package/activity) из вывода resolve-activity --brief.</summary>
        private static string ExtractComponent(string output)
        {
            if (string.IsNullOrEmpty(output)) return "";
            string[] lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Lines are scanned from the end, and the first one with '/' after its first character
            // and no space is returned. For example, in "priority=0 x" followed by "com.a/.Home",
            // it returns "com.a/.Home".
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                string line = lines[i].Trim();
                if (line.IndexOf('/') > 0 && line.IndexOf(' ') < 0) return line;
            }
            // Returns an empty string when no line matches, including adb error text, which
            // contains a space.
            return "";
        }

        private void FillSettingsDict(Dictionary<string, string> dict, string output)
        {
            string[] lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                // The line is split at the first '=', so values may contain '='. Lines with no '='
                // or starting with '=' are skipped.
                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    string key = line.Substring(0, eq).Trim();
                    string val = line.Substring(eq + 1).Trim();
                    // A repeated key keeps its last value, and the whole key and value are
                    // trimmed.
                    if (key.Length > 0) dict[key] = val;
                }
            }
        }

        private HashSet<string> ParsePackageSet(string output)
        {
            // The set is case-insensitive, and every caller's membership test depends on that.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string[] lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string l in lines)
            {
                // Only lines starting with "package:" count. Error text and other lines give no
                // entries, so a failed command returns an empty set.
                if (l.StartsWith("package:", StringComparison.OrdinalIgnoreCase))
                {
                    string pkg = l.Substring(8).Trim();
                    if (pkg.Length > 0) set.Add(pkg);
                }
            }
            return set;
        }

        /// <summary>
        /// Sections are written in a fixed order with blank lines between them. Packages comes from
        /// the template, DisabledApps shows "Нет" when empty, and the launcher section may stay
        /// blank.
        /// </summary>
        private string TemplateToText(DeviceTemplate t)
        {
            var sb = new StringBuilder();
            sb.AppendLine("=== УСТРОЙСТВО ===");
            AppendDictLines(sb, t.DeviceInfo);
            sb.AppendLine();
            sb.AppendLine("=== СИСТЕМНЫЕ НАСТРОЙКИ (global) ===");
            AppendDictLines(sb, t.Global);
            sb.AppendLine();
            sb.AppendLine("=== СИСТЕМНЫЕ НАСТРОЙКИ (secure) ===");
            AppendDictLines(sb, t.Secure);
            sb.AppendLine();
            sb.AppendLine("=== СИСТЕМНЫЕ НАСТРОЙКИ (system) ===");
            AppendDictLines(sb, t.System);
            sb.AppendLine();
            sb.AppendLine("=== УСТАНОВЛЕННЫЕ ПРИЛОЖЕНИЯ ===");
            foreach (string p in t.Packages) sb.AppendLine(p);
            sb.AppendLine();
            sb.AppendLine("=== ОТКЛЮЧЁННЫЕ ПРИЛОЖЕНИЯ ===");
            if (t.DisabledApps.Count > 0)
            {
                foreach (string p in t.DisabledApps) sb.AppendLine(p);
            }
            else
            {
                sb.AppendLine("Нет");
            }
            sb.AppendLine();
            sb.AppendLine("=== ЛАУНЧЕР ===");
            if (!string.IsNullOrEmpty(t.LauncherInfo)) sb.AppendLine(t.LauncherInfo);
            return sb.ToString();
        }

        private void AppendDictLines(StringBuilder sb, Dictionary<string, string> dict)
        {
            // Each pair is written as "key = value" in dictionary enumeration order.
            foreach (KeyValuePair<string, string> kv in dict) sb.Append(kv.Key).Append(" = ").AppendLine(kv.Value);
        }

        private void UpdateTplProgress(int current, int total)
        {
            // Called from the worker, the method posts itself to the progress bar's thread and
            // returns at once.
            if (prgTpl.InvokeRequired)
            {
                prgTpl.BeginInvoke(new Action<int, int>(UpdateTplProgress), current, total);
            }
            else
            {
                // Maximum is at least 1, so a zero total does not leave an empty range. Value is
                // clamped into range because ProgressBar throws when Value is outside
                // Minimum..Maximum.
                prgTpl.Maximum = Math.Max(total, 1);
                prgTpl.Value = Math.Min(Math.Max(current, 0), prgTpl.Maximum);
                lblTplProgress.Text = "Выполнено " + current + " из " + total;
            }
        }

        private void LogTpl(string message)
        {
            if (lblTplStatus.InvokeRequired)
            {
                // Off the UI thread the call is posted back to itself. Messages therefore appear
                // in posting order, each replacing the previous one.
                this.BeginInvoke(new Action<string>(delegate(string m) { LogTpl(m); }), message);
            }
            else
            {
                // The label shows only the latest message, prefixed with the local time.
                lblTplStatus.Text = DateTime.Now.ToString("HH:mm:ss") + "  " + message;
            }
        }

        /// <summary>
        /// Runs the same queries as GatherTemplateData but returns the raw output as text. Outputs
        /// are not parsed or cleaned, so adb error text appears in the report as is.
        /// </summary>
        private string BuildTemplateData(string adb, string serial, Action<int, int> progress)
        {
            int done = 0;
            var sb = new StringBuilder();

            // Both helpers count each finished command and report it against a fixed total of 15.
            // That total is 9 property queries, 3 settings lists, 1 package list, 1 resolve and 1
            // launcher dump, so the total must change if a call is added.
            Func<string, string> Run = delegate(string args)
            {
                string output = RunDeviceCmd(adb, serial, args, 30000);
                done++;
                progress(done, 15);
                return output;
            };

            // Same as Run but with a timeout chosen by the caller, used for the longer list
            // commands.
            Func<string, int, string> RunWithTimeout = delegate(string args, int timeoutMs)
            {
                string output = RunDeviceCmd(adb, serial, args, timeoutMs);
                done++;
                progress(done, 15);
                return output;
            };

            sb.AppendLine("=== УСТРОЙСТВО ===");
            AppendKv(sb, "Модель", Run("shell getprop ro.product.model"));
            AppendKv(sb, "Производитель", Run("shell getprop ro.product.manufacturer"));
            AppendKv(sb, "Бренд", Run("shell getprop ro.product.brand"));
            AppendKv(sb, "Кодовое имя", Run("shell getprop ro.product.device"));
            AppendKv(sb, "Версия Android", Run("shell getprop ro.build.version.release"));
            AppendKv(sb, "SDK", Run("shell getprop ro.build.version.sdk"));
            AppendKv(sb, "Сборка", Run("shell getprop ro.build.display.id"));
            AppendKv(sb, "Экран", Run("shell wm size"));
            AppendKv(sb, "Плотность", Run("shell wm density"));

            sb.AppendLine();
            sb.AppendLine("=== СИСТЕМНЫЕ НАСТРОЙКИ (global) ===");
            sb.AppendLine(RunWithTimeout("shell settings list global", 60000));

            sb.AppendLine();
            sb.AppendLine("=== СИСТЕМНЫЕ НАСТРОЙКИ (secure) ===");
            sb.AppendLine(RunWithTimeout("shell settings list secure", 60000));

            sb.AppendLine();
            sb.AppendLine("=== СИСТЕМНЫЕ НАСТРОЙКИ (system) ===");
            sb.AppendLine(RunWithTimeout("shell settings list system", 60000));

            sb.AppendLine();
            sb.AppendLine("=== УСТАНОВЛЕННЫЕ ПРИЛОЖЕНИЯ ===");
            sb.AppendLine(RunWithTimeout("shell pm list packages -f", 60000));

            sb.AppendLine();
            sb.AppendLine("=== ЛАУНЧЕР ===");
            AppendKv(sb, "Домашний экран (по умолчанию)", Run("shell cmd package resolve-activity --brief -a android.intent.action.MAIN -c android.intent.category.HOME"));
            sb.AppendLine(RunWithTimeout("shell dumpsys launcher", 30000));

            return sb.ToString();
        }

        private void AppendKv(StringBuilder sb, string name, string value)
        {
            // Writes one "name: value" line. The value is not trimmed, so a trailing newline from
            // adb output adds a blank line.
            sb.Append(name).Append(": ").Append(value).AppendLine();
        }

        private string RunDeviceCmd(string adb, string serial, string args, int timeoutMs = 30000)
        {
            try
            {
                // The serial is put before the arguments with -s, so adb targets only that device.
                return Adb.Run(adb, "-s " + serial + " " + args, timeoutMs);
            }
            catch (Exception)
            {
                // Any exception becomes this fixed text instead of propagating. CleanSavedValue
                // checks for its "(ошибка" prefix, and the parsers ignore it because it has no
                // "package:" prefix, no '=' and contains a space.
                return "(ошибка выполнения)";
            }
        }

        private static string CleanSavedValue(string value)
        {
            // Null, blank and error-marker values all become an empty string, so the template
            // never stores them. Other values are returned trimmed.
            if (value == null) return "";
            string t = value.Trim();
            if (t.Length == 0 || t.StartsWith("(ошибка", StringComparison.Ordinal)) return "";
            return t;
        }

        private static string CleanSavedValueFirstLine(string value)
        {
            // The value is cleaned first, so FirstLine always receives a non-null string.
            return FirstLine(CleanSavedValue(value));
        }

        /// <summary>Перезапускает текущий лаунчер, чтобы обновить меню домашнего экрана.</summary>
        private string RestartHomeLauncher(string adb, string serial)
        {
            try
            {
                // The current home component is resolved at this moment, so after a launcher
                // change the new launcher is the one stopped.
                string homeOut = RunDeviceCmd(adb, serial, "shell cmd package resolve-activity --brief -a android.intent.action.MAIN -c android.intent.category.HOME", 30000);
                string component = ExtractComponent(homeOut);
                if (string.IsNullOrEmpty(component)) return "(не удалось определить лаунчер)";
                // The package is the part before '/'. For example, "com.a/.Home" gives "com.a",
                // which is then force-stopped.
                string pkg = component.Split('/')[0].Trim();
                if (string.IsNullOrEmpty(pkg)) return "(не удалось определить лаунчер)";
                RunDeviceCmd(adb, serial, "shell am force-stop " + pkg, 30000);
                // The result is always a status text and never an exception. The force-stop output
                // is not checked.
                return "OK: " + component;
            }
            catch (Exception ex)
            {
                return "(ошибка: " + ex.Message + ")";
            }
        }

        private string GetDeviceNameForFile(ComboBox cb)
        {
            // The display text is cut at the first "  [" (two spaces), so "Pixel 7  [device]"
            // becomes "Pixel 7".
            string display = "";
            object sel = cb.SelectedItem;
            if (sel != null) display = sel.ToString();
            // обрезать " [состояние]"
            int br = display.IndexOf("  [", StringComparison.Ordinal);
            if (br >= 0) display = display.Substring(0, br);
            display = display.Trim();
            // Empty text falls back to the serial from GetComboSerial and then to "device". That
            // call may select the first item as a side effect.
            if (display.Length == 0)
            {
                string serial = GetComboSerial(cb);
                if (serial != null) display = serial;
            }
            if (display.Length == 0) display = "device";
            // замена знаков, которые неудобны в именах файлов
            display = display.Replace(' ', '_');
            foreach (char c in Path.GetInvalidFileNameChars()) display = display.Replace(c.ToString(), "_");
            return display.Length == 0 ? "device" : display;
        }

        private string GetComboSerial(ComboBox cb)
        {
            // A selected DeviceItem returns its Serial, or its Display when Serial is empty.
            // Non-DeviceItem entries return their ToString text.
            DeviceItem di = cb.SelectedItem as DeviceItem;
            if (di != null) return string.IsNullOrEmpty(di.Serial) ? di.Display : di.Serial;
            if (cb.Items.Count > 0)
            {
                // With nothing selected, the first item is selected as a side effect, which is why
                // this must run on the UI thread. An empty combo returns null.
                cb.SelectedIndex = 0;
                DeviceItem di2 = cb.Items[0] as DeviceItem;
                if (di2 != null) return string.IsNullOrEmpty(di2.Serial) ? di2.Display : di2.Serial;
                return cb.Items[0].ToString();
            }
            return null;
        }

        /// <summary>
        /// Follows the same lookup rules as GetComboSerial but never changes the selection. Any
        /// exception gives null.
        /// </summary>
        private static string SafeGetComboSerial(ComboBox cb)
        {
            try
            {
                DeviceItem di = cb.SelectedItem as DeviceItem;
                if (di != null) return string.IsNullOrEmpty(di.Serial) ? di.Display : di.Serial;
                if (cb.Items.Count > 0)
                {
                    DeviceItem di2 = cb.Items[0] as DeviceItem;
                    if (di2 != null) return string.IsNullOrEmpty(di2.Serial) ? di2.Display : di2.Serial;
                    return cb.Items[0].ToString();
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        private void UpdateProgress(int current, int total)
        {
            // Follows the same marshalling and clamping pattern as UpdateTplProgress, but drives
            // prgApps and lblProgress instead.
            if (prgApps.InvokeRequired)
            {
                prgApps.BeginInvoke(new Action<int, int>(UpdateProgress), current, total);
            }
            else
            {
                prgApps.Maximum = Math.Max(total, 1);
                prgApps.Value = Math.Min(Math.Max(current, 0), prgApps.Maximum);
                lblProgress.Text = "Загружено " + current + " из " + total;
            }
        }
    }
}
