/*
 * Starts two device processes sharing one state folder, and then the adb server, once per test
 * run, so the server finds both processes when it starts. Tests take turns through the "device"
 * collection, since parallel runs are off. Reset returns the shared device to its starting files
 * between tests, and RestartAdb brings the USB device back after everything was disconnected.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorroVel.Tests
{
    // Стенд-ин устройства (USB: emulator-5554 на 5555; тот же телефон по Wi-Fi — 127.0.0.1:5601)
    // и сервер adb: запускаются один раз на прогон и останавливаются после него.
    public class DeviceFixture : IDisposable
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        /// <summary>
        /// One fresh folder per run, passed to both processes so the USB and Wi-Fi connections
        /// reach the same device state.
        /// </summary>
        public readonly string State = Path.Combine(Path.GetTempPath(), "lorrovel-device-" + Guid.NewGuid().ToString("N"));
        private readonly Process _usb, _wifi;

        public DeviceFixture()
        {
            Adb.Run("adb", "kill-server", 30000);
            // StartStandIn returns only after reading the first line, which the process prints
            // after copying its state. The second process therefore finds fs already present and
            // reuses it instead of copying again.
            _usb = StartStandIn(5555);
            _wifi = StartStandIn(5601);
            RestartAdb();
        }

        private Process StartStandIn(int port)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono",
                "\"" + Path.Combine(Root, "stubs", "DeviceStandIn", "bin", "Debug", "net48", "DeviceStandIn.exe") + "\" " + port + " \"" + State + "\"");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            Process p = Process.Start(psi);
            // Первая строка стенд-ина — он слушает порт.
            p.StandardOutput.ReadLine();
            return p;
        }

        // Сервер adb ищет эмуляторы только при запуске, поэтому после "отключить все" он
        // перезапускается.
        public void RestartAdb()
        {
            Adb.Run("adb", "kill-server", 30000);
            Adb.Run("adb", "start-server", 30000);
            // Polls up to 100 times at 100 ms, about ten seconds, until the device answers "ok".
            // It does not fail if the device never answers.
            for (int i = 0; i < 100 && Shell("echo ok") != "ok"; i++) Thread.Sleep(100);
        }

        // Состояние устройства как при запуске.
        public void Reset()
        {
            // Deletes the three changeable trees and recopies data with overwrite, which also
            // restores files such as build.prop. The events file is removed so each test sees only
            // the events it caused.
            foreach (string d in new[] { "fs", "packages", "settings" }) Directory.Delete(Path.Combine(State, d), true);
            CopyDir(Path.Combine(Root, "stubs", "device", "data"), State);
            File.Delete(Path.Combine(State, "events"));
        }

        private static void CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
            foreach (string d in Directory.GetDirectories(from)) CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
        }

        public string Shell(string command)
        {
            return Adb.Run("adb", "-s emulator-5554 shell " + command, 30000);
        }

        public void Dispose()
        {
            Adb.Run("adb", "kill-server", 30000);
            foreach (Process p in new[] { _usb, _wifi }) { try { p.Kill(); } catch (Exception) { } }
            try { Directory.Delete(State, true); } catch (Exception) { }
        }
    }

    [CollectionDefinition("device")]
    public class DeviceCollection : ICollectionFixture<DeviceFixture> { }
}
