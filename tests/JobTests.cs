/*
 * Drives the main window end to end against the test device. Each test gets the shared
 * DeviceFixture, and its constructor resets the device and opens the form. A test then registers
 * answers for the dialogs and message boxes a click will raise, clicks, and waits until a log or
 * status control shows the expected text. The J tests follow the window's jobs tab by tab, from
 * connection through apps, device tools and templates, and the last tests pin the rules underneath
 * the connection and template jobs. Tests that connect or disconnect devices undo that themselves,
 * because the adb server outlives each test.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using Xunit;

namespace LorroVel.Tests
{
    // Задачи J1-J21 из главного окна против стенд-ина устройства.
    [Collection("device")]
    public class JobTests : IDisposable
    {
        private readonly DeviceFixture _dev;
        private readonly MainForm _f;

        /// <summary>
        /// Reset runs before the form opens, so every test starts from the copied device files,
        /// whatever the previous test changed.
        /// </summary>
        public JobTests(DeviceFixture dev)
        {
            _dev = dev;
            _dev.Reset();
            _f = Ui.Open();
        }

        public void Dispose()
        {
            Ui.Pump(200);
            _f.Hide();
        }

        private string Text(string box) { return Ui.Get<Control>(_f, box).Text; }

        /// <summary>
        /// Waits until the named control's text contains the fragment. The label names the wait,
        /// for example "txtLog: …".
        /// </summary>
        private void WaitLog(string box, string text)
        {
            Ui.WaitFor(delegate { return Text(box).Contains(text); }, box + ": " + text);
        }

        // Список устройств на вкладке "Подключение" и выбор устройства по серийному номеру.
        private ListBox Devices(string select)
        {
            ListBox lb = Ui.Get<ListBox>(_f, "lstDevices");
            Ui.Click(_f, "btnDevices");
            // Both conditions are needed: the first item must be a DeviceItem and the log must
            // already hold the count. Otherwise the wait could end on a list not yet filled with
            // devices.
            Ui.WaitFor(delegate { return lb.Items.Count > 0 && lb.Items[0] is DeviceItem && Text("txtLog").Contains("Устройств найдено"); }, "устройства");
            // Selects the last item whose serial matches; with no match the selection is left as
            // it was.
            for (int i = 0; i < lb.Items.Count; i++)
                if (((DeviceItem)lb.Items[i]).Serial == select) lb.SelectedIndex = i;
            return lb;
        }

        private void Combo(int tab, string combo, string refresh)
        {
            // Tab indexes used here are 1 for apps, 2 for device tools and 3 for templates. The
            // wait ends as soon as the combo has any item.
            Ui.Get<TabControl>(_f, "tabMain").SelectedIndex = tab;
            ComboBox cb = Ui.Get<ComboBox>(_f, combo);
            Ui.Click(_f, refresh);
            Ui.WaitFor(delegate { return cb.Items.Count > 0; }, combo);
        }

        private ListView LoadApps()
        {
            Combo(1, "cboDevices", "btnDevicesRefresh");
            // The test device has five packages, so this status line marks the end of loading.
            WaitLog("lblProgress", "Готово: 5 приложений");
            return Ui.Get<ListView>(_f, "lstApps");
        }

        private void SelectApp(ListView lv, string package)
        {
            // Selects the matching package and clears every other selection, so exactly one app is
            // acted on.
            foreach (ListViewItem li in lv.Items) li.Selected = li.Name == package;
        }

        /// <summary>
        /// The list item joins the device model with its serial. A count of one shows that the
        /// Wi-Fi process is not connected yet.
        /// </summary>
        [Fact]
        public void J01_ListsDevicesWithModel()
        {
            ListBox lb = Devices("emulator-5554");
            Assert.Equal("Lorro Phone 5  [emulator-5554]", lb.Items[0].ToString());
            Assert.Contains("Устройств найдено: 1", Text("txtLog"));
        }

        [Fact]
        public void J02_ConnectsOverWifiByIp()
        {
            // Answers are registered before the click: the first dialog receives the IP and the
            // second the port of the Wi-Fi process.
            Ui.Answer<InputDialog>(delegate(InputDialog d) { Ui.SetText(d, "txtValue", "127.0.0.1"); Ui.Press(d, "btnOk"); });
            Ui.Answer<ConnectDialog>(delegate(ConnectDialog d) { Ui.SetText(d, "txtPort", "5601"); Ui.Press(d, "btnOk"); });
            Ui.Click(_f, "btnConnect");
            WaitLog("txtLog", "Устройство подключено: 127.0.0.1:5601");
            ListBox lb = Ui.Get<ListBox>(_f, "lstDevices");
            Ui.WaitFor(delegate { return lb.Items.Count == 2; }, "оба устройства");
            // Disconnecting at the end keeps later tests, such as J01, at one device.
            Adb.Run("adb", "disconnect 127.0.0.1:5601");
        }

        [Fact]
        public void J03_MovesUsbDeviceToWifi()
        {
            Devices("emulator-5554");
            List<string> offered = null;
            // Records the addresses offered for choice, then accepts them.
            Ui.Answer<IpSelectForm>(delegate(IpSelectForm d) { offered = d.Selected; Ui.Press(d, "btnOk"); });
            Ui.Click(_f, "btnUsbToWifi");
            WaitLog("txtLog", "Устройство подключено: 0.0.0.0:5555. Можно отключить USB-кабель.");
            Assert.Equal(new[] { "0.0.0.0  (Wi-Fi)" }, offered.ToArray());
            // The reply text is the one written by the device's tcpip: service, logged after the
            // command.
            Assert.Contains("tcpip 5555 -> restarting in TCP mode port: 5555", Text("txtLog"));
            Adb.Run("adb", "disconnect 0.0.0.0:5555");
        }

        [Fact]
        public void J04_TestsConnection()
        {
            Devices("emulator-5554");
            List<string> shown = new List<string>();
            // The list receives the text of each message box with this title, and the box is
            // closed with OK; the test waits until exactly one has been shown.
            Ui.AnswerMessage("Тест соединения", DialogResult.OK, shown);
            Ui.Click(_f, "btnTestConnection");
            Ui.WaitFor(delegate { return shown.Count == 1; }, "тест соединения");
            Assert.Contains("Модель: Lorro Phone 5", shown[0]);
            Assert.Contains("SDK: 29", shown[0]);
            Assert.Contains("Команда: ok", shown[0]);
            Assert.Contains("Соединение: работает", shown[0]);
        }

        [Fact]
        public void J05_DisconnectsSelectedThenAll()
        {
            Adb.Run("adb", "connect 127.0.0.1:5601");
            Devices("127.0.0.1:5601");
            Ui.Click(_f, "btnDisconnectSel");
            WaitLog("txtLog", "disconnected 127.0.0.1:5601");
            // btnDisconnect removes every device, emulator-5554 included, so RestartAdb is needed
            // to bring it back for later tests.
            Ui.Click(_f, "btnDisconnect");
            WaitLog("txtLog", "disconnected everything");
            Assert.DoesNotContain("5601", Adb.Run("adb", "devices"));
            _dev.RestartAdb();
        }

        [Fact]
        public void J06_SwitchesUsbDeviceToTcpip()
        {
            Devices("emulator-5554");
            Ui.Click(_f, "btnAdbTcp");
            WaitLog("txtLog", "restarting in TCP mode port: 5555");
        }

        [Fact]
        public void J07_CopiesSerialAndLogLines()
        {
            // Double-click copies the serial. The context menu copies the whole line under the
            // caret, which is placed three characters into the count line. Ctrl+C with the caret
            // at 0 and no selection copies the first log line.
            ListBox lb = Devices("emulator-5554");
            Ui.Call(_f, "LstDevices_DoubleClick", lb, EventArgs.Empty);
            Assert.Equal("emulator-5554", Clipboard.GetText());

            RichTextBox log = Ui.Get<RichTextBox>(_f, "txtLog");
            log.SelectionStart = log.Text.IndexOf("Устройств найдено", StringComparison.Ordinal) + 3;
            log.SelectionLength = 0;
            log.ContextMenuStrip.Items[0].PerformClick();
            Assert.EndsWith("Устройств найдено: 1", Clipboard.GetText());

            log.SelectionStart = 0;
            Ui.Call(log, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.C));
            Assert.EndsWith("--> Поиск устройств", Clipboard.GetText());
        }

        [Fact]
        public void J08_OpensThanksPage()
        {
            // Браузер — системный; где его нет, программа сообщает об ошибке открытия.
            List<string> shown = new List<string>();
            Ui.AnswerMessage("Ошибка", DialogResult.OK, shown);
            Ui.Click(_f, "btnThanks");
            // Allows one second for the page to open or for the error to appear.
            Ui.Pump(1000);
            Assert.Contains("Открытие страницы благодарности...", Text("txtLog"));
            if (shown.Count > 0) Assert.Contains("ОШИБКА открытия страницы", Text("txtLog"));
        }

        [Fact]
        public void J09_LoadsAppsWithLabelsAndIcons()
        {
            ListView lv = LoadApps();
            List<string> names = new List<string>();
            foreach (ListViewItem li in lv.Items) names.Add(li.Text);
            // Order in which the window lists the five packages. Every item must have an icon
            // index, and the third item, the calculator, is marked as system.
            Assert.Equal(new[] { "Заметки", "Погода", "Калькулятор", "Лаунчер", "Системный интерфейс" }, names.ToArray());
            foreach (ListViewItem li in lv.Items) Assert.True(li.ImageIndex >= 0, li.Name);
            Assert.Equal("системное", lv.Items[2].SubItems[2].Text);
        }

        [Fact]
        public void J10_SortsByColumnAndChecksAll()
        {
            ListView lv = LoadApps();
            // Column 1 holds the package name: the first click sorts ascending with calculator2
            // first, and the second click sorts descending with weather first.
            Ui.Call(lv, "OnColumnClick", new ColumnClickEventArgs(1));
            Assert.Equal("com.android.calculator2", lv.Items[0].Name);
            Ui.Call(lv, "OnColumnClick", new ColumnClickEventArgs(1));
            Assert.Equal("com.example.weather", lv.Items[0].Name);
            // Ticking chkAll checks all five rows.
            Ui.Get<CheckBox>(_f, "chkAll").Checked = true;
            Assert.Equal(5, lv.CheckedItems.Count);
        }

        [Fact]
        public void J11_ShowsAppInfo()
        {
            SelectApp(LoadApps(), "com.example.notes");
            Ui.Click(_f, "btnAppInfo");
            Form info = null;
            // The info window appears later than the click, so the test polls the open forms until
            // an AppInfoForm is found.
            Ui.WaitFor(delegate { return (info = Ui.Find(delegate(Form x) { return x is AppInfoForm; })) != null; }, "окно сведений");
            string text = info.Controls.Find("txtText", true)[0].Text;
            Assert.Contains("Название: Заметки", text);
            Assert.Contains("Версия: 1.4.2", text);
            Assert.Contains("Описание: Простые заметки на устройстве", text);
            // The icon is shown at 64 by 64 pixels.
            Assert.Equal(new Size(64, 64), ((PictureBox)info.Controls.Find("picIcon", true)[0]).Image.Size);
            info.Close();
        }

        [Fact]
        public void J12_ShowsPermissions()
        {
            SelectApp(LoadApps(), "com.example.weather");
            Ui.Click(_f, "btnPermissions");
            Form perms = null;
            Ui.WaitFor(delegate { return (perms = Ui.Find(delegate(Form x) { return x is PermissionsForm; })) != null; }, "окно разрешений");
            string text = perms.Controls.Find("txtText", true)[0].Text;
            // INTERNET выдано при установке; геолокация запрошена, но не выдана.
            Assert.Contains("Выданные (1):" + Environment.NewLine + "  android.permission.INTERNET", text);
            Assert.Contains("Запрошенные (2):", text);
            Assert.Contains("  android.permission.ACCESS_FINE_LOCATION", text);
            // The window also logs the count of granted permissions on the apps tab.
            Assert.Contains("Разрешения com.example.weather: выдано 1", Text("txtLogApps"));
            perms.Close();
        }

        [Fact]
        public void J13_WakesDevice()
        {
            Combo(2, "cboDev", "btnDevRefresh");
            Ui.Click(_f, "btnDevWake");
            WaitLog("txtTermOut", "Устройство разбужено.");
            // The events file was removed by Reset, so it holds only what this wake sent: a wake
            // key event followed by a keyguard dismissal.
            Assert.Equal("keyevent KEYCODE_WAKEUP\ndismiss-keyguard", _dev.Shell("cat events"));
        }

        [Fact]
        public void J14_ShowsDeviceSpecs()
        {
            Combo(2, "cboDev", "btnDevRefresh");
            Ui.Click(_f, "btnSpecs");
            WaitLog("txtTermOut", "Характеристики получены.");
            string text = Text("txtTermOut");
            Assert.Contains("Разрешение: 1080x2340", text);
            Assert.Contains("Физический размер: 6.3 дюйма (по физической плотности)", text);
            Assert.Contains("Количество камер: 2", text);
            Assert.Contains("Скорость текущего подключения: 433 Мбит/с", text);
            Assert.Contains("Сеть (SSID): LorroNet", text);
            Assert.Contains("Стандарт: 4G LTE", text);
            Assert.Contains("Тип: UFS (встроенный накопитель)", text);
        }

        [Fact]
        public void J15_RunsTerminal()
        {
            Combo(2, "cboDev", "btnDevRefresh");
            Ui.Click(_f, "btnTerm");
            WaitLog("txtTermOut", "=== Терминал подключён: emulator-5554 ===");
            TextBox input = Ui.Get<TextBox>(_f, "txtTermIn");
            input.Text = "getprop ro.build.version.release";
            // Enter sends the line and clears the box. The answer "10" must follow the connected
            // header on its own line.
            Ui.Call(_f, "TxtTermIn_KeyDown", input, new KeyEventArgs(Keys.Return));
            Assert.Equal("", input.Text);
            WaitLog("txtTermOut", "emulator-5554 ===\n10\n");
            Ui.Click(_f, "btnTermStop");
            WaitLog("txtTermOut", "=== Терминал закрыт ===");
        }

        [Fact]
        public void J16_TakesAndSavesScreenshot()
        {
            Combo(2, "cboDev", "btnDevRefresh");
            Ui.Click(_f, "btnScreenshot");
            Form shot = null;
            Ui.WaitFor(delegate { return (shot = Ui.Find(delegate(Form x) { return x is ScreenshotForm; })) != null; }, "скриншот");
            Assert.Equal(new Size(360, 640), ((PictureBox)shot.Controls.Find("picScreen", true)[0]).Image.Size);

            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            string offered = null;
            // Answers the save dialog by recording the suggested name, typing a temp path and
            // pressing Save.
            Ui.AnswerCommonDialog(delegate(CommonDialog d, Form dlg)
            {
                offered = ((SaveFileDialog)d).FileName;
                Ui.FileNameBox(dlg).Text = path;
                Ui.PressText(dlg, "Save");
            });
            Ui.Press(shot, "btnSave");
            // The suggested name starts with the model with spaces turned into underscores, so
            // "Lorro Phone 5" becomes "Lorro_Phone_5_…".
            Assert.StartsWith("Lorro_Phone_5_", offered);
            // The saved file must equal the device's screen.png byte for byte, so the picture
            // reaches disk unchanged.
            Assert.Equal(File.ReadAllBytes(Path.Combine(_dev.State, "screen.png")), File.ReadAllBytes(path));
            shot.Close();
            File.Delete(path);
        }

        [Fact]
        public void J17_StartsScrcpyFromZipInTools()
        {
            // The zip holds the test scrcpy program under scrcpy-win64/ in a tools folder next to
            // the test binaries. Starting scrcpy must leave the extracted scrcpy.exe there.
            string tools = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools");
            Directory.CreateDirectory(tools);
            try
            {
                using (ZipArchive zip = ZipFile.Open(Path.Combine(tools, "scrcpy-win64.zip"), ZipArchiveMode.Create))
                    zip.CreateEntryFromFile(Path.Combine(DeviceFixture.Root, "stubs", "ScrcpyStandIn", "bin", "Debug", "net48", "scrcpy.exe"), "scrcpy-win64/scrcpy.exe");
                Combo(2, "cboDev", "btnDevRefresh");
                Ui.Click(_f, "btnScrcpy");
                WaitLog("txtTermOut", "Запущен scrcpy для emulator-5554");
                Assert.True(File.Exists(Path.Combine(tools, "scrcpy-win64", "scrcpy.exe")));
            }
            finally { Directory.Delete(tools, true); }
        }

        [Fact]
        public void J18_ShowsTemplateData()
        {
            Combo(3, "cboTplDevices", "btnTplDevicesRefresh");
            Ui.Click(_f, "btnTplGet");
            WaitLog("lblTplStatus", "Данные получены.");
            string text = Text("txtTplData");
            Assert.Contains("Модель: Lorro Phone 5", text);
            Assert.Contains("screen_off_timeout=60000", text);
            Assert.Contains("package:/data/app/com.example.notes-1/base.apk=com.example.notes", text);
            Assert.Contains("com.android.launcher3/.Launcher", text);
        }

        [Fact]
        public void J19_SavesTemplateWithApks()
        {
            string dir = TempDir();
            Combo(3, "cboTplDevices", "btnTplDevicesRefresh");
            Ui.Get<TextBox>(_f, "txtTplFolder").Text = dir;
            // Pressing OK without changes keeps all seven sections ticked.
            Ui.Answer<TemplateSaveOptionsForm>(delegate(TemplateSaveOptionsForm d) { Ui.Press(d, "btnOk"); });
            List<string> shown = new List<string>();
            Ui.AnswerMessage("Сохранение завершено", DialogResult.OK, shown);
            Ui.Click(_f, "btnTplSave");
            Ui.WaitFor(delegate { return shown.Count == 1; }, "сохранение");
            Assert.Contains("APK приложений: 5 из 5", shown[0]);

            // The template goes into a new subfolder named after the model, which is the only
            // folder in the fresh temp dir.
            string saved = Directory.GetDirectories(dir)[0];
            Assert.StartsWith("Lorro_Phone_5_", Path.GetFileName(saved));
            DeviceTemplate t = DeviceTemplateIO.Load(Path.Combine(saved, "preset.json"));
            Assert.Equal("Lorro Phone 5", t.DeviceInfo["Модель"]);
            Assert.Equal("60000", t.System["screen_off_timeout"]);
            Assert.Equal(5, t.Packages.Count);
            // calculator2 is the one app disabled in the starting device state.
            Assert.Equal(new[] { "com.android.calculator2" }, t.DisabledApps.ToArray());
            Assert.Equal("com.android.launcher3/.Launcher", t.DefaultLauncher);
            // The saved APK is the device's base.apk byte for byte, renamed to <package>.apk under
            // the APK folder.
            Assert.Equal(File.ReadAllBytes(Path.Combine(_dev.State, "fs", "data", "app", "com.example.notes-1", "base.apk")),
                File.ReadAllBytes(Path.Combine(saved, "APK", "com.example.notes.apk")));
            Assert.Equal(5, Directory.GetFiles(Path.Combine(saved, "APK")).Length);
        }

        [Fact]
        public void J20_ChoosesTemplateFolder()
        {
            string dir = TempDir();
            Ui.Get<TabControl>(_f, "tabMain").SelectedIndex = 3;
            Ui.AnswerCommonDialog(delegate(CommonDialog d, Form dlg) { ((FolderBrowserDialog)d).SelectedPath = dir; Ui.PressText(dlg, "OK"); });
            Ui.Click(_f, "btnTplBrowse");
            Assert.Equal(dir, Ui.Get<TextBox>(_f, "txtTplFolder").Text);
        }

        [Fact]
        public void J21_AppliesTemplate()
        {
            // Weather is removed first, so applying the template must install it from the
            // template's APK folder.
            _dev.Shell("pm uninstall com.example.weather");
            string dir = Template(new[] { "com.android.calculator2", "com.android.launcher3", "com.android.systemui", "com.example.weather" });
            string preview = null;
            // Applying first asks through the same seven-section form, and OK keeps all sections.
            Ui.Answer<TemplateSaveOptionsForm>(delegate(TemplateSaveOptionsForm d) { Ui.Press(d, "btnOk"); });
            Ui.Answer<TemplateApplyConfirmForm>(delegate(TemplateApplyConfirmForm d) { preview = d.Controls.Find("txtText", true)[0].Text; Ui.Press(d, "btnOk"); });
            List<string> shown = new List<string>();
            Ui.AnswerMessage("Применение завершено", DialogResult.OK, shown);
            Apply(dir);
            Ui.WaitFor(delegate { return shown.Count == 1; }, "применение");

            string nl = Environment.NewLine;
            // The preview lists weather to install and notes to remove, since the template lacks
            // notes. Among the settings it lists only screen_off_timeout and leaves out
            // not_a_safe_setting.
            Assert.Contains("Установить (1):" + nl + "  com.example.weather", preview);
            Assert.Contains("Удалить (1):" + nl + "  com.example.notes", preview);
            Assert.Contains("Настройки (1):" + nl + "  system.screen_off_timeout = 120000", preview);
            string packages = _dev.Shell("pm list packages");
            Assert.Contains("package:com.example.weather", packages);
            Assert.DoesNotContain("com.example.notes", packages);
            Assert.Equal("120000", _dev.Shell("settings get system screen_off_timeout"));
            // pm list packages -d lists disabled packages, so this shows that the template's
            // launcher3 entry was applied.
            Assert.Contains("package:com.android.launcher3", _dev.Shell("pm list packages -d"));
        }

        /// <summary>
        /// Creates a unique folder under the temp path; the tests do not delete it.
        /// </summary>
        internal static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "lorrovel-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Шаблон с данными пакетами (APK погоды — из устройства-стенд-ина), таймаутом экрана 120000,
        // отключённым лаунчером и лаунчером по умолчанию.
        internal string Template(string[] packages)
        {
            string dir = TempDir();
            Directory.CreateDirectory(Path.Combine(dir, "APK"));
            DeviceTemplate t = new DeviceTemplate();
            // The PackagePaths keys form the template's app list. Only weather gets an APK file;
            // the other packages are already on the device.
            foreach (string p in packages) t.PackagePaths[p] = "/data/app/" + p + "-1/base.apk";
            File.Copy(Path.Combine(DeviceFixture.Root, "stubs", "device", "data", "fs", "data", "app", "com.example.weather-1", "base.apk"),
                Path.Combine(dir, "APK", "com.example.weather.apk"));
            t.System["screen_off_timeout"] = "120000";
            // An extra setting that J21 expects to be left out of the preview.
            t.System["not_a_safe_setting"] = "1";
            t.DisabledApps.Add("com.android.launcher3");
            t.DefaultLauncher = "com.android.launcher3/.Launcher";
            DeviceTemplateIO.Save(t, Path.Combine(dir, "preset.json"));
            return dir;
        }

        /// <summary>
        /// Shared by the apply tests. Callers register their dialog answers before calling, since
        /// the load click raises those dialogs.
        /// </summary>
        internal void Apply(string dir)
        {
            Combo(3, "cboTplDevices", "btnTplDevicesRefresh");
            Ui.Get<TextBox>(_f, "txtTplFolder").Text = dir;
            Ui.Click(_f, "btnTplLoad");
        }

        // ---- Правила, на которых стоят задачи подключения и шаблонов ----

        [Fact]
        public void UsbToWifiOnAndroid11AsksPortsAndCode()
        {
            // Raises the SDK in the device's build.prop to 30. Reset for the next test recopies
            // the original file.
            File.WriteAllText(Path.Combine(_dev.State, "build.prop"),
                File.ReadAllText(Path.Combine(_dev.State, "build.prop")).Replace("ro.build.version.sdk=29", "ro.build.version.sdk=30"));
            Devices("emulator-5554");
            // On SDK 30 the window asks for a pairing port, a connect port and a pairing code.
            // Each InputDialog is matched by its title, and the copy into answer gives each
            // handler its own pair of values.
            Ui.Answer<IpSelectForm>(delegate(IpSelectForm d) { Ui.Press(d, "btnOk"); });
            foreach (string[] a in new[] { new[] { "Порт пары", "5601" }, new[] { "Порт подключения", "5601" }, new[] { "Код пары", "123456" } })
            {
                string[] answer = a;
                Ui.Answer(delegate(Form f) { return f is InputDialog && f.Text == answer[0]; },
                    delegate(Form f) { Ui.SetText(f, "txtValue", answer[1]); Ui.Press(f, "btnOk"); });
            }
            Ui.Click(_f, "btnUsbToWifi");
            WaitLog("txtLog", "Устройство подключено: 0.0.0.0:5601.");
            // A pair command must have been run with the given port.
            Assert.Contains("pair 0.0.0.0:5601 ->", Text("txtLog"));
            Adb.Run("adb", "disconnect 0.0.0.0:5601");
        }

        [Fact]
        public void TemplateWithoutAppsIsRefused()
        {
            // The template holds one setting and no packages. After the refusal the timeout is
            // still 60000 and notes is still installed, so nothing was applied.
            string dir = TempDir();
            DeviceTemplate t = new DeviceTemplate();
            t.System["screen_off_timeout"] = "120000";
            DeviceTemplateIO.Save(t, Path.Combine(dir, "preset.json"));
            Ui.Answer<TemplateSaveOptionsForm>(delegate(TemplateSaveOptionsForm d) { Ui.Press(d, "btnOk"); });
            List<string> shown = new List<string>();
            Ui.AnswerMessage("Ошибка шаблона", DialogResult.OK, shown);
            Apply(dir);
            Ui.WaitFor(delegate { return shown.Count == 1; }, "отказ");
            Assert.Contains("не содержит списка приложений", shown[0]);
            Assert.Equal("60000", _dev.Shell("settings get system screen_off_timeout"));
            Assert.Contains("com.example.notes", _dev.Shell("pm list packages"));
        }

        [Fact]
        public void TemplateNeedsAvailableDevice()
        {
            string dir = Template(new[] { "com.example.notes" });
            Ui.Get<TabControl>(_f, "tabMain").SelectedIndex = 3;
            // The combo gets a device item whose serial no process answers, without a refresh, so
            // loading must report the device as not connected.
            ComboBox cb = Ui.Get<ComboBox>(_f, "cboTplDevices");
            cb.Items.Add(new DeviceItem("Нет такого", "emulator-5998"));
            cb.SelectedIndex = 0;
            Ui.Get<TextBox>(_f, "txtTplFolder").Text = dir;
            Ui.Answer<TemplateSaveOptionsForm>(delegate(TemplateSaveOptionsForm d) { Ui.Press(d, "btnOk"); });
            List<string> shown = new List<string>();
            Ui.AnswerMessage("Устройство недоступно", DialogResult.OK, shown);
            Ui.Click(_f, "btnTplLoad");
            Ui.WaitFor(delegate { return shown.Count == 1; }, "устройство недоступно");
            Assert.Contains("'emulator-5998' не подключено", shown[0]);
        }

        // Выбраны только пользовательские или только системные приложения: удаляются лишние
        // приложения лишь выбранного вида.
        [Theory]
        [InlineData("chkSysApps", "Удалить (1):\n  com.example.notes\n")]
        [InlineData("chkUserApps", "Удалить (2):\n  com.android.launcher3\n  com.android.systemui\n")]
        public void TemplateAppsOfOneKindOnly(string box, string uninstall)
        {
            // The template lists calculator2 (system) and weather (user). Unticking chkSysApps
            // leaves only user apps, so notes, the one extra user app, is removed. Unticking
            // chkUserApps leaves only system apps, so launcher3 and systemui are removed. Cancel
            // keeps the device unchanged.
            string dir = Template(new[] { "com.android.calculator2", "com.example.weather" });
            Ui.Answer<TemplateSaveOptionsForm>(delegate(TemplateSaveOptionsForm d) { ((CheckBox)d.Controls.Find(box, true)[0]).Checked = false; Ui.Press(d, "btnOk"); });
            string preview = null;
            Ui.Answer<TemplateApplyConfirmForm>(delegate(TemplateApplyConfirmForm d) { preview = d.Controls.Find("txtText", true)[0].Text; Ui.Press(d, "btnCancel"); });
            Apply(dir);
            WaitLog("lblTplStatus", "Применение отменено.");
            // The InlineData text uses \n, which is turned into Environment.NewLine to match the
            // preview.
            Assert.Contains(uninstall.Replace("\n", Environment.NewLine), preview);
        }

        /// <summary>
        /// systemui is missing from the template, so its removal is attempted and fails on the
        /// device. The offer to disable it instead is answered Yes.
        /// </summary>
        [Fact]
        public void FailedUninstallIsOfferedForDisabling()
        {
            string dir = Template(new[] { "com.android.calculator2", "com.android.launcher3", "com.example.notes", "com.example.weather" });
            Ui.Answer<TemplateSaveOptionsForm>(delegate(TemplateSaveOptionsForm d) { Ui.Press(d, "btnOk"); });
            Ui.Answer<TemplateApplyConfirmForm>(delegate(TemplateApplyConfirmForm d) { Ui.Press(d, "btnOk"); });
            List<string> offer = new List<string>(), result = new List<string>();
            Ui.AnswerMessage("Приложения не удалены", DialogResult.Yes, offer);
            Ui.AnswerMessage("Применение завершено", DialogResult.OK, result);
            Apply(dir);
            Ui.WaitFor(delegate { return result.Count == 1; }, "применение");
            Assert.Contains("com.android.systemui", offer[0]);
            // One disable comes from the template (launcher3) and one from the failed removal
            // (systemui).
            Assert.Contains("Отключено: 1 (+ 1 из не удалившихся при удалении)", result[0]);
            Assert.Contains("package:com.android.systemui", _dev.Shell("pm list packages -d"));
        }
    }
}
