// Стенд-ин Android-устройства (не настоящее устройство): слушает 127.0.0.1:<порт> и отвечает
// настоящему adb по протоколу транспорта adb (CNXN, OPEN, OKAY, WRTE, CLSE) — как adbd.
// Службы: shell:<команда>, shell: (интерактивно), exec:<команда>, sync: (STAT, LIST, RECV,
// SEND), tcpip:<порт>. Команды выполняются через /bin/sh; первыми в PATH стоят инструменты
// устройства (stubs/device/bin), состояние устройства — в папке, скопированной из
// stubs/device/data при запуске.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
    internal static class Program
    {
        internal static string StateDir;
        internal static string BinDir;
        internal static Dictionary<string, string> Props = new Dictionary<string, string>();

        // Аргументы: [порт (5555)] [папка состояния (новая временная)].
        private static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5555;
            string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "device");
            StateDir = args.Length > 1 ? Path.GetFullPath(args[1])
                : Path.Combine(Path.GetTempPath(), "device-standin-" + port + "-" + Process.GetCurrentProcess().Id);
            // Состояние копируется при первом запуске в папку; повторный запуск с той же папкой
            // продолжает то же устройство (второй порт — то же устройство по Wi-Fi).
            if (!Directory.Exists(Path.Combine(StateDir, "fs"))) CopyDir(Path.Combine(source, "data"), StateDir);
            BinDir = Path.Combine(StateDir, ".bin");
            CopyDir(Path.Combine(source, "bin"), BinDir);
            Process.Start("chmod", "-R +x \"" + BinDir + "\"").WaitForExit();
            foreach (string line in File.ReadAllLines(Path.Combine(StateDir, "build.prop")))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) Props[line.Substring(0, eq)] = line.Substring(eq + 1);
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("device stand-in: 127.0.0.1:" + port + ", state " + StateDir);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                client.NoDelay = true;
                Connection c = new Connection(client.GetStream());
                Thread t = new Thread(c.Run);
                t.IsBackground = true;
                t.Start();
            }
        }

        private static void CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
            foreach (string d in Directory.GetDirectories(from)) CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
        }

        // Путь устройства -> файл в папке состояния (корень файловой системы устройства — fs/).
        internal static string DevicePath(string path)
        {
            return Path.Combine(StateDir, "fs", path.TrimStart('/'));
        }

        internal static string Prop(string name)
        {
            string v;
            return Props.TryGetValue(name, out v) ? v : "";
        }
    }

    // Одно соединение adb (транспорт): сообщения по 24 байта заголовка и данные.
    internal class Connection
    {
        public const uint A_CNXN = 0x4e584e43, A_OPEN = 0x4e45504f, A_OKAY = 0x59414b4f,
            A_CLSE = 0x45534c43, A_WRTE = 0x45545257;
        private const uint Version = 0x01000001;
        private const int MaxData = 256 * 1024;

        private readonly Stream _net;
        private readonly object _writeLock = new object();
        private readonly Dictionary<uint, DeviceStream> _streams = new Dictionary<uint, DeviceStream>();
        private uint _nextId = 1;
        public int MaxPayload = 4096;

        public Connection(Stream net) { _net = net; }

        public void Run()
        {
            try
            {
                byte[] header = new byte[24];
                // The header magic (command xor all ones) and the data checksum are never checked,
                // unlike adbd, which drops a message whose magic does not match its command.
                while (ReadExact(header))
                {
                    uint cmd = BitConverter.ToUInt32(header, 0);
                    uint arg0 = BitConverter.ToUInt32(header, 4);
                    uint arg1 = BitConverter.ToUInt32(header, 8);
                    byte[] data = new byte[BitConverter.ToUInt32(header, 12)];
                    if (!ReadExact(data)) break;
                    Handle(cmd, arg0, arg1, data);
                }
            }
            catch (Exception) { }
            lock (_streams)
            {
                foreach (DeviceStream s in _streams.Values) s.Abort();
                _streams.Clear();
            }
        }

        private void Handle(uint cmd, uint arg0, uint arg1, byte[] data)
        {
            DeviceStream s;
            switch (cmd)
            {
                // There is no AUTH exchange and every CNXN is answered at once, unlike an adbd
                // that requires key authorization.
                case A_CNXN:
                    MaxPayload = (int)Math.Min(arg1, MaxData);
                    string banner = "device::ro.product.name=" + Program.Prop("ro.product.name")
                        + ";ro.product.model=" + Program.Prop("ro.product.model")
                        + ";ro.product.device=" + Program.Prop("ro.product.device") + ";features=";
                    // The banner lists no features, so the adb client falls back to its oldest
                    // protocols (no shell protocol v2, plain sync), unlike adbd, which advertises
                    // its features here.
                    Send(A_CNXN, Version, MaxData, Encoding.ASCII.GetBytes(banner));
                    break;
                case A_OPEN:
                    string service = Encoding.UTF8.GetString(data).TrimEnd('\0');
                    lock (_streams)
                    {
                        s = new DeviceStream(this, _nextId++, arg0);
                        _streams[s.LocalId] = s;
                    }
                    Send(A_OKAY, s.LocalId, s.RemoteId, null);
                    s.Start(service);
                    break;
                case A_WRTE:
                    s = Find(arg1);
                    if (s == null) break;
                    try { s.Input.Add(data); } catch (InvalidOperationException) { break; }
                    Send(A_OKAY, s.LocalId, s.RemoteId, null);
                    break;
                case A_OKAY:
                    s = Find(arg1);
                    if (s != null) s.Ready.Release();
                    break;
                case A_CLSE:
                    s = Find(arg1);
                    if (s != null) { Forget(s); s.Abort(); }
                    break;
            }
        }

        private DeviceStream Find(uint localId)
        {
            lock (_streams)
            {
                DeviceStream s;
                return _streams.TryGetValue(localId, out s) ? s : null;
            }
        }

        internal bool Forget(DeviceStream s)
        {
            lock (_streams) return _streams.Remove(s.LocalId);
        }

        internal void Send(uint cmd, uint arg0, uint arg1, byte[] data)
        {
            int len = data == null ? 0 : data.Length;
            uint sum = 0;
            for (int i = 0; i < len; i++) sum += data[i];
            byte[] msg = new byte[24 + len];
            BitConverter.GetBytes(cmd).CopyTo(msg, 0);
            BitConverter.GetBytes(arg0).CopyTo(msg, 4);
            BitConverter.GetBytes(arg1).CopyTo(msg, 8);
            BitConverter.GetBytes((uint)len).CopyTo(msg, 12);
            BitConverter.GetBytes(sum).CopyTo(msg, 16);
            BitConverter.GetBytes(cmd ^ 0xffffffff).CopyTo(msg, 20);
            if (len > 0) data.CopyTo(msg, 24);
            lock (_writeLock) _net.Write(msg, 0, msg.Length);
        }

        private bool ReadExact(byte[] buf)
        {
            int off = 0;
            while (off < buf.Length)
            {
                int n = _net.Read(buf, off, buf.Length - off);
                if (n <= 0) return false;
                off += n;
            }
            return true;
        }
    }
}
