/*
 * Runs adb as a child process and turns what it prints into text, raw bytes or a device list.
 * Every call goes through Start, which redirects both output streams. On Unix, Start also rewrites
 * the argument string through ForPlatform, so arguments written for the Windows command line reach
 * adb unchanged. Run merges stdout and stderr into one buffer, RunBytes keeps only raw stdout, and
 * GetDevices with DeviceSerial parse the `adb devices` listing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace LorroVel
{
    // Запуск adb и разбор его вывода.
    public static class Adb
    {
        // Без явного тайм-аута команда ждёт до минуты.
        public static string Run(string adb, string args)
        {
            // 60000 ms is the one-minute default passed to the overload with a timeout.
            return Run(adb, args, 60000);
        }

        // stdout и stderr вместе, обрезанные; процесс убивается по истечении тайм-аута.
        public static string Run(string adb, string args, int timeoutMs)
        {
            StringBuilder sb = new StringBuilder();
            using (Process p = Start(adb, args))
            {
                object sync = new object();
                // Both handlers can fire at once on different threads, so they append under one
                // shared lock to keep lines from interleaving mid-write.
                p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) lock (sync) sb.AppendLine(e.Data); };
                p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) lock (sync) sb.AppendLine(e.Data); };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // After a timeout the process is killed; Kill throws if the process has already
                // exited in between, and that error is ignored.
                if (!p.WaitForExit(timeoutMs))
                {
                    try { p.Kill(); } catch (Exception) { }
                }
                // Вызов без аргумента дожидается конца чтения потоков.
                p.WaitForExit();
                // Trim drops the newline that AppendLine leaves after the last line, and an empty
                // run gives an empty string.
                lock (sync) return sb.ToString().Trim();
            }
        }

        // Сырой stdout (например, PNG из exec-out screencap -p).
        public static byte[] RunBytes(string adb, string args)
        {
            using (Process p = Start(adb, args))
            {
                // No handler is attached, so stderr is drained and dropped; reading it keeps a
                // full stderr pipe from stalling the process while stdout is copied.
                p.BeginErrorReadLine();
                using (MemoryStream ms = new MemoryStream())
                {
                    // Stdout is read to its end before WaitForExit, because waiting first could
                    // block forever once a large image fills the pipe; there is no timeout here.
                    p.StandardOutput.BaseStream.CopyTo(ms);
                    p.WaitForExit();
                    return ms.ToArray();
                }
            }
        }

        // Строки "serial\tstate" из `adb devices`.
        public static List<string> GetDevices(string adb)
        {
            List<string> list = new List<string>();
            string output = Run(adb, "devices", 30000);
            foreach (string line in output.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Only lines with a tab after the first character count, so the header line, which
                // has no tab, is skipped.
                if (line.IndexOf('\t') > 0) list.Add(line.Trim());
            }
            return list;
        }

        public static string DeviceSerial(string line)
        {
            int tab = line.IndexOf('\t');
            // "emulator-5554\tdevice" gives "emulator-5554"; a line without a tab is returned
            // whole, trimmed.
            return (tab < 0 ? line : line.Substring(0, tab)).Trim();
        }

        private static Process Start(string adb, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(adb, ForPlatform(args));
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            return Process.Start(psi);
        }

        // Аргументы пишутся по правилам командной строки Windows. Mono разбирает строку по
        // правилам оболочки (снимает одинарные кавычки), поэтому там аргументы разбираются
        // как в Windows и передаются каждый в одинарных кавычках.
        private static string ForPlatform(string args)
        {
            // On any platform other than Unix the string is passed through as is.
            if (Environment.OSVersion.Platform != PlatformID.Unix) return args;
            StringBuilder result = new StringBuilder();
            foreach (string a in SplitWindowsArgs(args))
            {
                if (result.Length > 0) result.Append(' ');
                // A quote inside an argument becomes '\'' (close, escaped quote, reopen), so it's
                // is written as 'it'\''s'.
                result.Append('\'').Append(a.Replace("'", "'\\''")).Append('\'');
            }
            return result.ToString();
        }

        // Разбор как в CommandLineToArgvW: пробелы разделяют, "..." объединяют, 2n обратных
        // косых перед кавычкой дают n косых, 2n+1 — n косых и саму кавычку.
        private static List<string> SplitWindowsArgs(string args)
        {
            List<string> list = new List<string>();
            StringBuilder cur = new StringBuilder();
            bool quoted = false, any = false;
            for (int i = 0; i < args.Length; i++)
            {
                char c = args[i];
                if (c == '\\')
                {
                    int n = 0;
                    // Counts the whole run of backslashes and leaves i on the first other
                    // character; the non-quote branch steps i back so the for loop does not skip
                    // that character.
                    while (i < args.Length && args[i] == '\\') { n++; i++; }
                    if (i < args.Length && args[i] == '"')
                    {
                        cur.Append('\\', n / 2);
                        // Three backslashes before a quote give one backslash and a literal quote;
                        // two give one backslash and toggle quoting.
                        if (n % 2 == 1) cur.Append('"');
                        else quoted = !quoted;
                    }
                    else { cur.Append('\\', n); i--; }
                    // Marks the argument as started, as a quote does too, so "" yields an empty
                    // argument instead of nothing.
                    any = true;
                }
                else if (c == '"') { quoted = !quoted; any = true; }
                else if ((c == ' ' || c == '\t') && !quoted)
                {
                    // Spaces or tabs outside quotes end an argument only if one was started, so
                    // runs of spaces add nothing.
                    if (any) list.Add(cur.ToString());
                    cur.Length = 0;
                    any = false;
                }
                else { cur.Append(c); any = true; }
            }
            // The last argument has no trailing separator and is added here.
            if (any) list.Add(cur.ToString());
            return list;
        }
    }
}
