using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace LorroVel
{
    public partial class MainForm : Form
    {
        // Сортировка списка программ: -1 — столбец не выбран (пользовательские, затем системные).
        private int _sortColumn = -1;
        private SortOrder _sortOrder = SortOrder.Ascending;
        // Полный список программ устройства и индексы загруженных иконок по пакетам.
        private List<AppItem> _appCache = new List<AppItem>();
        private Dictionary<string, int> _iconIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private bool _appsLoaded;

        // Терминал: процесс adb shell и число работающих потоков чтения.
        private System.Diagnostics.Process _termProc;
        private volatile bool _termRunning;
        private int _termReaders;
        private readonly object _termLock = new object();

        // Настройки, которые шаблон может применить: обычные пользовательские параметры.
        private static readonly HashSet<string> SafeSettings = new HashSet<string>(StringComparer.Ordinal)
        {
            "screen_off_timeout", "screen_brightness", "screen_brightness_mode",
            "accelerometer_rotation", "user_rotation", "font_scale",
            "sound_effects_enabled", "haptic_feedback_enabled", "dtmf_tone",
            "lockscreen_sounds_enabled", "vibrate_when_ringing", "time_12_24",
            "auto_time", "auto_time_zone"
        };

        public MainForm()
        {
            InitializeComponent();
            SetupCopyMenu(txtLog, "Копировать", CopySourceKind.RichText, true);
            SetupCopyMenu(txtLogApps, "Копировать", CopySourceKind.RichText, true);
            SetupCopyMenu(txtTermOut, "Копировать", CopySourceKind.RichText, true);
            SetupCopyMenu(lstDevices, "Копировать", CopySourceKind.ListBox, false);
            SetupCopyMenu(lstApps, "Копировать строку", CopySourceKind.ListView, false);
        }

        private void Log(string message)
        {
            AppendLog(txtLog, message);
        }

        private void LogApps(string message)
        {
            AppendLog(txtLogApps, message);
        }

        // Строка с временем в журнал; из фонового потока передаётся в поток окна.
        private void AppendLog(RichTextBox box, string message)
        {
            if (box.InvokeRequired)
            {
                box.BeginInvoke(new Action<RichTextBox, string>(AppendLog), box, message);
                return;
            }
            box.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + message + Environment.NewLine);
            box.SelectionStart = box.TextLength;
            box.ScrollToCaret();
        }

        // adb.exe рядом с программой, иначе adb из PATH.
        private string CurrentAdbPath()
        {
            string local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "adb.exe");
            return File.Exists(local) ? local : "adb";
        }

        // Выполняет работу в фоне и пишет в журнал её заголовок и результат.
        private void RunTask(string title, Func<string> work)
        {
            Log("--> " + title + " ...");
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string output = work();
                    LogAsync(string.IsNullOrEmpty(output) ? "(выполнено)" : output);
                }
                catch (Exception ex)
                {
                    LogAsync("ОШИБКА: " + ex.Message);
                }
            });
        }

        // Значение, прочитанное в потоке окна.
        private T UiValue<T>(Func<T> getter)
        {
            if (InvokeRequired) return (T)Invoke(getter);
            return getter();
        }

        private void BtnDevices_Click(object sender, EventArgs e)
        {
            Log("--> Поиск устройств");
            UpdateDevicesUi(lstDevices, txtLog, false);
        }

        // USB -> Wi-Fi для выбранного устройства: выбор IP, затем классический (Android 10 и
        // старше) или современный (Android 11+) способ.
        private void BtnUsbToWifi_Click(object sender, EventArgs e)
        {
            string serial = SelectedSerial();
            if (serial == null) { Log("Сначала выберите USB-устройство из списка."); return; }
            Log("--> Перевод " + serial + " на Wi-Fi ...");
            string adb = CurrentAdbPath();
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string ip = AskIpFromDevice(adb, serial);
                    if (ip == null) return;
                    int sdk;
                    int.TryParse(Adb.Run(adb, "-s " + serial + " shell getprop ro.build.version.sdk", 15000).Trim(), out sdk);
                    if (sdk < 30) ConnectUsbClassic(adb, serial, ip);
                    else ConnectUsbModern(adb, serial, ip);
                }
                catch (Exception ex)
                {
                    LogAsync("ОШИБКА: " + ex.Message);
                }
            });
        }

        private void BtnAppInfo_Click(object sender, EventArgs e)
        {
            ShowAppInfo();
        }

        private void BtnPermissions_Click(object sender, EventArgs e)
        {
            ShowPermissions();
        }

        // Иконка 16x16 в список программ: в ImageList, в _iconIndex и в строки пакета.
        private void SetAppIcon(string package, Bitmap icon)
        {
            int idx;
            if (_iconIndex.TryGetValue(package, out idx)) imgApps.Images[idx] = icon;
            else
            {
                imgApps.Images.Add(icon);
                idx = imgApps.Images.Count - 1;
                _iconIndex[package] = idx;
            }
            foreach (ListViewItem li in lstApps.Items)
            {
                if (string.Equals(li.Name, package, StringComparison.OrdinalIgnoreCase)) li.ImageIndex = idx;
            }
        }

        // Удаление не удалось, если pm/adb не ответил "Success".
        private static bool IsDeleteFailed(string output)
        {
            return output == null || output.IndexOf("Success", StringComparison.OrdinalIgnoreCase) < 0;
        }

        // Предлагает отключить приложения, которые не удалось удалить. Ответ передаётся в done:
        // true — отключение выполнено, false — пользователь отказался.
        private void OfferDisableAppsTpl(List<string> packages, string serial, Action<bool> done)
        {
            DialogResult answer = MessageBox.Show(this,
                "Не удалось удалить приложения (" + packages.Count + "):\n" + string.Join("\n", packages.ToArray())
                + "\n\nОтключить их для пользователя 0?",
                "Приложения не удалены", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer != DialogResult.Yes) { done(false); return; }
            string adb = CurrentAdbPath();
            ThreadPool.QueueUserWorkItem(delegate
            {
                foreach (string pkg in packages)
                {
                    string output = RunDeviceCmd(adb, serial, "shell pm disable-user --user 0 " + pkg, 60000);
                    AppendTplData("Отключение " + pkg + ": " + (string.IsNullOrEmpty(output) ? "OK" : output));
                }
                BeginInvoke(new Action(delegate
                {
                    LogTpl("Отключено не удалившихся приложений: " + packages.Count);
                    done(true);
                }));
            });
        }
    }
}
