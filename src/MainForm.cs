using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace LorroVel
{
    public partial class MainForm : Form
    {
        // Lists the device's IP addresses and lets the user pick one in a modal
        // dialog shown on the UI thread. Called from a background thread.
        // Returns null when no address was found or the user cancelled.
        private string AskIpFromDevice(string adb, string serial)
        {
            List<string[]> ips = GetDeviceIps(adb, serial);
            if (ips.Count == 0)
            {
                BeginInvoke(new Action(delegate { Log("Не удалось определить IP-адрес устройства."); }));
                return null;
            }

            // Labels for the selection list: "<ip>  (<iface>)". We pre-check ONLY
            // IP addresses that belong to an actual Wi-Fi interface — the ones most
            // likely to survive `adb connect` (e.g. wlan0 / a wlan* hotspot
            // interface). Cellular (rmnet*, ccmni*, pdp*), Ethernet (eth*), VPN
            // (tun*, ppp*) and other interfaces are listed but NOT pre-checked.
            List<string> labels = new List<string>();
            List<int> checkedIdx = new List<int>();
            for (int i = 0; i < ips.Count; i++)
            {
                string iface = ips[i][1];
                // A substring match, so "wlan0", "swlan0" and the dumpsys "wifi" tag all count as
                // Wi-Fi.
                bool isWifi = iface.IndexOf("wlan", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              iface.IndexOf("wifi", StringComparison.OrdinalIgnoreCase) >= 0;
                string tag = isWifi ? "  (Wi-Fi)" : "  (" + iface + ")";
                labels.Add(ips[i][0] + tag);
                if (isWifi)
                    checkedIdx.Add(i);
            }

            // If no interface matched as Wi-Fi, pre-check the first address so the
            // user still has something sensible selected by default.
            if (checkedIdx.Count == 0)
                checkedIdx.Add(0);

            string selectedIp = null;
            try
            {
                // Invoke blocks this background thread until the dialog closes. selectedIp is
                // written on the UI thread before Invoke returns, so it is safe to read here.
                bool confirmed = (bool)Invoke(new Func<bool>(delegate
                {
                    using (IpSelectForm dlg = new IpSelectForm("Выбор IP-адреса", labels, checkedIdx))
                    {
                        if (dlg.ShowDialog(this) == DialogResult.OK && dlg.Selected.Count > 0)
                        {
                            // We only connect to one address: take the first one selected,
                            // stripping off the "  (Wi-Fi)" / interface label.
                            string item = dlg.Selected[0];
                            // item format: "<ip>  (<label>)" - the bare IP is everything
                            // before the first space.
                            int sp = item.IndexOf(' ');
                            // Labels are built as ip plus two spaces plus a tag, so the text
                            // before the first space is the bare address. A label without a space
                            // is used whole.
                            selectedIp = (sp > 0) ? item.Substring(0, sp) : item;
                            return true;
                        }
                        return false;
                    }
                }));
                if (!confirmed)
                {
                    BeginInvoke(new Action(delegate { Log("Подключение отменено."); }));
                    return null;
                }
                return selectedIp;
            }
            catch (Exception) { return null; }
        }

        // Классический режим (Android <= 10): переводим adbd в TCP/IP (порт
        // 5555) через USB по серийному номеру, затем `adb connect ip:5555`
        // и при успехе предлагаем отключить USB-кабель.
        private void ConnectUsbClassic(string adb, string serial, string ip)
        {
            // Переключаем adbd в режим TCP/IP на порту 5555 через USB.
            string tcpOut = Adb.Run(adb, "-s " + serial + " tcpip 5555", 20000);
            LogAsync("tcpip 5555 -> " + (string.IsNullOrEmpty(tcpOut) ? "(выполнено)" : tcpOut));
            // Gives adbd time to restart in TCP/IP mode before connect. Without the pause, connect
            // can reach the port before it listens.
            Thread.Sleep(1500);

            string target = ip + ":5555";
            string conOut = Adb.Run(adb, "connect " + target);
            LogAsync("connect " + target + " -> " + (string.IsNullOrEmpty(conOut) ? "(выполнено)" : conOut));
            Thread.Sleep(1500);
            // The availability check runs here, on the background thread, so the form does not
            // wait for adb.
            bool available = IsDeviceAvailable(adb, target);
            BeginInvoke(new Action(delegate {
                if (available)
                    Log("Устройство подключено: " + target + ". Можно отключить USB-кабель.");
                else
                    Log("Не удалось подключиться к " + target + ".");
                BtnDevices_Click(this, EventArgs.Empty);
            }));
        }

        // Современный режим (Android 11+): беспроводная отладка с динамическими
        // портами. Порты ищутся через `adb mdns services`, недостающие порты и
        // код пары запрашиваются у пользователя.
        private void ConnectUsbModern(string adb, string serial, string ip)
        {
            LogAsync("Android 11+: используем беспроводную отладку с динамическими портами.");
            LogAsync("Включите на телефоне: Настройки -> Для разработчиков -> Беспроводная отладка.");
            Thread.Sleep(1000);

            // Use the real adb's own mDNS discovery to find the dynamically assigned
            // PORTS. The 6-digit pairing CODE is not taken from adb's mdns output —
            // the user reads the code off the phone.
            string mdns = "";
            // A failed or missing mdns command leaves the output empty, and the ports are then
            // asked for by hand.
            try { mdns = Adb.Run(adb, "mdns services", 20000); }
            catch (Exception) { /* continue with manual entry below */ }

            string pairPort = FindMdnsPort(mdns, "_adb-tls-pairing", ip);
            string connectPort = FindMdnsPort(mdns, "_adb-tls-connect", ip);
            LogAsync("mDNS: порт подключения=" + (connectPort.Length > 0 ? connectPort : "не найден")
                      + ", порт пары=" + (pairPort.Length > 0 ? pairPort : "не найден"));

            // Ask for the port shown on the phone screen when mDNS detection
            // above came up empty.
            if (pairPort.Length == 0)
            {
                string manualPair = AskInputDialog("Порт пары", "Введите порт пары с экрана телефона (окно \"Пара с устройством по коду\"):", "");
                // A cancelled or invalid entry leaves the port empty, and the missing-data check
                // below then stops the flow.
                if (manualPair != null && IsValidPort(manualPair)) pairPort = manualPair;
            }
            if (connectPort.Length == 0)
            {
                string manualConnect = AskInputDialog("Порт подключения", "Введите порт подключения с экрана телефона (Беспроводная отладка):", "");
                if (manualConnect != null && IsValidPort(manualConnect)) connectPort = manualConnect;
            }

            // Ask the user for the 6-digit pairing code shown in the phone's
            // "Pair device with pairing code" dialog (Settings -> Developer options
            // -> Wireless debugging). Required for authentication.
            string code = AskInputDialog("Код пары", "Введите 6-значный код из окна \"Пара с устройством по коду\" на телефоне:");
            if (code == null) { LogAsync("Отменено."); return; }
            // Only letters and digits pass, so the code cannot split into extra adb arguments or
            // inject shell syntax.
            if (!IsSafeCode(code)) { LogAsync("Некорректный код пары."); return; }

            // The check comes after the code prompt, so the user is always asked for the code even
            // when a port is already missing.
            if (pairPort.Length == 0 || connectPort.Length == 0)
            {
                LogAsync("Недостаточно данных для подключения.");
                return;
            }

            // Pairing command: adb pair <ip>:<pairPort> <code>
            // We wait for it to complete before issuing `adb connect`.
            string pairOut = Adb.Run(adb, "pair " + ip + ":" + pairPort + " " + code, 60000);
            LogAsync("pair " + ip + ":" + pairPort + " -> " + (string.IsNullOrEmpty(pairOut) ? "(выполнено)" : pairOut));

            string target = ip + ":" + connectPort;
            string conOut = Adb.Run(adb, "connect " + target, 15000);
            LogAsync("connect " + target + " -> " + (string.IsNullOrEmpty(conOut) ? "(выполнено)" : conOut));
            Thread.Sleep(1500);
            bool available = IsDeviceAvailable(adb, target);
            BeginInvoke(new Action(delegate {
                if (available)
                    Log("Устройство подключено: " + target + ". Можно отключить USB-кабель.");
                else
                    Log("Не удалось подключиться к " + target + ".");
                BtnDevices_Click(this, EventArgs.Empty);
            }));
        }

        // Device IP addresses, enumerated via `adb shell ip addr`,
        // `adb shell ifconfig` and `adb shell dumpsys wifi` (the latter can
        // recover a Wi-Fi address the other commands miss). Each entry is
        // { ip, ifaceName }. Addresses are de-duplicated (different commands
        // can report the same address); loopback addresses are skipped.
        private static List<string[]> GetDeviceIps(string adb, string serial)
        {
            // Each entry is { ip, iface }, in discovery order: ip addr first, then ifconfig, then
            // dumpsys. A failing probe simply contributes nothing.
            List<string[]> result = new List<string[]>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

            // 1) ip addr : "inet 192.168.0.5/24 brd ..." lines below an interface header.
            try
            {
                string ipAddrOut = Adb.Run(adb, "-s " + serial + " shell ip addr", 15000);
                string[] lines = ipAddrOut.Split(new char[] { '\r', '\n' });
                string curIface = "";
                foreach (string line in lines)
                {
                    string l = line.Trim();
                    // A header is either ip's numbered line "2: wlan0: <...> mtu ..." (the name may
                    // carry "@link") or a token with a colon, no spaces and no "flags", such as
                    // "wlan0:". "inet ..." lines are neither.
                    Match header = Regex.Match(l, @"^\d+:\s+([^\s:@]+)[@:]");
                    if (header.Success || (l.IndexOf(':') > 0 && l.IndexOf(' ') < 0 && l.IndexOf("flags", StringComparison.Ordinal) < 0))
                    {
                        // interface header: "2: wlan0: <...>" or "wlan0:"
                        curIface = header.Success ? header.Groups[1].Value : l.TrimEnd(':');
                        continue;
                    }
                    Match m = Regex.Match(l, @"inet\s+(\d{1,3}(?:\.\d{1,3}){3})");
                    // Addresses seen before any interface header have no interface name and are
                    // ignored.
                    if (m.Success && curIface.Length > 0)
                    {
                        string ip = m.Groups[1].Value;
                        if (ip.StartsWith("127.", StringComparison.Ordinal)) continue;
                        // seen is shared by all three probes, so the first probe that reports an
                        // address decides its interface name. Later duplicates are dropped.
                        if (seen.Add(ip))
                            result.Add(new string[] { ip, curIface });
                    }
                }
            }
            catch (Exception) { /* fall through to other methods */ }

            // 2) ifconfig : "inet addr:192.168.0.5" on a "wlan0      Link encap..." line.
            try
            {
                string ifconfigOut = Adb.Run(adb, "-s " + serial + " shell ifconfig", 15000);
                string[] lines = ifconfigOut.Split(new char[] { '\r', '\n' });
                string curIface = "";
                foreach (string line in lines)
                {
                    string l = line.Trim();
                    // Covers both ifconfig styles: the older "wlan0 Link encap" and the newer
                    // "wlan0: flags=". The interface name is the text before the first space, so
                    // the newer style keeps its trailing colon.
                    if (l.IndexOf("Link encap", StringComparison.Ordinal) >= 0 || l.IndexOf("flags=", StringComparison.Ordinal) >= 0)
                    {
                        int sp = l.IndexOf(' ');
                        curIface = (sp > 0) ? l.Substring(0, sp).Trim() : "";
                        continue;
                    }
                    Match m = Regex.Match(l, @"inet\s+addr:(\d{1,3}(?:\.\d{1,3}){3})");
                    if (m.Success && curIface.Length > 0)
                    {
                        string ip = m.Groups[1].Value;
                        if (ip.StartsWith("127.", StringComparison.Ordinal)) continue;
                        if (seen.Add(ip))
                            result.Add(new string[] { ip, curIface });
                    }
                }
            }
            catch (Exception) { /* fall through to other methods */ }

            // 3) dumpsys wifi : the first "IP: <address>" entry, reported as a Wi-Fi address.
            try
            {
                string dumpsysOut = Adb.Run(adb, "-s " + serial + " shell dumpsys wifi", 20000);
                // Only the first "IP:" match is used. It is tagged "wifi" so the picker treats it
                // as Wi-Fi.
                Match m = Regex.Match(dumpsysOut, @"\bIP:\s*(\d{1,3}(?:\.\d{1,3}){3})");
                if (m.Success)
                {
                    string ip = m.Groups[1].Value;
                    // Loopback is filtered here as in the other two probes, and an address already
                    // found by ip addr or ifconfig keeps its earlier interface name.
                    if (!ip.StartsWith("127.", StringComparison.Ordinal) && seen.Add(ip))
                        result.Add(new string[] { ip, "wifi" });
                }
            }
            catch (Exception) { /* no usable Wi-Fi IP available on this device */ }

            return result;
        }

        private void BtnConnect_Click(object sender, EventArgs e)
        {
            // Ask for the device IP address, then connect in the background
            using (InputDialog dlg = new InputDialog("Подключение по Wi-Fi", "Введите IP-адрес устройства:", ""))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string ip = dlg.Value.Trim();
                if (ip.Length == 0) { Log("IP-адрес не введён."); return; }
                if (!IsValidIp(ip)) { Log("Некорректный IP-адрес: " + ip); return; }

                Log("--> Подключение к " + ip + " ...");
                ThreadPool.QueueUserWorkItem(delegate(object _) { ConnectWifi(ip); });
            }
        }

        // ConnectWifi: first run mDNS discovery to find both ports, prefill the
        // dialog with them, then let the user enter the pairing code and edit
        // the ports in the dialog itself.
        private void ConnectWifi(string ip)
        {
            try
            {
                string adb = CurrentAdbPath();

                string pairPort = "";
                string connectPort = "";

                // mDNS discovery. If nothing is found the dialog opens with the
                // default connect port 5555 so the user can type a port.
                LogAsync("Сканирование (mDNS)...");
                string mdnsOut = "";
                try { mdnsOut = Adb.Run(adb, "mdns services", 20000); }
                catch (Exception) { /* continue with an empty result */ }

                pairPort = FindMdnsPort(mdnsOut, "_adb-tls-pairing", ip);
                connectPort = FindMdnsPort(mdnsOut, "_adb-tls-connect", ip);

                // The dialog asks for the pairing code and lets the user edit both
                // ports. It is prefilled with the mDNS ports; the connect port
                // defaults to 5555 when mDNS found none.
                string code = "";
                string dlgPort = null;
                string dlgPairPort = null;
                bool confirmed;
                try
                {
                    confirmed = (bool)Invoke(new Func<bool>(delegate
                    {
                        // 5555 is the classic adb TCP port, offered as the default when mDNS found
                        // no connect port. The pairing port field may open empty.
                        using (ConnectDialog dlg = new ConnectDialog(connectPort.Length > 0 ? connectPort : "5555", pairPort))
                        {
                            if (dlg.ShowDialog(this) == DialogResult.OK)
                            {
                                dlgPort = dlg.Port;
                                dlgPairPort = dlg.PairPort;
                                code = dlg.Code;
                                return true;
                            }
                            return false;
                        }
                    }));
                    if (!confirmed) { LogAsync("Подключение отменено."); return; }
                }
                catch (Exception) { return; }

                // Valid ports entered in the dialog win over the mDNS results.
                if (!string.IsNullOrEmpty(dlgPort) && IsValidPort(dlgPort)) connectPort = dlgPort;
                if (!string.IsNullOrEmpty(dlgPairPort) && IsValidPort(dlgPairPort)) pairPort = dlgPairPort;

                // Fall back to the default port when neither mDNS nor the dialog gave one.
                if (connectPort.Length == 0) connectPort = "5555";

                // An empty code skips pairing, which suits hosts already paired or classic tcpip
                // 5555 devices.
                if (code.Length > 0)
                {
                    if (!IsSafeCode(code)) { LogAsync("Некорректный код пары."); return; }
                    // With a code but no pairing port, pairing is attempted on the connect port.
                    if (pairPort.Length == 0) pairPort = connectPort;
                    string pairOut = Adb.Run(adb, "pair " + ip + ":" + pairPort + " " + code, 60000);
                    LogAsync("pair " + ip + ":" + pairPort + " -> " + (string.IsNullOrEmpty(pairOut) ? "(выполнено)" : pairOut));
                }

                string target = ip + ":" + connectPort;
                string conOut = Adb.Run(adb, "connect " + target, 15000);
                LogAsync("connect " + target + " -> " + (string.IsNullOrEmpty(conOut) ? "(выполнено)" : conOut));
                Thread.Sleep(2000);
                bool ok = IsDeviceAvailable(adb, target);

                // If the connection was not verified, ask the user for a correct port.
                for (int attempt = 0; !ok && attempt < 2; attempt++)
                {
                    string manual = AskInputDialog("Порт подключения",
                        "Не удалось подключиться к " + ip + ":" + connectPort + ".\n"
                        + "Введите правильный порт подключения с экрана телефона\n"
                        + "\"Настройки -> Для разработчиков -> Беспроводная отладка\":",
                        connectPort);
                    if (manual == null) { break; }
                    if (!IsValidPort(manual)) { LogAsync("Некорректный порт: " + manual); break; }

                    connectPort = manual;
                    target = ip + ":" + connectPort;
                    string conOut2 = Adb.Run(adb, "connect " + target, 15000);
                    LogAsync("connect " + target + " -> " + (string.IsNullOrEmpty(conOut2) ? "(выполнено)" : conOut2));
                    Thread.Sleep(1500);
                    ok = IsDeviceAvailable(adb, target);
                }

                // Queried on this background thread so the final UI callback does not block on
                // adb.
                string devState = GetDeviceState(adb, target);
                string stateText = devState.Length > 0 ? devState : "недоступно";
                BeginInvoke(new Action(delegate {
                    if (ok)
                    {
                        Log("Устройство подключено: " + target);
                        BtnDevices_Click(this, EventArgs.Empty);
                    }
                    else
                    {
                        Log("Не удалось подключиться к " + target + ". Состояние: " + stateText
                             + ". Проверьте, что включена беспроводная отладка и IP/порт указаны верно.");
                    }
                }));
            }
            catch (Exception ex)
            {
                // ex is captured by the closure and read later on the UI thread.
                BeginInvoke(new Action(delegate { Log("ОШИБКА: " + ex.Message); }));
            }
        }

        // "Test connection" button: probes the selected device through adb and
        // reports whether adb can actually talk to it.
        private void BtnTestConnection_Click(object sender, EventArgs e)
        {
            DeviceItem sel = lstDevices.SelectedItem as DeviceItem;
            string serial = (sel != null) ? sel.Serial : null;
            if (serial == null) { Log("Сначала выберите устройство из списка."); return; }
            Log("--> Тест соединения: " + serial);
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                try
                {
                    string adb = CurrentAdbPath();
                    StringBuilder report = new StringBuilder();
                    string state = GetDeviceState(adb, serial);
                    // Only the "device" state means adb can run shell commands. "offline",
                    // "unauthorized" or an empty state stop the test before any getprop calls.
                    if (!string.Equals(state, "device", StringComparison.OrdinalIgnoreCase))
                    {
                        report.AppendLine("Состояние устройства: " + (state.Length > 0 ? state : "недоступно"));
                        report.AppendLine("Соединение: НЕ работает");
                    }
                    else
                    {
                        string model = Adb.Run(adb, "-s " + serial + " shell getprop ro.product.model");
                        string android = Adb.Run(adb, "-s " + serial + " shell getprop ro.build.version.release");
                        string sdk = Adb.Run(adb, "-s " + serial + " shell getprop ro.build.version.sdk");
                        // A round trip through the shell. Seeing "ok" shows that commands actually
                        // execute, not just that the device is listed.
                        string echo = Adb.Run(adb, "-s " + serial + " shell echo ok");
                        report.AppendLine("Модель: " + model);
                        report.AppendLine("Версия Android: " + android);
                        report.AppendLine("SDK: " + sdk);
                        report.AppendLine("Команда: " + echo);
                        report.AppendLine("Соединение: работает");
                    }
                    string reportText = report.ToString();
                    BeginInvoke(new Action(delegate
                    {
                        txtLog.AppendText(Environment.NewLine + reportText);
                        txtLog.SelectionStart = txtLog.TextLength;
                        txtLog.ScrollToCaret();
                        MessageBox.Show(this, reportText, "Тест соединения", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }));
                }
                catch (Exception ex)
                {
                    BeginInvoke(new Action(delegate { Log("ОШИБКА: " + ex.Message); }));
                }
            });
        }

        private void BtnDisconnect_Click(object sender, EventArgs e)
        {
            RunTask("Отключение всех устройств", delegate { return Adb.Run(CurrentAdbPath(), "disconnect"); });
        }

        private void LogAsync(string message)
        {
            // Safe from background threads
            BeginInvoke(new Action<string>(delegate(string m) { Log(m); }), message);
        }

        // Shows a small modal input box on the UI thread and returns the user's
        // value (null if cancelled). Safe to call from background threads.
        private string AskInputDialog(string title, string label)
        {
            return AskInputDialog(title, label, "");
        }

        private string AskInputDialog(string title, string label, string defaultValue)
        {
            string result = null;
            try
            {
                bool confirmed = (bool)Invoke(new Func<bool>(delegate
                {
                    using (InputDialog dlg = new InputDialog(title, label, defaultValue))
                    {
                        if (dlg.ShowDialog(this) == DialogResult.OK)
                        {
                            // The value is trimmed. An OK with blank input returns "", not null,
                            // so callers tell cancel from empty by null.
                            result = dlg.Value.Trim();
                            return true;
                        }
                        return false;
                    }
                }));
                // result is assigned inside the UI-thread delegate before Invoke returns.
                return confirmed ? result : null;
            }
            catch (Exception) { return null; }
        }

        private static bool IsValidPort(string p)
        {
            int v;
            // Accepts 1..65535. TryParse also accepts a leading sign or surrounding whitespace,
            // for example "+80".
            return int.TryParse(p, out v) && v > 0 && v <= 65535;
        }

        // A pairing code may only hold letters and digits, so it stays a single adb argument.
        private static bool IsSafeCode(string code)
        {
            if (code == null) return true;
            foreach (char ch in code)
            {
                if (!char.IsLetterOrDigit(ch)) return false;
            }
            return true;
        }

        // Loose IPv4 validator (4 octets, each 0..255).
        private static bool IsValidIp(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return false;
            string[] parts = ip.Split('.');
            if (parts.Length != 4) return false;
            foreach (string p in parts)
            {
                int v;
                if (!int.TryParse(p, out v) || v < 0 || v > 255) return false;
            }
            return true;
        }

        // Given the output of `adb mdns services` and a service keyword such as
        // "_adb-tls-pairing" or "_adb-tls-connect", returns the detected port.
        // A line of the form "<ip>:<port>" is used when its IP matches `ip` (or
        // `ip` is empty); a line without that form yields its first 2..5-digit
        // number. Returns "" if nothing suitable is found.
        private static string FindMdnsPort(string mdnsOut, string service, string ip)
        {
            // Empty or null output, for example when the mdns command threw, yields "" so callers
            // fall back to manual entry.
            if (string.IsNullOrEmpty(mdnsOut)) return "";

            string[] lines = mdnsOut.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();
                if (line.IndexOf(service, StringComparison.OrdinalIgnoreCase) < 0) continue;

                // "adb-XXXX._adb-tls-pairing._tcp. 192.168.0.5:41234" form.
                Match m = Regex.Match(line, @"\b(\d{1,3}(?:\.\d{1,3}){3})\s*:\s*(\d{2,5})\b");
                if (m.Success)
                {
                    // An empty ip takes the first service line in the "<ip>:<port>" form, whatever
                    // its address.
                    if (m.Groups[1].Value == ip || ip.Length == 0)
                        return m.Groups[2].Value;
                    continue;
                }

                // Fallback: any 2..5-digit number on this line.
                Match m2 = Regex.Match(line, @"\b(\d{2,5})\b");
                if (m2.Success)
                    return m2.Groups[1].Value;
            }
            return "";
        }

        private void BtnDisconnectSel_Click(object sender, EventArgs e)
        {
            string serial = SelectedSerial();
            if (serial == null) { Log("Сначала выберите устройство из списка."); return; }
            RunTask("Отключение от " + serial, delegate { return Adb.Run(CurrentAdbPath(), "disconnect " + serial); });
        }

        private void BtnAdbTcp_Click(object sender, EventArgs e)
        {
            string serial = SelectedSerial();
            if (serial == null) { Log("Сначала выберите USB-устройство из списка."); return; }
            RunTask("Перевод устройства в режим TCP/IP 5555", delegate
            {
                string o = Adb.Run(CurrentAdbPath(), "-s " + serial + " tcpip 5555");
                return string.IsNullOrEmpty(o) ? "Устройство переведено в режим TCP/IP. Теперь укажите его IP и нажмите \"Подключить\"." : o;
            });
        }

        private void BtnThanks_Click(object sender, EventArgs e)
        {
            Log("Открытие страницы благодарности...");
            try
            {
                Process.Start("https://vendor.example/page/donat");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Не удалось открыть страницу: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Log("ОШИБКА открытия страницы: " + ex.Message);
            }
        }

        private void LstDevices_DoubleClick(object sender, EventArgs e)
        {
            string serial = SelectedSerial();
            if (serial != null)
            {
                Clipboard.SetText(serial);
                Log("Серийный номер скопирован: " + serial);
            }
        }

        private string SelectedSerial()
        {
            DeviceItem it = lstDevices.SelectedItem as DeviceItem;
            if (it == null) return null;
            // Falls back to the display text when the serial is empty.
            return string.IsNullOrEmpty(it.Serial) ? it.Display : it.Serial;
        }

        private void BtnDevicesRefresh_Click(object sender, EventArgs e)
        {
            LogApps("--> Поиск устройств");
            UpdateDevicesUi(cboDevices, txtLogApps, true);
        }

        // Refreshes a device list (a ListBox or the apps tab combo).
        // `target` is the ListBox or ComboBox being filled; autoLoad also loads
        // the apps list when it is still empty.
        private void UpdateDevicesUi(Control target, RichTextBox logBox, bool autoLoad)
        {
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                try
                {
                    List<string> devices = Adb.GetDevices(CurrentAdbPath());
                    string adb = CurrentAdbPath();

                    // Step 1: collect serials in order (fast)
                    List<string> serials = new List<string>();
                    int total = devices.Count;
                    for (int i = 0; i < total; i++)
                    {
                        // Serials come from the device lines in order, so every later array is
                        // indexed by the same position.
                        serials.Add(Adb.DeviceSerial(devices[i]));
                    }

                    // Step 2: get model names in PARALLEL with hard timeout
                    // (if getprop fails, the serial is shown instead)
                    string[] modelsRaw = new string[total];
                    object modelSync = new object();
                    // Signalled by whichever getprop worker brings the remaining count to zero.
                    // The total > 0 guard matters: with no devices no worker would ever set it,
                    // and the wait would sit out the full ceiling.
                    ManualResetEventSlim allModelsDone = new ManualResetEventSlim(false);
                    if (total > 0)
                    {
                        int remaining = total;
                        for (int i = 0; i < total; i++)
                        {
                            string s = serials[i];
                            int modelIdx = i;
                            ThreadPool.QueueUserWorkItem(delegate(object __)
                            {
                                try
                                {
                                    try
                                    {
                                        // Bound each model query so a stuck device can
                                        // never hang us.
                                        string raw = Adb.Run(adb, "-s " + s + " shell getprop ro.product.model", 15000);
                                        // Each worker writes only its own slot, so no lock is
                                        // needed and the order always matches serials.
                                        modelsRaw[modelIdx] = raw ?? "";
                                    }
                                    catch (Exception) { modelsRaw[modelIdx] = ""; }
                                }
                                finally
                                {
                                    lock (modelSync)
                                    {
                                        // The decrement and the zero test share one lock, so
                                        // exactly one worker sees the count reach zero. The
                                        // decrement sits in finally, so a worker that throws still
                                        // counts as done.
                                        remaining--;
                                        if (remaining <= 0) allModelsDone.Set();
                                    }
                                }
                            });
                        }
                        // Wait for all parallel getprop calls with a hard ceiling;
                        // anything longer and we move on with "" fallbacks.
                        allModelsDone.Wait(65000);
                    }

                    // Step 3: clean up the model names.
                    // Filter out error messages (unauthorized, etc.)
                    List<string> models = new List<string>();
                    for (int i = 0; i < total; i++)
                    {
                        string raw = modelsRaw[i];
                        if (raw != null)
                        {
                            string m = raw.Trim();
                            string lm = m.ToLowerInvariant();
                            // getprop on an unauthorized or offline device prints an adb error
                            // instead of a model. Any text containing such words, or longer than
                            // 60 characters, is dropped so the serial is shown instead.
                            if (lm.IndexOf("unauthorized", StringComparison.Ordinal) >= 0 ||
                                lm.IndexOf("error", StringComparison.Ordinal) >= 0 ||
                                lm.IndexOf("try 'adb", StringComparison.Ordinal) >= 0 ||
                                m.Length > 60)
                            {
                                m = "";
                            }
                            raw = m;
                        }
                        // A model never set, or filtered out, becomes "", and display then falls
                        // back to the serial.
                        models.Add(raw ?? "");
                    }

                    // Step 4: build display strings
                    List<string> displays = new List<string>();
                    for (int i = 0; i < serials.Count; i++)
                    {
                        string state = StateOf(devices[i]);
                        string display;
                        if (string.Equals(state, "unauthorized", StringComparison.OrdinalIgnoreCase))
                        {
                            display = "Устройство не авторизовано";
                        }
                        else if (models[i].Length > 0)
                        {
                            display = models[i] + "  [" + serials[i] + "]";
                        }
                        else
                        {
                            display = serials[i];
                        }
                        // A state other than "device" or "unauthorized" (for example "offline") is
                        // appended, as in "Pixel  [abc]  (offline)". An empty state, from a line
                        // without a tab, adds nothing.
                        if (state.Length > 0 && !string.Equals(state, "device", StringComparison.OrdinalIgnoreCase) && !string.Equals(state, "unauthorized", StringComparison.OrdinalIgnoreCase)) display += "  (" + state + ")";
                        displays.Add(display);
                    }

                    BeginInvoke(new Action(delegate
                    {
                        ListBox lb = target as ListBox;
                        ComboBox cb = target as ComboBox;
                        if (lb != null) lb.Items.Clear();
                        if (cb != null) cb.Items.Clear();
                        for (int i = 0; i < serials.Count; i++)
                        {
                            DeviceItem item = new DeviceItem(displays[i], serials[i]);
                            if (lb != null) lb.Items.Add(item);
                            if (cb != null) cb.Items.Add(item);
                        }
                        // The combo always selects the first device, so management commands have a
                        // target after each refresh.
                        if (cb != null && cb.Items.Count > 0) cb.SelectedIndex = 0;
                        // The placeholder is a plain string, not a DeviceItem, so selection
                        // handlers that cast to DeviceItem get null for it.
                        if (lb != null && displays.Count == 0) lb.Items.Add("(устройства не найдены)");
                        if (logBox != null) AppendLog(logBox, "Устройств найдено: " + serials.Count);
                        // Apps load only on the first fill, while the list is empty, so a refresh
                        // does not discard the user's current list and sort.
                        if (autoLoad && cb != null && cb.Items.Count > 0 && lstApps.Items.Count == 0) LoadApps();
                    }));
                }
                catch (Exception ex)
                {
                    BeginInvoke(new Action(delegate { if (logBox != null) AppendLog(logBox, "ОШИБКА: " + ex.Message); }));
                }
            });
        }

        // "device\tsomething" -> "something"; returns "" when there is no tab.
        private string StateOf(string deviceLine)
        {
            // adb devices lines are "<serial>\t<state>", so the text after the tab is the state.
            int tab = deviceLine.IndexOf('\t');
            if (tab < 0) return "";
            return deviceLine.Substring(tab + 1).Trim();
        }

        private void BtnRefreshApps_Click(object sender, EventArgs e)
        {
            LoadApps();
        }

        private void LstApps_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            // Clicking the same column toggles the direction. A new column always starts
            // ascending.
            if (_sortColumn == e.Column)
                _sortOrder = (_sortOrder == SortOrder.Ascending) ? SortOrder.Descending : SortOrder.Ascending;
            else
            {
                _sortColumn = e.Column;
                _sortOrder = SortOrder.Ascending;
            }
            SortApps();
        }

        private void SortApps()
        {
            // Sort the full cached list so sorting can never lose entries, then redraw.
            List<AppItem> sorted = new List<AppItem>(_appCache);
            sorted.Sort(delegate(AppItem a, AppItem b)
            {
                // A negative column means no header has been clicked. The order is then user apps
                // before system apps, since false sorts before true, and the direction is ignored.
                if (_sortColumn < 0)
                {
                    // Default: user apps first, then system
                    int cmp = a.IsSystem.CompareTo(b.IsSystem);
                    if (cmp != 0) return cmp;
                    return string.Compare(AppName(a), AppName(b), StringComparison.OrdinalIgnoreCase);
                }
                int c = CompareApps(a, b, _sortColumn);
                // Descending just negates the comparison, so ties keep comparing as equal.
                if (_sortOrder == SortOrder.Descending) c = -c;
                return c;
            });
            PopulateAppsList(sorted);
        }

        private static string AppName(AppItem a) { return string.IsNullOrEmpty(a.Label) ? a.Package : a.Label; }

        private static int CompareApps(AppItem a, AppItem b, int column)
        {
            switch (column)
            {
                case 0: return string.Compare(AppName(a), AppName(b), StringComparison.OrdinalIgnoreCase);
                case 1: return string.Compare(a.Package, b.Package, StringComparison.OrdinalIgnoreCase);
                case 2:
                    int cmp = a.IsSystem.CompareTo(b.IsSystem);
                    if (cmp != 0) return cmp; // system vs user first
                    return string.Compare(AppName(a), AppName(b), StringComparison.OrdinalIgnoreCase);
                default:
                    // Any column past 2 sorts by APK path. Null paths compare as "".
                    return string.Compare(a.ApkPath ?? "", b.ApkPath ?? "", StringComparison.OrdinalIgnoreCase);
            }
        }

        private void ChkAll_CheckedChanged(object sender, EventArgs e)
        {
            bool value = chkAll.Checked;
            foreach (ListViewItem item in lstApps.Items) item.Checked = value;
        }

        private string GetManagementSerial()
        {
            // Always uses the serial of the device SELECTED in the combo box.
            string cur = UiValue<string>(delegate { return SafeGetComboSerial(cboDevices); });
            if (cur == null)
            {
                try { LogApps("Не найдено устройств. Нажмите \"Обновить устройства\"."); }
                catch (Exception) { }
            }
            return cur;
        }

        private List<AppItem> GetCheckedApps()
        {
            List<AppItem> list = new List<AppItem>();
            foreach (ListViewItem item in lstApps.Items)
            {
                AppItem a = item.Tag as AppItem;
                if (item.Checked && a != null) list.Add(a);
            }
            return list;
        }

        private AppItem GetSelectedApp()
        {
            if (lstApps.SelectedItems.Count == 0) return null;
            return lstApps.SelectedItems[0].Tag as AppItem;
        }

        // Shows the permissions the SELECTED application was granted (from `dumpsys package`).
        // Granted = "granted=true" for install/runtime permissions; requested = declared list.
        private void ShowPermissions()
        {
            AppItem app = GetSelectedApp();
            if (app == null) { LogApps("Выберите приложение из списка."); return; }
            string serial = GetManagementSerial();
            if (serial == null) return;
            LogApps("--> Получение разрешений " + app.Package + " ...");
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                try
                {
                    string output = Adb.Run(CurrentAdbPath(), "-s " + serial + " shell dumpsys package " + app.Package, 60000);
                    List<string> granted = new List<string>();
                    List<string> requested = new List<string>();
                    string section = "";
                    string[] lines = output.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string raw in lines)
                    {
                        string line = raw.Trim();
                        // dumpsys lists sections as headers. Each header switches the parser state
                        // until the next header appears.
                        if (line.StartsWith("requested permissions:", StringComparison.Ordinal)) { section = "requested"; continue;
                        }
                        if (line.StartsWith("install permissions:", StringComparison.Ordinal)) { section = "install"; continue;
                        }
                        if (line.StartsWith("runtime permissions:", StringComparison.Ordinal)) { section = "runtime"; continue;
                        }
                        if (section == "requested")
                        {
                            // Requested entries are bare permission names: they contain a dot and
                            // no colon, which skips sub-headers and key: value lines.
                            if (line.Length > 0 && line.IndexOf(':') < 0 && line.IndexOf('.') > 0) requested.Add(line);
                        }
                        else if (section == "install" || section == "runtime")
                        {
                            // "android.permission.X: granted=true" / "...: granted=false"
                            int sep = line.IndexOf(": granted=", StringComparison.Ordinal);
                            if (sep > 0)
                            {
                                string perm = line.Substring(0, sep).Trim();
                                // sep + 2 skips ": ", so state starts at "granted=". Only
                                // "granted=true" counts; "granted=false" is skipped.
                                string state = line.Substring(sep + 2);
                                if (state.StartsWith("granted=true", StringComparison.Ordinal)) granted.Add(perm);
                            }
                        }
                    }
                    BeginInvoke(new Action(delegate
                    {
                        // The window is modeless and owned by the main form, so several can be
                        // open at once.
                        PermissionsForm frm = new PermissionsForm(app.Package, granted, requested);
                        // Non-modal: open a NEW window, do not block the main form.
                        frm.StartPosition = FormStartPosition.Manual;
                        frm.Location = CenterOverMain(frm);
                        frm.Show(this);
                        LogApps("Разрешения " + app.Package + ": выдано " + granted.Count);
                    }));
                }
                catch (Exception ex) { BeginInvoke(new Action(delegate { LogApps("ОШИБКА: " + ex.Message); })); }
            });
        }
    }
}
