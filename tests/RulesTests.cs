/*
 * Checks the rules the app's tasks rely on: reading labels, versions and icons from APK files,
 * saving and loading device templates, judging delete output, validating connection input, and
 * building device spec text from shell output. Most checks reach private static members of
 * MainForm through Ui.Call, and a few need a MainForm instance. The tests that need a device use
 * FakeAdb, a temporary shell script that returns canned output for each command. The APK tests
 * read fixture files under the stub device tree in DeviceFs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using LorroVel;
using Xunit;

namespace LorroVel.Tests
{
    // Правила, на которых стоят задачи: чтение APK, шаблон, удаление.
    public class RulesTests
    {
        /// <summary>
        /// Climbs four directories from the test assembly folder and then enters
        /// stubs/device/data/fs, so the fixtures are found wherever the build output lands.
        /// </summary>
        internal static readonly string DeviceFs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "..", "..", "..", "..", "stubs", "device", "data", "fs"));

        /// <summary>
        /// Device paths are passed without a leading slash; a rooted second argument would make
        /// Path.Combine drop DeviceFs.
        /// </summary>
        private static string Apk(string path) { return Path.Combine(DeviceFs, path); }

        [Fact]
        public void ApkReadersResolveManifestThroughResources()
        {
            // Label, version and description are expected to come from the resource table that the
            // manifest refers to, not from literal strings in the manifest.
            string apk = Apk("data/app/com.example.notes-1/base.apk");
            Assert.Equal("Заметки", ApkLabelExtractor.GetLabel(apk));
            Assert.Equal("1.4.2", ApkLabelExtractor.GetVersionName(apk));
            Assert.Equal("Простые заметки на устройстве", ApkLabelExtractor.GetDescription(apk));
            // Иконка — PNG наибольшей плотности (xhdpi синий, mdpi зелёный).
            using (Bitmap icon = IconExtractor.Extract(apk, 16))
            {
                // The icon is scaled to the requested 16 pixels. A strongly blue centre pixel
                // shows that the xhdpi image was chosen over the green mdpi one.
                Assert.Equal(16, icon.Width);
                Color c = icon.GetPixel(8, 8);
                Assert.True(c.B > 200 && c.G < 160, c.ToString());
            }
        }

        [Fact]
        public void ApkReadersGiveNullForNonApk()
        {
            // A text file with no zip structure must give null from both readers, not an
            // exception.
            string bad = Path.GetTempFileName();
            File.WriteAllText(bad, "not a zip");
            Assert.Null(ApkLabelExtractor.GetLabel(bad));
            Assert.Null(IconExtractor.Extract(bad, 16));
            File.Delete(bad);
        }

        [Fact]
        public void TemplateRoundTripKeepsDataAndHasNoNullCollections()
        {
            // A fresh folder per run keeps the derived APK folder unique and lets the test delete
            // it recursively.
            string dir = Path.Combine(Path.GetTempPath(), "tpl-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            DeviceTemplate t = new DeviceTemplate();
            t.DeviceInfo["Модель"] = "Lorro Phone 5";
            t.System["screen_off_timeout"] = "60000";
            t.PackagePaths["com.example.notes"] = "/data/app/com.example.notes-1/base.apk";
            t.DisabledApps.Add("com.android.calculator2");
            t.DefaultLauncher = "com.android.launcher3/.Launcher";
            string json = Path.Combine(dir, "preset.json");
            DeviceTemplateIO.Save(t, json);
            DeviceTemplate back = DeviceTemplateIO.Load(json);
            Assert.Equal("Lorro Phone 5", back.DeviceInfo["Модель"]);
            Assert.Equal("60000", back.System["screen_off_timeout"]);
            // Packages is expected to list the keys of PackagePaths, so only the package name
            // comes back, not its path.
            Assert.Equal(new[] { "com.example.notes" }, back.Packages.ToArray());
            Assert.Equal("com.android.calculator2", back.DisabledApps[0]);
            Assert.Equal("com.android.launcher3/.Launcher", back.DefaultLauncher);
            // ApkFolder is not saved. Load derives it as an "APK" folder next to the loaded JSON
            // file.
            Assert.Equal(Path.Combine(dir, "APK"), back.ApkFolder);

            // The JSON sets only DefaultLauncher. Every missing collection must load as empty and
            // LauncherInfo as an empty string, never as null.
            File.WriteAllText(json, "{\"DefaultLauncher\":\"x/.Y\"}");
            DeviceTemplate partial = DeviceTemplateIO.Load(json);
            Assert.Empty(partial.Global);
            Assert.Empty(partial.Packages);
            Assert.Empty(partial.DisabledApps);
            Assert.Equal("", partial.LauncherInfo);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void DeleteFailsUnlessPmSaysSuccess()
        {
            // Only the exact output "Success" counts as a successful delete. Error text, an
            // execution-error marker and empty output all count as failures.
            MethodInfo m = typeof(MainForm).GetMethod("IsDeleteFailed", BindingFlags.NonPublic | BindingFlags.Static);
            Func<string, bool> failed = delegate(string o) { return (bool)m.Invoke(null, new object[] { o }); };
            Assert.False(failed("Success"));
            Assert.True(failed("Failure [DELETE_FAILED_INTERNAL_ERROR]"));
            Assert.True(failed("(ошибка выполнения)"));
            Assert.True(failed(""));
        }

        private static object Static(string method, params object[] args)
        {
            // Passing the Type, not an instance, makes Ui.Call invoke the private static method
            // with no target.
            return Ui.Call(typeof(MainForm), method, args);
        }

        [Fact]
        public void ConnectionInputChecks()
        {
            string mdns = "List of discovered mdns services\n"
                + "adb-1\t_adb-tls-pairing._tcp.\t192.168.1.9:41000\n"
                + "adb-2\t_adb-tls-pairing._tcp.\t192.168.1.5:42000\n"
                + "adb-2\t_adb-tls-connect._tcp. port 37099";
            // Адрес должен совпасть; строка без "ip:порт" даёт первое число из 2-5 цифр.
            Assert.Equal("42000", Static("FindMdnsPort", mdns, "_adb-tls-pairing", "192.168.1.5"));
            // An empty address accepts the first pairing line, giving port 41000 from 192.168.1.9.
            Assert.Equal("41000", Static("FindMdnsPort", mdns, "_adb-tls-pairing", ""));
            Assert.Equal("", Static("FindMdnsPort", mdns, "_adb-tls-pairing", "192.168.1.7"));
            // The connect line has "port 37099" and no "ip:port", so the first number of 2 to 5
            // digits is taken.
            Assert.Equal("37099", Static("FindMdnsPort", mdns, "_adb-tls-connect", "192.168.1.5"));
            // Null output gives an empty string.
            Assert.Equal("", Static("FindMdnsPort", null, "_adb-tls-connect", ""));

            Assert.True((bool)Static("IsValidIp", "192.168.0.255"));
            // Each octet is limited to 255, and exactly four octets are needed.
            Assert.False((bool)Static("IsValidIp", "192.168.0.256"));
            Assert.False((bool)Static("IsValidIp", "10.0.1"));
            Assert.True((bool)Static("IsValidPort", "65535"));
            // The valid port range is 1 to 65535, and only digits are allowed.
            Assert.False((bool)Static("IsValidPort", "0"));
            Assert.False((bool)Static("IsValidPort", "65536"));
            Assert.False((bool)Static("IsValidPort", "55a"));
            // Pairing codes may contain only letters and digits, so a space or a shell separator
            // such as ";" is rejected.
            Assert.True((bool)Static("IsSafeCode", "12ab56"));
            Assert.False((bool)Static("IsSafeCode", "12 34"));
            Assert.False((bool)Static("IsSafeCode", "1;reboot"));
        }

        // Вместо adb — сценарий, отвечающий на команды оболочки заготовленным выводом.
        internal static string FakeAdb(string cases)
        {
            // The script drops its first three arguments, so each case pattern matches only the
            // shell command text. Arguments that match no case produce no output.
            string path = Path.Combine(Path.GetTempPath(), "fake-adb-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(path, "#!/bin/sh\nshift 3\ncase \"$*\" in\n" + cases + "\nesac\n");
            // Needs a Unix-like host with sh and chmod, because the script is started as an
            // executable.
            System.Diagnostics.Process.Start("chmod", "+x " + path).WaitForExit();
            return path;
        }

        [Fact]
        public void DeviceIpsComeFromInterfacesWithoutLoopbackOrRepeats()
        {
            string adb = FakeAdb(
                "\"ip addr\") printf 'inet 10.9.9.9/8\\n4: rmnet_data1@rmnet_ipa0: <UP,LOWER_UP> mtu 1500\\n    inet 10.1.1.1/8 scope global rmnet_data1\\n"
                + "lo:\\n  inet 127.0.0.1/8\\nwlan0:\\n  inet 192.168.1.20/24 brd 192.168.1.255\\n' ;;\n"
                + "ifconfig) printf 'eth0      Link encap:Ethernet\\n  inet addr:192.168.1.20  Mask:255.255.255.0\\nrmnet_data0 Link encap:UNSPEC\\n  inet addr:10.20.30.40  Mask:255.0.0.0\\n' ;;\n"
                + "\"dumpsys wifi\") echo 'mWifiInfo SSID: home, IP: 192.168.1.77, Link speed: 72Mbps' ;;");
            // The results keep source order: ip addr first, then the new ifconfig address, then
            // the dumpsys wifi address tagged "wifi".
            List<string[]> ips = (List<string[]>)Static("GetDeviceIps", adb, "x");
            Assert.Equal(new[] { "10.1.1.1 rmnet_data1", "192.168.1.20 wlan0", "10.20.30.40 rmnet_data0", "192.168.1.77 wifi" },
                ips.ConvertAll(delegate(string[] i) { return i[0] + " " + i[1]; }).ToArray());
            File.Delete(adb);
        }

        [Fact]
        public void SpecFormattingAndParsing()
        {
            // The input is in kHz: 1804800 gives 1.8 ГГц, values under 1000000 are shown in МГц,
            // and zero is shown as unavailable.
            Assert.Equal("1.8 ГГц", Static("FormatFreqKhz", "1804800"));
            Assert.Equal("998 МГц", Static("FormatFreqKhz", "998400"));
            Assert.Equal("Недоступно", Static("FormatFreqKhz", "0"));
            Assert.Equal("3.7 ГБ", Static("FormatGigabytes", 3768L));
            Assert.Equal("Недоступно", Static("FormatGigabytes", 0L));
            // The input is in kilobytes: 52428800 = 50×1024×1024 KB gives 50 ГБ, and 51200 =
            // 50×1024 KB gives 50 МБ. Input that is not a number, such as "1.5G", is returned
            // unchanged.
            Assert.Equal("50 ГБ", Static("HumanBytes", "52428800"));
            Assert.Equal("50 МБ", Static("HumanBytes", "51200"));
            Assert.Equal("50 КБ", Static("HumanBytes", "50"));
            Assert.Equal("1.5G", Static("HumanBytes", "1.5G"));
            // Network type code 13 maps to LTE, and 0 maps to an empty string.
            Assert.Equal("LTE", Static("CellNameFromCode", 13));
            Assert.Equal("", Static("CellNameFromCode", 0));

            // The out values come back through elements 2 and 3 of the argument array. They are
            // expected to come from the dm-5 row; the earlier row has a percent sign where the
            // size should be.
            object[] df = { "Filesystem 1K-blocks Used Available Use% Mounted on\n/dev/x 18% 1 2 /data\n/dev/block/dm-5 52428800 51200 1 1% /data", "/data", null, null };
            Static("ParseDfMount", df);
            Assert.Equal("50 ГБ", df[2]);
            Assert.Equal("50 МБ", df[3]);

            string adb = FakeAdb(
                "\"getprop ro.soc.model\") echo SM8250 ;;\n"
                + "\"cat /sys/devices/system/cpu/present\") echo 0-7 ;;\n"
                + "\"cat /sys/devices/system/cpu/cpu*/cpufreq/cpuinfo_max_freq\") printf '1804800\\n1804800\\n2841600\\n' ;;\n"
                + "\"wm size\") echo 'Physical size: 1080x2400' ;;\n"
                + "\"wm density\") echo 'Physical density: 420' ;;\n"
                + "\"dumpsys display\"*) echo 'PhysicalDisplayInfo{1080 x 2400, density 420 (400.0 x 400.0) dpi}' ;;\n"
                + "\"cmd wifi status\"*) echo 'Wifi is enabled, Wi-Fi standard: 802.11ax' ;;\n"
                + "\"getprop gsm.network.type\") echo Unknown ;;\n"
                + "\"dumpsys telephony.registry\") echo 'mDataNetworkType=20' ;;\n"
                + "\"cat /sys/class/android_usb/android0/speed\") echo 480 ;;");
            // GatherDeviceSpecs is an instance method, so it needs a new MainForm; the device
            // serial "x" is dropped by the script.
            string specs = (string)Ui.Call(new MainForm(), "GatherDeviceSpecs", adb, "x");
            File.Delete(adb);
            Assert.Contains("Наименование: SM8250", specs);
            // "0-7" in cpu/present means 8 cores.
            Assert.Contains("Ядер: 8", specs);
            // Frequencies are grouped and listed from highest to lowest: one core at 2841600 kHz
            // and two cores at 1804800 kHz.
            Assert.Contains("Частота (макс.): 2.84 ГГц" + Environment.NewLine + "Ядра по частотам: 1×2.84 ГГц + 2×1.8 ГГц", specs);
            // The diagonal of 1080x2400 is about 2632 px. Divided by the physical 400 dpi from
            // dumpsys display, this gives 6.6 inches; the 420 density from wm would give 6.3.
            Assert.Contains("Физический размер: 6.6 дюйма (по физической плотности)", specs);
            Assert.Contains("Стандарт: 802.11ax" + Environment.NewLine + "Максимальная скорость стандарта: до 2400 Мбит/с", specs);
            // gsm.network.type is "Unknown", so mDataNetworkType=20 from the telephony registry
            // decides the standard.
            Assert.Contains("Стандарт: 5G NR", specs);
            Assert.Contains("Стандарт: USB 2.0" + Environment.NewLine + "Скорость текущего подключения: 480 Мбит/с", specs);
        }

        [Fact]
        public void AppsCompareByColumn()
        {
            // The third constructor argument is false for notes and true for calc. Notes is
            // expected to sort first on the type column.
            AppItem notes = new AppItem("com.example.notes", "/data/app/n/base.apk", false);
            AppItem calc = new AppItem("com.android.calculator2", null, true);
            notes.Label = "Заметки";
            Func<int, int> cmp = delegate(int col) { return Math.Sign((int)Static("CompareApps", notes, calc, col)); };
            // Название: метка, а без неё — имя пакета; Тип: пользовательские раньше системных.
            Assert.Equal(1, cmp(0));
            Assert.Equal(1, cmp(1));
            Assert.Equal(-1, cmp(2));
            // Column 3 also ranks notes after calc.
            Assert.Equal(1, cmp(3));
        }

        [Fact]
        public void LineAtCaretTakesTheCaretLine()
        {
            using (RichTextBox rt = new RichTextBox())
            {
                // Position 5 is the end of "first", before the newline, so it still belongs to the
                // first line.
                rt.Text = "first\nsecond\nthird";
                Func<int, string> at = delegate(int pos) { rt.SelectionStart = pos; return (string)Ui.Call(new MainForm(), "LineAtCaret", rt); };
                Assert.Equal("first", at(0));
                Assert.Equal("second", at(6));
                Assert.Equal("first", at(5));
                Assert.Equal("third", at(rt.TextLength));
                // An empty box gives an empty string.
                rt.Text = "";
                Assert.Equal("", at(0));
            }
        }

        [Fact]
        public void QuoteDeviceArgSurvivesWindowsAndDeviceShell()
        {
            // Single quotes protect the value in the device shell, and the outer double quotes
            // carry it through the Windows command line.
            Assert.Equal("\"'a b'\"", Static("QuoteDeviceArg", "a b"));
            // An inner single quote becomes '\'' so the quoted string is closed and then reopened.
            Assert.Equal("\"'it'\\''s'\"", Static("QuoteDeviceArg", "it's"));
            // Inner double quotes are escaped with backslashes for the outer Windows layer.
            Assert.Equal("\"'say \\\"hi\\\"'\"", Static("QuoteDeviceArg", "say \"hi\""));
            // Null becomes an empty quoted argument.
            Assert.Equal("\"''\"", Static("QuoteDeviceArg", (object)null));
        }
    }
}
