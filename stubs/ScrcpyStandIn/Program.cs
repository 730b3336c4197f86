// Стенд-ин scrcpy (не настоящий scrcpy: зеркалирования экрана нет). Запускается как его
// запускает программа (-s SERIAL), проверяет через `adb -s SERIAL get-state`, что устройство
// доступно, и сообщает в stdout, транслирует ли его.
using System;
using System.Diagnostics;

namespace ScrcpyStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string serial = null;
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "-s") serial = args[i + 1];
            if (serial == null) { Console.WriteLine("scrcpy stand-in: no device serial (-s SERIAL)"); return 1; }

            ProcessStartInfo psi = new ProcessStartInfo("adb", "-s " + serial + " get-state");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            string state;
            using (Process p = Process.Start(psi))
            {
                state = p.StandardOutput.ReadToEnd().Trim();
                p.WaitForExit();
            }
            if (state != "device")
            {
                Console.WriteLine("scrcpy stand-in: cannot mirror " + serial + ": device not available");
                return 1;
            }
            Console.WriteLine("scrcpy stand-in: mirroring " + serial);
            return 0;
        }
    }
}
