/*
 * Keeps one running copy per user and session. The first process owns a named mutex and runs a
 * background named-pipe server. A later process connects as a client, writes its arguments and
 * exits. Arguments travel as one UTF-8 text joined by newlines and are split back into an array
 * before UrlReceived is raised on the server thread. Dispose sets the stop flag and releases the
 * mutex.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace BrivoDor.Win7
{
    /// <summary>
    /// 单实例 + 通过命名管道把 nordelix:// 深链转发给已有实例。
    /// </summary>
    internal sealed class SingleInstance : IDisposable
    {
        private readonly Mutex _mutex;
        private readonly string _pipeName;
        private Thread _serverThread;
        /// <summary>
        /// Volatile because Dispose sets it on the UI thread while ServerLoop reads it on its own
        /// thread.
        /// </summary>
        private volatile bool _stopping;

        public bool IsSecondary { get; private set; }

        public event Action<string[]> UrlReceived;

        private SingleInstance(bool secondary, Mutex mutex, string pipeName)
        {
            IsSecondary = secondary;
            _mutex = mutex;
            _pipeName = pipeName;
        }

        public static SingleInstance Acquire()
        {
            // 用用户名 + 会话号做命名空间,避免多用户下命名冲突。
            var account = Environment.UserName + "." + System.Diagnostics.Process.GetCurrentProcess().SessionId;
            var mutexName = @"Local\BrivoDor.Win7." + account;
            var pipeName = @"BrivoDor.Win7." + account;

            bool createdNew;
            // createdNew tells whether this process made the mutex; if another process already
            // holds it, this one becomes secondary and keeps no handle.
            var mutex = new Mutex(true, mutexName, out createdNew);
            if (!createdNew)
            {
                try { mutex.Dispose(); } catch { }
                return new SingleInstance(true, null, pipeName);
            }

            var instance = new SingleInstance(false, mutex, pipeName);
            instance.StartServer();
            return instance;
        }

        private void StartServer()
        {
            // A background thread does not keep the process alive, so the blocking
            // WaitForConnection cannot hold up exit.
            _serverThread = new Thread(ServerLoop)
            {
                IsBackground = true,
                Name = "BrivoDor.Win7.SingleInstance"
            };
            _serverThread.Start();
        }

        private void ServerLoop()
        {
            while (!_stopping)
            {
                try
                {
                    // One server instance at a time, recreated for each client; each connection
                    // carries one whole message read to end of stream.
                    using (var server = new NamedPipeServerStream(
                        _pipeName,
                        PipeDirection.In,
                        1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.None))
                    {
                        server.WaitForConnection();
                        using (var reader = new StreamReader(server, Encoding.UTF8))
                        {
                            var payload = reader.ReadToEnd();
                            if (payload.Length > 0)
                            {
                                // Empty entries are removed, so "a\n\nb" yields two arguments; an
                                // argument that itself contains a newline is split as well.
                                var args = payload.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                                var handler = UrlReceived;
                                if (handler != null)
                                {
                                    // Handler errors are logged so one bad message does not end
                                    // the loop.
                                    try { handler(args); }
                                    catch (Exception ex) { AppLog.Write("single-instance handler: " + ex); }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (_stopping) break;
                    AppLog.Write("single-instance server: " + ex.Message);
                    // The short pause keeps a repeatedly failing pipe from spinning the loop.
                    Thread.Sleep(200);
                }
            }
        }

        public bool Forward(string[] args)
        {
            try
            {
                // Up to six connect attempts of 1.2 s each with 200 ms pauses, covering a first
                // instance whose server is not listening yet; a timeout on the last attempt
                // reaches the outer catch and returns false.
                for (var attempt = 0; attempt < 6; attempt++)
                {
                    try
                    {
                        using (var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out))
                        {
                            client.Connect(1200);
                            var joined = string.Join("\n", args ?? new string[0]);
                            // UTF8Encoding(false) writes no byte-order mark ahead of the text.
                            using (var writer = new StreamWriter(client, new UTF8Encoding(false)))
                            {
                                writer.Write(joined);
                                writer.Flush();
                            }
                            return true;
                        }
                    }
                    catch (TimeoutException) when (attempt < 5)
                    {
                        Thread.Sleep(200);
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                AppLog.Write("single-instance forward: " + ex.Message);
                return false;
            }
        }

        public void Dispose()
        {
            // Setting the flag first lets ServerLoop stop after its current connection; release
            // and dispose errors are ignored, and a secondary instance has no mutex.
            _stopping = true;
            try { _mutex?.ReleaseMutex(); } catch { }
            try { _mutex?.Dispose(); } catch { }
        }
    }
}
