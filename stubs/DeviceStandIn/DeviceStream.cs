// Стенд-ин Android-устройства: один открытый поток adb (служба устройства).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
    internal class DeviceStream
    {
        public readonly uint LocalId, RemoteId;
        public readonly BlockingCollection<byte[]> Input = new BlockingCollection<byte[]>();
        // Разрешение послать следующий WRTE: хост подтверждает каждый WRTE сообщением OKAY.
        public readonly SemaphoreSlim Ready = new SemaphoreSlim(1);
        private readonly Connection _conn;
        private volatile bool _closed;
        private Process _proc;
        private byte[] _pending = new byte[0];
        private int _pendingPos;

        public DeviceStream(Connection conn, uint localId, uint remoteId)
        {
            _conn = conn;
            LocalId = localId;
            RemoteId = remoteId;
        }

        public void Start(string service)
        {
            Thread t = new Thread(delegate()
            {
                try { Serve(service); }
                catch (Exception) { }
                Close();
            });
            t.IsBackground = true;
            t.Start();
        }

        private void Serve(string service)
        {
            // tcpip: only writes the restart message and nothing starts listening on the new port,
            // unlike adbd, which really restarts itself in TCP mode.
            if (service.StartsWith("shell:", StringComparison.Ordinal))
            {
                string cmd = service.Substring(6);
                // "shell:" без команды — интерактивная оболочка: строки хоста идут в её stdin.
                if (cmd.Length == 0) RunProcess(null, true);
                else RunProcess(cmd, true);
            }
            else if (service.StartsWith("exec:", StringComparison.Ordinal)) RunProcess(service.Substring(5), false);
            else if (service.StartsWith("sync:", StringComparison.Ordinal)) new SyncService(this).Run();
            else if (service.StartsWith("tcpip:", StringComparison.Ordinal))
                Write(Encoding.ASCII.GetBytes("restarting in TCP mode port: " + service.Substring(6) + "\n"));
        }

        // Команда через /bin/sh с инструментами устройства первыми в PATH. Для shell: stderr
        // идёт в тот же поток, что и stdout; exec: отдаёт только stdout (сырые байты).
        private void RunProcess(string cmd, bool mergeStderr)
        {
            // Commands run in the host's /bin/sh over plain pipes, so the interactive shell: gets
            // no terminal, unlike adbd, which gives an interactive shell a pseudo-terminal.
            ProcessStartInfo psi = new ProcessStartInfo("/bin/sh");
            if (cmd != null) psi.Arguments = "-c \"" + (mergeStderr ? "exec 2>&1; " : "exec 2>/dev/null; ") + cmd.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            else psi.Arguments = "-c \"exec 2>&1; exec /bin/sh\"";
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardInput = true;
            psi.WorkingDirectory = Program.StateDir;
            psi.EnvironmentVariables["PATH"] = Program.BinDir + ":" + Environment.GetEnvironmentVariable("PATH");
            psi.EnvironmentVariables["DEVICE_STATE"] = Program.StateDir;
            _proc = Process.Start(psi);
            if (cmd == null)
            {
                Process p = _proc;
                Thread feeder = new Thread(delegate()
                {
                    try
                    {
                        foreach (byte[] chunk in Input.GetConsumingEnumerable())
                        {
                            p.StandardInput.BaseStream.Write(chunk, 0, chunk.Length);
                            p.StandardInput.BaseStream.Flush();
                        }
                    }
                    catch (Exception) { }
                });
                feeder.IsBackground = true;
                feeder.Start();
            }
            else _proc.StandardInput.Close();
            Stream output = _proc.StandardOutput.BaseStream;
            byte[] buf = new byte[64 * 1024];
            int n;
            while ((n = output.Read(buf, 0, buf.Length)) > 0)
            {
                byte[] chunk = new byte[n];
                Array.Copy(buf, chunk, n);
                if (!Write(chunk)) break;
            }
            try { _proc.WaitForExit(); } catch (Exception) { }
        }

        // Данные хосту кусками не больше согласованного размера. false — поток закрыт.
        public bool Write(byte[] data)
        {
            for (int off = 0; off < data.Length; )
            {
                Ready.Wait();
                if (_closed) return false;
                int len = Math.Min(_conn.MaxPayload, data.Length - off);
                byte[] chunk = new byte[len];
                Array.Copy(data, off, chunk, 0, len);
                _conn.Send(Connection.A_WRTE, LocalId, RemoteId, chunk);
                off += len;
            }
            return true;
        }

        // Ровно n байт от хоста; null — поток закрыт раньше.
        public byte[] Read(int n)
        {
            byte[] result = new byte[n];
            int got = 0;
            while (got < n)
            {
                if (_pendingPos >= _pending.Length)
                {
                    byte[] next;
                    try { next = Input.Take(); }
                    catch (InvalidOperationException) { return null; }
                    _pending = next;
                    _pendingPos = 0;
                    continue;
                }
                int take = Math.Min(n - got, _pending.Length - _pendingPos);
                Array.Copy(_pending, _pendingPos, result, got, take);
                _pendingPos += take;
                got += take;
            }
            return result;
        }

        // Закрытие со стороны устройства.
        public void Close()
        {
            if (_conn.Forget(this)) _conn.Send(Connection.A_CLSE, LocalId, RemoteId, null);
            Abort();
        }

        // Закрытие со стороны хоста или обрыв соединения.
        public void Abort()
        {
            if (_closed) return;
            _closed = true;
            Input.CompleteAdding();
            Ready.Release();
            try { if (_proc != null && !_proc.HasExited) _proc.Kill(); } catch (Exception) { }
        }
    }
}
