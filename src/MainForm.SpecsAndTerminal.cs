/*
 * Collects an Android device's hardware and connection details over adb and runs an interactive
 * adb shell inside the form. GatherDeviceSpecs sends a series of shell commands and property reads
 * through ShellSpec and GetPropSpec. It parses each output with regexes and ordered fallbacks,
 * then appends labelled groups to one StringBuilder that becomes the returned text. The terminal
 * starts "adb shell" with redirected streams, reads stdout and stderr on two thread-pool workers,
 * and sends every line to txtTermOut through AppendTerm, which moves the work onto the UI thread.
 * StopTerminal, TermReadStream and SendTermCommand read and change _termProc, _termRunning and
 * _termReaders under _termLock, and the reader counter decides which reader ends a session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace LorroVel
{
    public partial class MainForm : Form
    {
        // ============================================================
        //           БЛОК ИНФОРМАЦИИ (СПЕЦИФИКАЦИЯ)
        // ============================================================
        #region БЛОК: СБОР ХАРАКТЕРИСТИК

        /// <summary>Спецификация смартфона. Снимает с Android-устройства доступные по ADB
        /// характеристики: cpuinfo, cpufreq, meminfo, df, wm size/density, dumpsys
        /// display/window, dumpsys media.camera, cmd wifi status/dumpsys wifi, gsm.network.type,
        /// скорость USB / sys.usb.controller.
        /// Возвращает готовый текст спецификации, разбитый по группам (=== Процессор === и т.д.).
        /// </summary>
        /// <param name="adb">Путь к adb.exe.</param>
        /// <param name="serial">Серийный номер выбранного в ComboBox устройства.</param>
        private string GatherDeviceSpecs(string adb, string serial)
        {
            // All groups go into sb; the final TrimEnd on return removes the blank line left after
            // the last group.
            StringBuilder sb = new StringBuilder();
            // Each call writes a "=== name ===" heading, the content and an empty line, so groups
            // in the result are separated by one blank line.
            Action<string, string> block = (group, content) =>
            {
                sb.AppendLine("=== " + group + " ===");
                sb.AppendLine(content);
                sb.AppendLine();
            };

            // === ПРОЦЕССОР ===
            // /proc/cpuinfo одной командой; модель — ro.soc.model / ro.board.platform, Hardware: или model name
            string cpuinfo = ShellSpec(adb, serial, "cat /proc/cpuinfo");
            // The model comes from the first non-empty of four sources, in this order:
            // ro.soc.model, ro.board.platform, the cpuinfo Hardware line and the cpuinfo model
            // name line. If all four are empty it becomes "Недоступно".
            string cpuModel = GetPropSpec(adb, serial, "ro.soc.model");
            if (string.IsNullOrEmpty(cpuModel)) cpuModel = GetPropSpec(adb, serial, "ro.board.platform");
            // When the match fails, Groups[1].Value is an empty string, so the length test below
            // rejects it without checking Success.
            Match hwMatch = Regex.Match(cpuinfo, @"(?m)^Hardware\s*:\s*(.+)$");
            if (string.IsNullOrEmpty(cpuModel) && hwMatch.Groups[1].Value.Trim().Length > 0)
                cpuModel = hwMatch.Groups[1].Value.Trim();
            Match mnMatch = Regex.Match(cpuinfo, @"(?m)^model name\s*:\s*(.+)$");
            // "model name" from cpuinfo, like the Hardware line, is used only when no model was
            // found before it.
            if (string.IsNullOrEmpty(cpuModel) && mnMatch.Groups[1].Value.Trim().Length > 0) cpuModel = mnMatch.Groups[1].Value.Trim();
            if (string.IsNullOrEmpty(cpuModel)) cpuModel = "Недоступно";

            // grep -c prints the number of matching lines. If the output does not start with a
            // digit, the core count comes from the cpu/present range instead: "0-7" gives 7 + 1 =
            // 8. A single value such as "0" has no dash, so it yields "Недоступно".
            string cpuCoresLine = ShellSpec(adb, serial, "cat /proc/cpuinfo | grep -c processor");
            string cpuCores;
            if (string.IsNullOrEmpty(cpuCoresLine) || !Regex.IsMatch(cpuCoresLine, @"^\d+"))
            {
                string cpuPresent = ShellSpec(adb, serial, "cat /sys/devices/system/cpu/present");
                Match presentMatch = Regex.Match(cpuPresent, @"(\d+)-(\d+)");
                cpuCores = presentMatch.Success ? (int.Parse(presentMatch.Groups[2].Value) + 1).ToString() : "Недоступно";
            }
            else cpuCores = cpuCoresLine.Trim();

            // Макс. частота: все ядра, уникальные значения + по сколько ядер на каждой частоте
            string cpuFreqAll = ShellSpec(adb, serial, "cat /sys/devices/system/cpu/cpu*/cpufreq/cpuinfo_max_freq");
            List<long> cpuFreqValues = new List<long>();
            // Tokens are split on CR, LF and space, so one value per core file is collected.
            // Non-numeric or zero tokens are dropped, and duplicates are kept because the
            // per-frequency counts below depend on them.
            foreach (string line in cpuFreqAll.Split(new[] { '\r', '\n', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                long f;
                if (long.TryParse(line, out f) && f > 0) cpuFreqValues.Add(f);
            }
            // This is the second source, the per-policy files. When values come from here, the
            // counts in the breakdown count policy files, not individual cores.
            if (cpuFreqValues.Count == 0)
            {
                string cpuPolicyFreq = ShellSpec(adb, serial, "cat /sys/devices/system/cpu/cpufreq/policy*/cpuinfo_max_freq");
                foreach (string line in cpuPolicyFreq.Split(new[] { '\r', '\n', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    long f;
                    if (long.TryParse(line, out f) && f > 0) cpuFreqValues.Add(f);
                }
            }
            // The last fallback reads only cpu0's scaling limit, which gives a single value and a
            // "1×" breakdown.
            if (cpuFreqValues.Count == 0)
            {
                string cpuScalingFreq = ShellSpec(adb, serial, "cat /sys/devices/system/cpu/cpu0/cpufreq/scaling_max_freq");
                long f;
                if (long.TryParse(cpuScalingFreq.Trim(), out f) && f > 0) cpuFreqValues.Add(f);
            }

            string cpuFreqMax = "Недоступно";
            string cpuFreqBreakdown = "";
            if (cpuFreqValues.Count > 0)
            {
                // Values are in kHz, so FormatFreqKhz gets the raw number as a string.
                long maxF = 0;
                foreach (long f in cpuFreqValues) if (f > maxF) maxF = f;
                cpuFreqMax = FormatFreqKhz(maxF.ToString());

                // Unique values are sorted descending and each is paired with its count. For
                // example, four values of 1800000, three of 2400000 and one of 3000000 give
                // "1×(3000000) + 3×(2400000) + 4×(1800000)", each frequency formatted by
                // FormatFreqKhz.
                List<long> uniqueFreqs = new List<long>();
                foreach (long f in cpuFreqValues) if (!uniqueFreqs.Contains(f)) uniqueFreqs.Add(f);
                uniqueFreqs.Sort(); uniqueFreqs.Reverse();
                StringBuilder breakdown = new StringBuilder();
                foreach (long f in uniqueFreqs)
                {
                    int cnt = 0;
                    foreach (long x in cpuFreqValues) if (x == f) cnt++;
                    if (breakdown.Length > 0) breakdown.Append(" + ");
                    breakdown.Append(cnt.ToString() + "×" + FormatFreqKhz(f.ToString()));
                }
                cpuFreqBreakdown = breakdown.ToString();
            }

            // The "Ядра по частотам" line is added only when at least one frequency was read.
            block("Процессор",
                "Наименование: " + cpuModel + Environment.NewLine +
                "Ядер: " + cpuCores + Environment.NewLine +
                "Частота (макс.): " + cpuFreqMax + (cpuFreqBreakdown.Length > 0 ? Environment.NewLine + "Ядра по частотам: " + cpuFreqBreakdown : ""));

            // === ОЗУ ===
            string meminfo = ShellSpec(adb, serial, "cat /proc/meminfo");
            long ramBytes = 0;
            // MemTotal is in kB. Multiplying by 1024 gives bytes, and dividing by 1024² gives MiB
            // for FormatGigabytes. For example, 7864320 kB becomes 8053063680 bytes, which is
            // 7680. If there is no MemTotal line, 0 is passed.
            Match memTotal = Regex.Match(meminfo, @"MemTotal:\s*(\d+)");
            if (memTotal.Success) ramBytes = long.Parse(memTotal.Groups[1].Value) * 1024L;
            string ramInfo = "Ёмкость: " + FormatGigabytes(ramBytes / (1024L * 1024L)) + Environment.NewLine +
                             "Тип памяти: Недоступно" + Environment.NewLine +
                             "Частота: Недоступно";
            block("Оперативная память", ramInfo);

            // === ДИСК ===
            string storageTotal = "Недоступно";
            string storageUsed = "Недоступно";
            string sysTotal = "Недоступно";
            string sysUsed = "Недоступно";

            // Each later query runs only while ParseDfMount has left the total as "Недоступно".
            // The order is human-readable df on /data, plain df on /data, then df on
            // /storage/emulated/0.
            ParseDfMount(ShellSpec(adb, serial, "df -h /data"), "/data", out storageTotal, out storageUsed);
            if (storageTotal == "Недоступно")
                ParseDfMount(ShellSpec(adb, serial, "df /data"), "/data", out storageTotal, out storageUsed);
            if (storageTotal == "Недоступно")
                ParseDfMount(ShellSpec(adb, serial, "df -h /storage/emulated/0"), "/storage/emulated/0", out storageTotal, out storageUsed);

            // /system is queried once with no fallback, so both of its values may stay
            // "Недоступно".
            ParseDfMount(ShellSpec(adb, serial, "df -h /system"), "/system", out sysTotal, out sysUsed);

            // тип встроенного накопителя UFS/eMMC по ro.boot.bootdevice
            string boot = GetPropSpec(adb, serial, "ro.boot.bootdevice");
            if (string.IsNullOrEmpty(boot)) boot = GetPropSpec(adb, serial, "ro.bootdevice");
            string internalType = "Недоступно";
            // "ufs" is tested first, then sdhci/mmc/emmc. Any other non-empty boot device name is
            // shown as read, and an empty one stays "Недоступно".
            if (boot.IndexOf("ufs", StringComparison.OrdinalIgnoreCase) >= 0) internalType = "UFS (встроенный накопитель)";
            else if (boot.IndexOf("sdhci", StringComparison.OrdinalIgnoreCase) >= 0
                  || boot.IndexOf("mmc", StringComparison.OrdinalIgnoreCase) >= 0
                  || boot.IndexOf("emmc", StringComparison.OrdinalIgnoreCase) >= 0) internalType = "eMMC (встроенный накопитель)";
            else if (boot.Length > 0) internalType = boot;

            string diskInfo =
                "Встроенный накопитель: " + Environment.NewLine +
                "  Тип: " + internalType + Environment.NewLine +
                "  Ёмкость (раздел /data): " + storageTotal + Environment.NewLine +
                "  Занято в разделе /data: " + storageUsed + Environment.NewLine +
                "  Скорость: Недоступно" + Environment.NewLine +
                "  Системный раздел (/system): всего " + sysTotal + ", занято " + sysUsed + Environment.NewLine;

            // внешняя карта через `sm list-volumes`: том UUID вида "XXXX-XXXX" → путь /storage/XXXX-XXXX
            string extInfo = "Внешний накопитель: Недоступно";
            // Only the first line of the public-volume list is used. Its first "XXXX-XXXX"-shaped
            // token names the card. If there is no such token, "EXT" is used in the paths.
            string vol = FirstLine(ShellSpec(adb, serial, "sm list-volumes public 2>/dev/null"));
            if (vol.Length > 0)
            {
                string uuid = "EXT";
                Match m = Regex.Match(vol, @"\w{4}-\w{4}"); if (m.Success) uuid = m.Value;
                string extDf = ShellSpec(adb, serial, "df -h /storage/" + uuid + " /mnt/media_rw/" + uuid);
                string extTotal = "Недоступно", extUsed = "Недоступно";
                // Only df lines with at least five columns whose last column contains "media_rw"
                // are kept. Columns 1 and 2 are size and used, and the last such line wins.
                foreach (string l in extDf.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] pr = l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (pr.Length >= 5 && pr[pr.Length - 1].IndexOf("media_rw", StringComparison.OrdinalIgnoreCase) >= 0)
                    { extTotal = pr[1]; extUsed = pr[2]; }
                }
                extInfo =
                    "Внешний накопитель: найдено устройство " + uuid + Environment.NewLine +
                    "  Тип: карта памяти (класс Недоступно)" + Environment.NewLine +
                    "  Ёмкость: " + extTotal + Environment.NewLine +
                    "  Занято: " + extUsed + Environment.NewLine +
                    "  Скорость: Недоступно";
            }
            block("Накопитель", diskInfo + extInfo);

            // === ЭКРАН ===
            string wmSize = FirstLine(ShellSpec(adb, serial, "wm size"));
            string wmDensity = FirstLine(ShellSpec(adb, serial, "wm density"));
            string dumpDisplayDense = "";
            string dumpDisplay = ShellSpec(adb, serial, "dumpsys display 2>/dev/null | grep -iE 'density|dpi|PhysicalDisplayInfo'");
            string dumpWinDisplays = ShellSpec(adb, serial, "dumpsys window displays 2>/dev/null | grep -iE 'density|dpi|DisplayInfo'");
            string dumpWin = ShellSpec(adb, serial, "dumpsys window 2>/dev/null | grep -iE 'density|dpi|DisplayInfo'");
            // The three grep outputs are joined into one text that is used only as input for the
            // DPI regexes below.
            if (!string.IsNullOrEmpty(dumpDisplay)) dumpDisplayDense += dumpDisplay;
            if (!string.IsNullOrEmpty(dumpWinDisplays)) dumpDisplayDense += Environment.NewLine + dumpWinDisplays;
            if (!string.IsNullOrEmpty(dumpWin)) dumpDisplayDense += Environment.NewLine + dumpWin;

            string res = "Недоступно";
            int resW = 0, resH = 0;
            // The first "WxH" in the first line of wm size is used. For example, "Physical size:
            // 1080x2400" gives 1080 and 2400.
            Match wmSizeMatch = Regex.Match(wmSize, @"(\d+)x(\d+)");
            if (wmSizeMatch.Success)
            {
                resW = int.Parse(wmSizeMatch.Groups[1].Value);
                resH = int.Parse(wmSizeMatch.Groups[2].Value);
                res = resW + "x" + resH;
            }
            int lcdDensity = 0;
            // The first number in the first line of wm density is the logical density. For
            // example, "Physical density: 420" gives 420.
            Match densityMatch = Regex.Match(wmDensity, @"(\d+)");
            if (densityMatch.Success) int.TryParse(densityMatch.Groups[1].Value, out lcdDensity);

            // физ. плотность (DPI) из dumpsys: physicalXxdpi/physicalYxdpi либо строка
            // вида 420 (430 x 424 dpi) / density + xdpi
            double physDpiX = 0, physDpiY = 0;
            Match m1 = Regex.Match(dumpDisplayDense, @"physicalXxdpi\s+([\d.]+)");
            if (m1.Success) double.TryParse(m1.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out physDpiX);
            Match m2 = Regex.Match(dumpDisplayDense, @"physicalYxdpi\s+([\d.]+)");
            if (m2.Success) double.TryParse(m2.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out physDpiY);

            // This fallback runs if either axis is still missing. Patterns are tried in order, and
            // Regex.Match looks only at each pattern's first match. Two-group patterns give x and
            // y; the last, one-group pattern copies x into y. A pair is accepted only if both
            // values are within 60–1000; otherwise the next pattern is tried. An axis that already
            // has a value from physicalXxdpi/physicalYxdpi is not overwritten.
            if (physDpiX <= 0 || physDpiY <= 0)
            {
                string[] dpiPatterns =
                {
                    @"(?i)density\s+[\d.]+\s*\(\s*([\d.]+)\s*[xX]\s*([\d.]+)\s*\)\s*dpi",
                    @"(?i)density\s+[\d.]+\s*,\s*([\d.]+)\s*[xX]\s*([\d.]+)\s*dpi",
                    @"(?i)PhysicalDisplayInfo\{[^}]*density\s*[\d.]+\s*,\s*([\d.]+)\s*[xX]\s*([\d.]+)\s*dpi",
                    @"(?i)PhysicalDisplayInfo\{[^}]*,?\s*([\d.]+)\s*[xX]\s*([\d.]+)\s*dpi",
                    @"(?i)(?:physicalDpiX|xdpi)\s*[=:]\s*([\d.]+)"
                };
                foreach (string pat in dpiPatterns)
                {
                    Match dm = Regex.Match(dumpDisplayDense, pat);
                    if (!dm.Success) continue;
                    double x = 0, y = 0;
                    if (dm.Groups.Count >= 3 && dm.Groups[2].Value.Length > 0)
                    { double.TryParse(dm.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x); double.TryParse(dm.Groups[2].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y); }
                    else
                    { double.TryParse(dm.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x); y = x; }
                    if (x >= 60 && x <= 1000 && y >= 60 && y <= 1000)
                    { if (physDpiX <= 0) physDpiX = x; if (physDpiY <= 0) physDpiY = y; break; }
                }
            }

            // технологию матрицы Android не раскрывает; диагональ — точная, если есть PPI
            string diag = "Недоступно";
            // Physical DPI takes priority. For example, 1080x2400 at 430×424 dpi gives
            // sqrt((1080/430)² + (2400/424)²) = sqrt(6.31 + 32.04) ≈ 6.19, which rounds to 6.2.
            // The "0.#" format uses the current culture's decimal separator.
            if (resW > 0 && resH > 0 && physDpiX > 0 && physDpiY > 0)
            {
                double diagInches = Math.Sqrt(Math.Pow(resW / physDpiX, 2) + Math.Pow(resH / physDpiY, 2));
                diag = Math.Round(diagInches, 1).ToString("0.#") + " дюйма (по физической плотности)";
            }
            else if (resW > 0 && resH > 0 && lcdDensity > 0)
            {
                double diagInches = Math.Sqrt((double)resW * resW + (double)resH * resH) / lcdDensity;
                diag = Math.Round(diagInches, 1).ToString("0.#") + " дюйма (оценка по логической плотности)";
            }

            // The PPI suffix is added whenever X physical DPI is known, even if the diagonal came
            // from the logical estimate.
            string displayInfo =
                "Физический размер: " + diag + Environment.NewLine +
                "Разрешение: " + res + Environment.NewLine +
                "Плотность: " + (lcdDensity > 0 ? lcdDensity + " dpi (логическая)" : "Недоступно") +
                (physDpiX > 0 ? ", физическая " + Math.Round(physDpiX, 1).ToString("0.#") + " PPI" : "");
            block("Дисплей", displayInfo);

            // === КАМЕРА ===
            string cameraRaw = ShellSpec(adb, serial, "dumpsys media.camera");
            // The second dumpsys is used if the first output is empty or shorter than 50
            // characters.
            if (string.IsNullOrEmpty(cameraRaw) || cameraRaw.Length < 50)
                cameraRaw = ShellSpec(adb, serial, "dumpsys camera");

            // The camera count uses the first of three counts that is non-zero: "Camera ID:"
            // entries, then facing back/front mentions, then lines that start with "Camera N".
            int camCountFull = Regex.Matches(cameraRaw, @"Camera ID\s*:").Count;
            if (camCountFull == 0) camCountFull = Regex.Matches(cameraRaw, @"(?i)\bfacing\s*[:\s=]\s*(?:back|front)\b").Count;
            if (camCountFull == 0) camCountFull = Regex.Matches(cameraRaw, @"(?m)^\s*Camera\s+\d+\b").Count;

            StringBuilder camOut = new StringBuilder();
            if (camCountFull > 0)
            {
                camOut.AppendLine("Блок камер: единый модуль");
                camOut.AppendLine("Количество камер: " + camCountFull);
                // Back and front counts are taken separately from the whole dump, so they need not
                // add up to the total above.
                int backCount = Regex.Matches(cameraRaw, @"(?i)facing\s*[:\s=]\s*back\b").Count;
                int frontCount = Regex.Matches(cameraRaw, @"(?i)facing\s*[:\s=]\s*front\b").Count;
                if (backCount > 0) camOut.AppendLine("Тыловых: " + backCount);
                if (frontCount > 0) camOut.AppendLine("Фронтальных: " + frontCount);
                camOut.AppendLine("Мегапиксели: Недоступно");
            }
            else { camOut.AppendLine("Блок камер: Недоступно"); camOut.AppendLine("Количество камер: Недоступно"); }
            block("Камера", camOut.ToString().TrimEnd());

            // === WI-FI (ИНТЕРФЕЙСЫ) ===
            string wifiDump = "";
            bool wifiViaCmd = false;
            // cmd wifi status is used unless it is empty or mentions "exception". After that come
            // dumpsys wifi, then wpa_cli status for wlan0. wifiViaCmd is true only for the first
            // source, and only that source enables the "Standard" lookup further down.
            string wifiStatus = ShellSpec(adb, serial, "cmd wifi status 2>/dev/null");
            if (string.IsNullOrEmpty(wifiStatus) || wifiStatus.IndexOf("exception", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                string wifiRaw = ShellSpec(adb, serial, "dumpsys wifi");
                if (string.IsNullOrEmpty(wifiRaw)) wifiDump = ShellSpec(adb, serial, "wpa_cli -i wlan0 status 2>/dev/null");
                else wifiDump = wifiRaw;
            }
            else { wifiDump = wifiStatus; wifiViaCmd = true; }

            string wifiStandard = "Недоступно", wifiCurSpeedText = "Недоступно", wifiSsid = "Недоступно";
            int wifiLinkSpeed = 0, wifiFreq = 0;
            // Link speed is read from "Link speed: 866Mbps"-style text. The fallback is iw-style
            // "tx bitrate: 433.3 MBit/s", which gives 433 after rounding.
            Match ls = Regex.Match(wifiDump, @"(?i)link\s*speed\s*[:\s=]+\s*(\d+(?:\.\d+)?)\s*[Mm][Bb][Pp]?/?[Ss]?");
            if (!ls.Success) ls = Regex.Match(wifiDump, @"(?i)tx\s*bitrate\s*[:\s=]+\s*(\d+(?:\.\d+)?)\s*[Mm][Bb][Pp]?/?[Ss]?");
            if (ls.Success)
            {
                double rate;
                if (double.TryParse(ls.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out rate))
                { wifiLinkSpeed = (int)Math.Round(rate); wifiCurSpeedText = wifiLinkSpeed + " Мбит/с"; }
            }
            // This reads the current channel frequency in MHz. For example, "Frequency: 5180MHz"
            // gives 5180 and later selects the 5 GHz label if no other standard is found.
            Match freqMatch = Regex.Match(wifiDump, @"(?i)(?:frequency|freq)\s*[=:]\s*(\d+)\s*MHz");
            if (freqMatch.Success) int.TryParse(freqMatch.Groups[1].Value, out wifiFreq);

            // имя подключённой сети: сначала из строки mWifiInfo, затем из любого «SSID: …»
            Match ssidMatch = Regex.Match(wifiDump, @"(?i)mWifiInfo[^\r\n]*\bSSID\s*[:\s=]+\s*""([^""\r\n]+)""");
            if (!ssidMatch.Success)
                ssidMatch = Regex.Match(wifiDump, @"(?i)mWifiInfo[^\r\n]*\bSSID\s*[:\s=]+\s*([^\r\n,]+)");
            if (!ssidMatch.Success)
                ssidMatch = Regex.Match(wifiDump, @"(?i)SSID\s*[:\s=]+\s*""([^""\r\n]+)""");
            if (!ssidMatch.Success)
                ssidMatch = Regex.Match(wifiDump, @"(?i)SSID\s*[:\s=]+\s*([^""\r\n,]+?)\s*(?:,|BSSID\s*:|$)");
            // Quotes are stripped. Names that are empty or contain "Wi-Fi" or "unknown" are
            // rejected, so "<unknown ssid>" leaves "Недоступно" and the SSID line is omitted.
            if (ssidMatch.Success)
            {
                string ss = ssidMatch.Groups[1].Value.Trim().Trim('"');
                if (ss.Length > 0 && ss.IndexOf("Wi-Fi", StringComparison.OrdinalIgnoreCase) < 0 &&
                    ss.IndexOf("unknown", StringComparison.OrdinalIgnoreCase) < 0) wifiSsid = ss;
            }

            // стандарт: по скорости текущего подключения; иначе — явный индикатор стандарта
            // из cmd wifi status; иначе — по частоте.
            if (wifiLinkSpeed > 0)
            {
                // Thresholds apply to the rounded current link rate. For example, 1201 gives ax,
                // 866 gives ac, 72 gives n, 54 exactly gives g-or-n, and anything from 1 to 53
                // gives b.
                if (wifiLinkSpeed >= 1200) wifiStandard = "802.11ax (Wi-Fi 6)";
                else if (wifiLinkSpeed >= 866) wifiStandard = "802.11ac (Wi-Fi 5)";
                else if (wifiLinkSpeed >= 55)  wifiStandard = "802.11n";
                else if (wifiLinkSpeed >= 54)  wifiStandard = "802.11g (или 802.11n)";
                else wifiStandard = "802.11b";
            }
            if (wifiStandard == "Недоступно" && wifiViaCmd)
            {
                // иногда cmd wifi status отдаёт «Standard» — попробуем оттуда
                Match stdm = Regex.Match(wifiDump, @"(?i)\b(?:wi-?fi\s*standard|wifi\s*standard|standard)\s*[=:]\s*([^\r\n,]+)");
                if (stdm.Success)
                {
                    string st = stdm.Groups[1].Value.Trim();
                    // Values containing "/" or 30 or more characters are ignored. Otherwise an
                    // exact "802.11xx" wins, then tokens such as "ax" or "Wi-Fi 6", and finally
                    // the raw text.
                    if (st.IndexOf("/") < 0 && st.Length < 30)
                    {
                        Match sm = Regex.Match(st, @"802\.11(?:ax|ac|n|g|b|a)(?![a-z])");
                        if (sm.Success) wifiStandard = sm.Value.Trim();
                        else if (Regex.IsMatch(st, @"(?i)\bax\b|Wi-?Fi\s*6")) wifiStandard = "802.11ax";
                        else if (Regex.IsMatch(st, @"(?i)\bac\b|Wi-?Fi\s*5")) wifiStandard = "802.11ac";
                        else if (Regex.IsMatch(st, @"(?i)\bn\b")) wifiStandard = "802.11n";
                        else if (Regex.IsMatch(st, @"(?i)\bg\b")) wifiStandard = "802.11g";
                        else if (Regex.IsMatch(st, @"(?i)\bb\b")) wifiStandard = "802.11b";
                        else if (st.Length > 0) wifiStandard = st;
                    }
                }
            }
            // Frequencies of 3000–4899 MHz leave the standard unavailable. The 5 GHz label
            // contains "ac", so the maximum below becomes "до 1300 Мбит/с".
            if (wifiStandard == "Недоступно" && wifiFreq >= 4900)
                wifiStandard = "802.11a/n/ac (5 ГГц)";
            else if (wifiStandard == "Недоступно" && wifiFreq > 0 && wifiFreq < 3000)
                wifiStandard = "802.11b/g/n (2,4 ГГц)";

            string wifiMaxSpeedText = "Недоступно";
            // The substrings are tested in this order, and the first hit decides the maximum, so
            // "ax" is checked before "ac", and the band label "802.11b/g/n" counts as 802.11n.
            if (wifiStandard.IndexOf("ax", StringComparison.OrdinalIgnoreCase) >= 0) wifiMaxSpeedText = "до 2400 Мбит/с";
            else if (wifiStandard.IndexOf("ac", StringComparison.OrdinalIgnoreCase) >= 0) wifiMaxSpeedText = "до 1300 Мбит/с";
            else if (wifiStandard.IndexOf("802.11n", StringComparison.OrdinalIgnoreCase) >= 0 || wifiStandard.IndexOf("/n", StringComparison.OrdinalIgnoreCase) >= 0) wifiMaxSpeedText = "до 600 Мбит/с";
            else if (wifiStandard.IndexOf("802.11g", StringComparison.OrdinalIgnoreCase) >= 0) wifiMaxSpeedText = "до 54 Мбит/с";
            else if (wifiStandard.IndexOf("802.11b", StringComparison.OrdinalIgnoreCase) >= 0) wifiMaxSpeedText = "до 11 Мбит/с";

            string wifiInfo =
                "Стандарт: " + wifiStandard + Environment.NewLine +
                "Максимальная скорость стандарта: " + wifiMaxSpeedText + Environment.NewLine +
                "Скорость текущего подключения: " + wifiCurSpeedText +
                (wifiSsid != "Недоступно" ? Environment.NewLine + "Сеть (SSID): " + wifiSsid : "");
            block("Интерфейсы подключения — Wi-Fi", wifiInfo);

            // === СОТОВАЯ СЕТЬ (ОПЕРАТОРА) / USB-СКОРОСТЬ ===
            string cellRaw = GetPropSpec(adb, serial, "gsm.network.type");
            // если gsm.network.type = «Unknown»/пусто — поиск по dumpsys telephony
            if (string.IsNullOrEmpty(cellRaw) || Regex.IsMatch(cellRaw, @"(?i)unknown|unavail|none|null")) cellRaw = "";
            if (cellRaw.Length == 0)
            {
                // A numeric network-type field is mapped through CellNameFromCode. Without one,
                // the leftmost technology name in the dump is used, and at the same position the
                // listed order makes LTE_CA beat LTE and HSPA+ beat HSPA.
                string telephony = ShellSpec(adb, serial, "dumpsys telephony.registry");
                if (string.IsNullOrEmpty(telephony)) telephony = ShellSpec(adb, serial, "dumpsys telephony");
                Match nt = Regex.Match(telephony, @"(?i)(?:mDataNetworkType|mDataConnectionNetworkType|mNetworkType|networkType)\s*[=:]\s*(\d+)");
                if (nt.Success) cellRaw = CellNameFromCode(int.Parse(nt.Groups[1].Value));
                else
                {
                    Match tech = Regex.Match(telephony, @"(?i)(LTE_CA|LTE|NR|5G|HSPA\+|HSPAP|HSPA|UMTS|HSDPA|HSUPA|EDGE|GPRS|1xRTT|GSM|CDMA|EVDO|TD_SCDMA|IWLAN|EHRPD)");
                    if (tech.Success) cellRaw = tech.Groups[1].Value;
                }
            }

            string cellStandard = "Недоступно", cellRate = "Недоступно";
            if (cellRaw.Length > 0)
            {
                // Checks run from newest to oldest: "LTE_CA" becomes 4G LTE and "HSPAP" matches
                // the HSPA branch. NR needs word boundaries but 5G does not. An unrecognised value
                // is shown as read, with no rate.
                if (Regex.IsMatch(cellRaw, @"(?i)5G|\bNR\b")) { cellStandard = "5G NR"; cellRate = "до 1000 Мбит/с (теор.)"; }
                else if (cellRaw.IndexOf("LTE", StringComparison.OrdinalIgnoreCase) >= 0) { cellStandard = "4G LTE"; cellRate = "до 300 Мбит/с (теор.)"; }
                else if (cellRaw.IndexOf("HSPA", StringComparison.OrdinalIgnoreCase) >= 0) { cellStandard = "3G (HSPA/HSPA+)"; cellRate = "до 42 Мбит/с (теор.)"; }
                else if (cellRaw.IndexOf("HSDPA", StringComparison.OrdinalIgnoreCase) >= 0 || cellRaw.IndexOf("HSUPA", StringComparison.OrdinalIgnoreCase) >= 0) { cellStandard = "3G (HSDPA/HSUPA)"; cellRate = "до 14 Мбит/с (теор.)"; }
                else if (cellRaw.IndexOf("UMTS", StringComparison.OrdinalIgnoreCase) >= 0) { cellStandard = "3G (UMTS)"; cellRate = "до 2 Мбит/с (теор.)"; }
                else if (cellRaw.IndexOf("EDGE", StringComparison.OrdinalIgnoreCase) >= 0) { cellStandard = "2G (EDGE)"; cellRate = "до 0,4 Мбит/с (теор.)"; }
                else if (cellRaw.IndexOf("GPRS", StringComparison.OrdinalIgnoreCase) >= 0) { cellStandard = "2G (GPRS)"; cellRate = "до 0,1 Мбит/с (теор.)"; }
                else if (cellRaw.IndexOf("CDMA", StringComparison.OrdinalIgnoreCase) >= 0 || cellRaw.IndexOf("EVDO", StringComparison.OrdinalIgnoreCase) >= 0 || cellRaw.IndexOf("1xRTT", StringComparison.OrdinalIgnoreCase) >= 0)
                { cellStandard = "CDMA/EVDO"; cellRate = "до 3 Мбит/с (теор.)"; }
                else { cellStandard = cellRaw; cellRate = "Недоступно"; }
            }

            string cellInfo =
                "Стандарт: " + cellStandard + Environment.NewLine +
                "Максимальная скорость стандарта: " + cellRate + Environment.NewLine +
                "Скорость текущего подключения: Недоступно";
            block("Интерфейсы подключения — сеть оператора", cellInfo);

            // USB-скорость подключения к хосту: /sys/class/android_usb/android0/speed
            // или speed под /sys/bus/usb/devices/*-*/speed.
            int usbMbit = 0;
            // The android_usb speed file is read as a whole integer in Mbit/s. Non-numeric content
            // gives 0 and triggers the bus-device fallback.
            string usbRaw = ShellSpec(adb, serial, "cat /sys/class/android_usb/android0/speed");
            if (!int.TryParse(usbRaw.Trim(), out usbMbit))
            {
                string usbDevice = FirstLine(ShellSpec(adb, serial, "ls /sys/bus/usb/devices/ 2>/dev/null | grep '^[0-9]-[0-9]'"));
                // Only the first "digit-digit" device name is used. It must consist of word
                // characters, dots, colons or dashes before it is placed into the cat path.
                if (usbDevice.Length > 0 && Regex.IsMatch(usbDevice, @"^[\w.:-]+$"))
                {
                    usbRaw = ShellSpec(adb, serial, "cat /sys/bus/usb/devices/" + usbDevice + "/speed");
                    int.TryParse(usbRaw.Trim(), out usbMbit);
                }
            }

            string usbStandard = "Недоступно", usbCurSpeedText = "Недоступно";
            if (usbMbit > 0)
            {
                usbCurSpeedText = usbMbit + " Мбит/с";
                // For example, 480 gives USB 2.0, 5000 gives 3.0, 10000 gives 3.1, and 12 falls to
                // 1.1.
                if (usbMbit >= 20000) usbStandard = "USB 3.2";
                else if (usbMbit >= 10000) usbStandard = "USB 3.1";
                else if (usbMbit >= 5000) usbStandard = "USB 3.0";
                else if (usbMbit >= 480) usbStandard = "USB 2.0";
                else usbStandard = "USB 1.1";
            }
            else
            {
                // This runs only when no speed was read. A controller name containing xhci or dwc3
                // is labelled USB 3.x, any other non-empty name is shown in a generic label, and
                // an empty one leaves "Недоступно".
                string usbCtl = GetPropSpec(adb, serial, "sys.usb.controller");
                if (usbCtl.IndexOf("xhci", StringComparison.OrdinalIgnoreCase) >= 0 || usbCtl.IndexOf("dwc3", StringComparison.OrdinalIgnoreCase) >= 0)
                    usbStandard = "USB 3.x (контроллер: " + usbCtl + ")";
                else if (usbCtl.Length > 0)
                    usbStandard = "USB (контроллер: " + usbCtl + ")";
            }

            string usbInfo =
                "Стандарт: " + usbStandard + Environment.NewLine +
                "Скорость текущего подключения: " + usbCurSpeedText;
            block("Интерфейсы подключения — USB", usbInfo);
            return sb.ToString().TrimEnd();
        }

        // БЛОК: ТЕРМИНАЛ ADB (интерактивный adb shell на устройство)
        private void BtnTerminal_Click(object sender, EventArgs e)
        {
            // The same button toggles the terminal: while a session runs, a click only stops it.
            if (_termRunning) { StopTerminal(); return; }

            string serial = GetComboSerial(cboDev);
            if (serial == null) { LogDev("Не выбрано устройство. Нажмите \"Обновить устройства\"."); return; }

            // Any earlier process is cleared and the reader counter is reset before starting. This
            // also prints the "closed" line ahead of the new "connected" line.
            StopTerminal();
            string adb = CurrentAdbPath();
            try
            {
                // интерактивная оболочка на устройство; stdout и stderr читаются двумя фоновыми потоками
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = adb;
                // Quotes are removed from the serial before it is wrapped in quotes, so it stays
                // one argument to adb.
                psi.Arguments = "-s \"" + serial.Replace("\"", "") + "\" shell";
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardInput = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                // If Process.Start throws, the catch logs the error and _termRunning is never set,
                // so the button stays in its idle state.
                _termProc = Process.Start(psi);
                _termRunning = true;
                if (btnTerm != null) btnTerm.Text = "Отключить терминал";
                AppendTerm("=== Терминал подключён: " + serial + " ===" + Environment.NewLine);

                // Each reader is counted before it is queued. That way the first reader to finish
                // cannot see zero while the second is still pending. The process and its streams
                // are taken here, so a stop before the readers run cannot leave them a null field.
                Process proc = _termProc;
                StreamReader stdout = proc.StandardOutput, stderr = proc.StandardError;
                Interlocked.Increment(ref _termReaders);
                ThreadPool.QueueUserWorkItem(delegate(object o) { TermReadStream(proc, stdout); });
                Interlocked.Increment(ref _termReaders);
                ThreadPool.QueueUserWorkItem(delegate(object o) { TermReadStream(proc, stderr); });
            }
            catch (Exception ex) { LogDev("ОШИБКА: " + ex.Message); }
        }

        // Закрытие терминала
        private void BtnTermStop_Click(object sender, EventArgs e)
        {
            StopTerminal();
        }

        /// <summary>
        /// Kill and Dispose failures are ignored, for example when the process has already exited.
        /// Holding _termLock keeps a reader's end-of-session check and SendTermCommand's write from
        /// interleaving with this teardown.
        /// </summary>
        private void StopTerminal()
        {
            lock (_termLock)
            {
                if (_termProc != null)
                {
                    try { _termProc.Kill(); } catch (Exception) { }
                    try { _termProc.Dispose(); } catch (Exception) { }
                    _termProc = null;
                }
                _termRunning = false;
                // The counter is reset for the next session; readers of the stopped session no
                // longer count.
                _termReaders = 0;
            }
            // The UI update is done after the lock is released. AppendTerm moves to the UI thread
            // itself if needed.
            if (btnTerm != null) btnTerm.Text = "Терминал";
            AppendTerm("=== Терминал закрыт ===" + Environment.NewLine);
        }

        /// <summary>
        /// Runs on a thread-pool thread and reads until end of stream, which happens when the
        /// process exits or is killed. Read errors are ignored, so the finally block always runs.
        /// </summary>
        private void TermReadStream(Process proc, StreamReader reader)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null) AppendTerm(line + Environment.NewLine);
            }
            catch (Exception) { }
            finally
            {
                // Only the reader that brings its own session's count to zero marks the session
                // ended, releases its process and updates the UI. Readers of a stopped session
                // leave the counter and any newer session alone.
                bool ended = false;
                lock (_termLock)
                {
                    // The && short-circuits: a reader whose process is no longer _termProc never
                    // decrements, so it cannot affect a newer session's count.
                    if (_termProc == proc && Interlocked.Decrement(ref _termReaders) <= 0)
                    {
                        _termRunning = false; _termProc = null; ended = true;
                        try { proc.Dispose(); } catch (Exception) { }
                    }
                }
                if (ended)
                {
                    // The reader is on a pool thread, so the button text and message are queued to
                    // the form's UI thread without waiting.
                    BeginInvoke(new Action(delegate
                    {
                        if (btnTerm != null) btnTerm.Text = "Терминал";
                        AppendTerm("(терминал завершён)" + Environment.NewLine);
                    }));
                }
            }
        }

        /// <summary>
        /// Called from both pool and UI threads. Off the UI thread it re-posts itself with
        /// BeginInvoke and returns, so text is appended in posting order. The caret is then moved
        /// to the end and the box scrolled so the newest output stays visible.
        /// </summary>
        private void AppendTerm(string text)
        {
            if (txtTermOut.InvokeRequired)
            {
                txtTermOut.BeginInvoke(new Action<string>(AppendTerm), text);
                return;
            }
            txtTermOut.AppendText(text);
            txtTermOut.SelectionStart = txtTermOut.TextLength;
            txtTermOut.ScrollToCaret();
        }

        private void TxtTermIn_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return) return;
            // Handled plus SuppressKeyPress keeps the Enter key out of the input box. The box is
            // cleared before sending, and an empty line is still sent to the shell.
            e.Handled = true; e.SuppressKeyPress = true;
            string cmd = txtTermIn.Text;
            txtTermIn.Clear();
            SendTermCommand(cmd);
        }

        /// <summary>
        /// The running check and the write share _termLock with StopTerminal, so the process cannot
        /// be killed and disposed between them. Flush pushes the line to adb right away, and a
        /// failed write is reported in the output box instead of being thrown.
        /// </summary>
        private void SendTermCommand(string cmd)
        {
            lock (_termLock)
            {
                if (!_termRunning || _termProc == null) { AppendTerm("(терминал не подключён)" + Environment.NewLine); return; }
                try { _termProc.StandardInput.WriteLine(cmd); _termProc.StandardInput.Flush(); }
                catch (Exception) { AppendTerm("(не удалось отправить команду)" + Environment.NewLine); }
            }
        }
        #endregion
    }
}
