using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace NorreVik
{
    /// <summary>
    /// Serves a file over a named pipe: every client that connects gets the file's current
    /// content, read afresh for each connection, and the pipe is closed after it. The helper
    /// programs connect for reading and read to the end.
    /// </summary>
    internal sealed class StorageWatcher
    {
        private readonly string pipeName;
        private readonly string filePath;
        private Thread thread;
        private volatile bool stopping;

        internal StorageWatcher(string pipeName, string filePath)
        {
            this.pipeName = pipeName;
            this.filePath = filePath;
        }

        internal void Start()
        {
            stopping = false;
            thread = new Thread(Serve) { IsBackground = true, Name = pipeName };
            thread.Start();
        }

        /// <summary>
        /// A thread blocked waiting for a client is released by connecting to the pipe once.
        /// </summary>
        internal void Stop()
        {
            stopping = true;
            Thread serving = thread;
            if (serving == null)
                return;
            try
            {
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", pipeName, PipeDirection.In))
                    client.Connect(1000);
            }
            catch
            {
            }
            serving.Join(2000);
            thread = null;
        }

        /// <summary>
        /// The next instance is created before the connected one is answered and closed, so a
        /// client never finds the pipe name without a listener.
        /// </summary>
        private void Serve()
        {
            bool failureReported = false;
            NamedPipeServerStream server = null;
            while (!stopping)
            {
                try
                {
                    if (server == null)
                        server = CreateServer();
                    server.WaitForConnection();
                    if (stopping)
                        break;
                    NamedPipeServerStream connected = server;
                    server = null;
                    server = CreateServer();
                    Answer(connected);
                    failureReported = false;
                }
                catch (Exception ex)
                {
                    server?.Dispose();
                    server = null;
                    if (stopping)
                        break;
                    // One report per outage; the pause keeps a broken pipe from spinning.
                    if (!failureReported)
                        NorreVik.MainLog.WriteEntryWithId(pipeName + ": " + ex.Message, EventLogEntryType.Warning, ConstantTable.e(16));
                    failureReported = true;
                    Thread.Sleep(1000);
                }
            }
            server?.Dispose();
        }

        private NamedPipeServerStream CreateServer()
        {
            return new NamedPipeServerStream(pipeName, PipeDirection.Out, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte);
        }

        private void Answer(NamedPipeServerStream connected)
        {
            using (connected)
            {
                byte[] content = ReadContent();
                connected.Write(content, 0, content.Length);
                connected.Flush();
                try
                {
                    connected.WaitForPipeDrain();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// A missing or unreadable file is answered with nothing, which the clients read as "no
        /// agent".
        /// </summary>
        private byte[] ReadContent()
        {
            try
            {
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (MemoryStream buffer = new MemoryStream())
                    {
                        stream.CopyTo(buffer);
                        return buffer.ToArray();
                    }
                }
            }
            catch
            {
            }
            return new byte[0];
        }
    }
}
