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

        private void WaitLog(string box, string text)
        {
            Ui.WaitFor(delegate { return Text(box).Contains(text); }, box + ": " + text);
        }

        // Список устройств на вкладке "Подключение" и выбор устройства по серийному номеру.
        private ListBox Devices(string select)
        {
            ListBox lb = Ui.Get<ListBox>(_f, "lstDevices");
            Ui.Click(_f, "btnDevices");
            Ui.WaitFor(delegate { return lb.Items.Count > 0 && lb.Items[0] is DeviceItem && Text("txtLog").Contains("Устройств найдено"); }, "устройства");
            for (int i = 0; i < lb.Items.Count; i++)
                if (((DeviceItem)lb.Items[i]).Serial == select) lb.SelectedIndex = i;
            return lb;
        }

        private void Combo(int tab, string combo, string refresh)
        {
            Ui.Get<TabControl>(_f, "tabMain").SelectedIndex = tab;
            ComboBox cb = Ui.Get<ComboBox>(_f, combo);
            Ui.Click(_f, refresh);
            Ui.WaitFor(delegate { return cb.Items.Count > 0; }, combo);
        }

        private ListView LoadApps()
        {
            Combo(1, "cboDevices", "btnDevicesRefresh");
            WaitLog("lblProgress", "Готово: 5 приложений");
            return Ui.Get<ListView>(_f, "lstApps");
        }

        private void SelectApp(ListView lv, string package)
        {
            foreach (ListViewItem li in lv.Items) li.Selected = li.Name == package;
        }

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
            Ui.Answer<InputDialog>(delegate(InputDialog d) { Ui.SetText(d, "txtValue", "127.0.0.1"); Ui.Press(d, "btnOk"); });
            Ui.Answer<ConnectDialog>(delegate(ConnectDialog d) { Ui.SetText(d, "txtPort", "5601"); Ui.Press(d, "btnOk"); });
            Ui.Click(_f, "btnConnect");
            WaitLog("txtLog", "Устройство подключено: 127.0.0.1:5601");
            ListBox lb = Ui.Get<ListBox>(_f, "lstDevices");
            Ui.WaitFor(delegate { return lb.Items.Count == 2; }, "оба устройства");
            Adb.Run("adb", "disconnect 127.0.0.1:5601");
        }

        [Fact]
        public void J03_MovesUsbDeviceToWifi()
        {
            Devices("emulator-5554");
            List<string> offered = null;
            Ui.Answer<IpSelectForm>(delegate(IpSelectForm d) { offered = d.Selected; Ui.Press(d, "btnOk"); });
            Ui.Click(_f, "btnUsbToWifi");
            WaitLog("txtLog", "Устройство подключено: 0.0.0.0:5555. Можно отключить USB-кабель.");
            Assert.Equal(new[] { "0.0.0.0  (Wi-Fi)" }, offered.ToArray());
            Assert.Contains("tcpip 5555 -> restarting in TCP mode port: 5555", Text("txtLog"));
            Adb.Run("adb", "disconnect 0.0.0.0:5555");
        }

        [Fact]
        public void J04_TestsConnection()
        {
            Devices("emulator-5554");
            List<string> shown = new List<string>();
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
            Ui.Pump(1000);
            Assert.Contains("Открытие страницы благодарности...", Text("txtLog"));
            if (shown.Count > 0) Assert.Contains("ОШИБКА открытия страницы", Text("txtLog"));
        }

        [Fact]
        public void J09_LoadsAppsWithLabelsAndIcons()
        {
            ListView lv = LoadApps();
            Assert.Equal(new[] { "Заметки", "Погода", "Калькулятор", "Лаунчер", "Системный интерфейс" },
                Array.ConvertAll(new List<ListViewItem>(Items(lv)).ToArray(), delegate(ListViewItem li) { return li.Text; }));
            foreach (ListViewItem li in lv.Items) Assert.True(li.ImageIndex >= 0, li.Name);
            Assert.Equal("системное", lv.Items[2].SubItems[2].Text);
        }

        private static IEnumerable<ListViewItem> Items(ListView lv)
        {
            foreach (ListViewItem li in lv.Items) yield return li;
        }

        [Fact]
        public void J10_SortsByColumnAndChecksAll()
        {
            ListView lv = LoadApps();
            Ui.Call(lv, "OnColumnClick", new ColumnClickEventArgs(1));
            Assert.Equal("com.android.calculator2", lv.Items[0].Name);
            Ui.Call(lv, "OnColumnClick", new ColumnClickEventArgs(1));
            Assert.Equal("com.example.weather", lv.Items[0].Name);
            Ui.Get<CheckBox>(_f, "chkAll").Checked = true;
            Assert.Equal(5, lv.CheckedItems.Count);
        }

        [Fact]
        public void J11_ShowsAppInfo()
        {
            SelectApp(LoadApps(), "com.example.notes");
            Ui.Click(_f, "btnAppInfo");
            Form info = null;
            Ui.WaitFor(delegate { return (info = Ui.Find(delegate(Form x) { return x is AppInfoForm; })) != null; }, "окно сведений");
            string text = info.Controls.Find("txtText", true)[0].Text;
            Assert.Contains("Название: Заметки", text);
            Assert.Contains("Версия: 1.4.2", text);
            Assert.Contains("Описание: Простые заметки на устройстве", text);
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
            Assert.Contains("Разрешения com.example.weather: выдано 1", Text("txtLogApps"));
            perms.Close();
        }

        [Fact]
        public void J13_WakesDevice()
        {
            Combo(2, "cboDev", "btnDevRefresh");
            Ui.Click(_f, "btnDevWake");
            WaitLog("txtTermOut", "Устройство разбужено.");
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
            Ui.Call(_f, "TxtTermIn_KeyDown", input, new KeyEventArgs(Keys.Return));
            Assert.Equal("", input.Text);
            WaitLog("txtTermOut", "emulator-5554 ===\n10\n");
            Ui.Click(_f, "btnTermStop");
            WaitLog("txtTermOut", "=== Терминал закрыт ===");
        }
    }
}
