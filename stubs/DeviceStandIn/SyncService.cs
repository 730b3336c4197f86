// Стенд-ин Android-устройства: служба sync: (adb pull / push / install).
using System;
using System.IO;
using System.Text;

namespace DeviceStandIn
{
    internal class SyncService
    {
        private readonly DeviceStream _s;

        public SyncService(DeviceStream s) { _s = s; }

        public void Run()
        {
            while (true)
            {
                byte[] req = _s.Read(8);
                if (req == null) return;
                string id = Encoding.ASCII.GetString(req, 0, 4);
                int len = BitConverter.ToInt32(req, 4);
                if (id == "QUIT") return;
                byte[] arg = _s.Read(len);
                if (arg == null) return;
                string path = Encoding.UTF8.GetString(arg);
                if (id == "STAT") Stat(path);
                else if (id == "LIST") List(path);
                else if (id == "RECV") Recv(path);
                else if (id == "SEND") { if (!Send(path)) return; }
                else { Fail("unknown sync request " + id); return; }
            }
        }

        private void Stat(string path)
        {
            string local = Program.DevicePath(path);
            uint mode = 0, size = 0, time = 0;
            // Reports one fixed mode for every file and another for every directory, whatever the
            // real permissions, unlike adbd, which returns the actual mode.
            if (File.Exists(local)) { mode = 0x81A4; size = (uint)new FileInfo(local).Length; time = Time(File.GetLastWriteTimeUtc(local)); }
            else if (Directory.Exists(local)) { mode = 0x41ED; time = Time(Directory.GetLastWriteTimeUtc(local)); }
            _s.Write(Record("STAT", mode, size, time));
        }

        private void List(string path)
        {
            string local = Program.DevicePath(path);
            if (Directory.Exists(local))
            {
                // Lists only files, never subdirectories or the . and .. entries, unlike adbd,
                // which lists every directory entry.
                foreach (string f in Directory.GetFiles(local))
                {
                    byte[] name = Encoding.UTF8.GetBytes(Path.GetFileName(f));
                    byte[] rec = Record("DENT", 0x81A4, (uint)new FileInfo(f).Length, Time(File.GetLastWriteTimeUtc(f)));
                    byte[] full = new byte[rec.Length + 4 + name.Length];
                    rec.CopyTo(full, 0);
                    BitConverter.GetBytes(name.Length).CopyTo(full, rec.Length);
                    name.CopyTo(full, rec.Length + 4);
                    _s.Write(full);
                }
            }
            _s.Write(Record("DONE", 0, 0, 0));
        }

        private void Recv(string path)
        {
            string local = Program.DevicePath(path);
            if (!File.Exists(local)) { Fail("remote object '" + path + "' does not exist"); return; }
            byte[] data = File.ReadAllBytes(local);
            for (int off = 0; off < data.Length; off += 64 * 1024)
            {
                int len = Math.Min(64 * 1024, data.Length - off);
                byte[] chunk = new byte[8 + len];
                Encoding.ASCII.GetBytes("DATA").CopyTo(chunk, 0);
                BitConverter.GetBytes(len).CopyTo(chunk, 4);
                Array.Copy(data, off, chunk, 8, len);
                _s.Write(chunk);
            }
            byte[] done = new byte[8];
            Encoding.ASCII.GetBytes("DONE").CopyTo(done, 0);
            _s.Write(done);
        }

        // "путь,режим", затем куски DATA и DONE со временем изменения.
        private bool Send(string spec)
        {
            // The mode after the comma and the time sent with DONE are both ignored, unlike adbd,
            // which applies both to the written file.
            int comma = spec.LastIndexOf(',');
            string path = comma > 0 ? spec.Substring(0, comma) : spec;
            string local = Program.DevicePath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            using (FileStream fs = File.Create(local))
            {
                while (true)
                {
                    byte[] head = _s.Read(8);
                    if (head == null) return false;
                    string id = Encoding.ASCII.GetString(head, 0, 4);
                    int len = BitConverter.ToInt32(head, 4);
                    if (id == "DONE") break;
                    if (id != "DATA") { Fail("unexpected " + id); return false; }
                    byte[] data = _s.Read(len);
                    if (data == null) return false;
                    fs.Write(data, 0, data.Length);
                }
            }
            byte[] okay = new byte[8];
            Encoding.ASCII.GetBytes("OKAY").CopyTo(okay, 0);
            _s.Write(okay);
            return true;
        }

        private void Fail(string message)
        {
            byte[] msg = Encoding.UTF8.GetBytes(message);
            byte[] rec = new byte[8 + msg.Length];
            Encoding.ASCII.GetBytes("FAIL").CopyTo(rec, 0);
            BitConverter.GetBytes(msg.Length).CopyTo(rec, 4);
            msg.CopyTo(rec, 8);
            _s.Write(rec);
        }

        private static byte[] Record(string id, uint a, uint b, uint c)
        {
            byte[] rec = new byte[16];
            Encoding.ASCII.GetBytes(id).CopyTo(rec, 0);
            BitConverter.GetBytes(a).CopyTo(rec, 4);
            BitConverter.GetBytes(b).CopyTo(rec, 8);
            BitConverter.GetBytes(c).CopyTo(rec, 12);
            return rec;
        }

        private static uint Time(DateTime utc)
        {
            return (uint)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }
    }
}
