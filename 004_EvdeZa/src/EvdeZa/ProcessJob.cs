/*
 * Waits for a started process to end, using a Windows job object whose notifications arrive on an
 * I/O completion port. The constructor creates both handles and links them, and AssignProcess puts
 * a process into the job. WaitForJobEventsAsync polls the port on a worker thread until it reads a
 * looked-up message id, the wait fails, cancellation is requested or the job is disposed.
 * MonitorProcessExitAsync runs that sequence, falls back to waiting on the process alone when job
 * tracking does not happen, and then polls by name for the same executable in the caller's
 * session.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace EvdeZa
{
    internal sealed class ProcessJob : IDisposable
    {
        /// <summary>
        /// Laid out like the Win32 JOBOBJECT_ASSOCIATE_COMPLETION_PORT structure, a completion key
        /// followed by the port handle. The job handle serves as the key.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct JobHandleSet
        {
            public IntPtr JobHandle;
            public IntPtr PortHandle;
        }

        private const int JobObjectAssociateCompletionPortInformation = 7;
        private const uint JobObjectMessageActiveProcessZero = 4;
        private const int DefaultTimeoutMilliseconds = 2000;

        /// <summary>
        /// Both handles stay IntPtr.Zero until created, and Dispose resets them to zero after
        /// closing. Zero is what makes Dispose skip a handle.
        /// </summary>
        private IntPtr jobHandle = IntPtr.Zero;
        private IntPtr portHandle = IntPtr.Zero;
        /// <summary>
        /// Set by Dispose and read by the polling loop on another thread, which checks it only
        /// between waits.
        /// </summary>
        private bool disposed;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateJobObject(IntPtr jobAttributes, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateIoCompletionPort(IntPtr fileHandle, IntPtr existingPort, UIntPtr completionKey, uint threadCount);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref ProcessJob.JobHandleSet info, uint infoLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetQueuedCompletionStatus(IntPtr port, out uint bytesTransferred, out UIntPtr completionKey, out IntPtr overlapped, uint milliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        public ProcessJob()
        {
            ProcessJob.JobHandleSet info = default(ProcessJob.JobHandleSet);

            this.jobHandle = CreateJobObject(IntPtr.Zero, null);

            if (this.jobHandle == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), ResourceStringTable.LookupString(9503));
            }
            else
            {
                // Passing -1 (INVALID_HANDLE_VALUE) with no existing port creates a new completion
                // port tied to no file. The last argument sets the allowed concurrent threads.
                this.portHandle = CreateIoCompletionPort(new IntPtr(-1), IntPtr.Zero, UIntPtr.Zero, (uint)IntLookup.pu(1));

                if (this.portHandle == IntPtr.Zero)
                {
                    int errorCode = Marshal.GetLastWin32Error();
                    // Disposing before the throw closes the job handle already created, since a
                    // constructor that throws leaves the caller no object to dispose.
                    this.Dispose();
                    throw new Win32Exception(errorCode, ResourceStringTable.LookupString(11628));
                }
                else
                {
                    info.JobHandle = this.jobHandle;
                    info.PortHandle = this.portHandle;

                    // Links the port to the job so that job notifications, keyed by the job
                    // handle, are posted to it. The length passed is the marshalled size of the
                    // struct.
                    if (!SetInformationJobObject(this.jobHandle, IntLookup.pu(47), ref info, (uint)Marshal.SizeOf(typeof(ProcessJob.JobHandleSet))))
                    {
                        int errorCode = Marshal.GetLastWin32Error();
                        this.Dispose();
                        throw new Win32Exception(errorCode, ResourceStringTable.LookupString(10894));
                    }
                }
            }
        }

        public bool AssignProcess(Process process)
        {
            bool result;

            try
            {
                // A null or exited process, and any exception (for example from reading Handle),
                // yield the looked-up result without calling the API. Otherwise the Win32 result
                // is returned.
                if ((process == null) || process.HasExited)
                {
                    result = IntLookup.pu(0) != 0;
                }
                else
                {
                    result = AssignProcessToJobObject(this.jobHandle, process.Handle);
                }
            }
            catch
            {
                result = IntLookup.pu(0) != 0;
            }

            return result;
        }

        public Task WaitForJobEventsAsync(CancellationToken cancellationToken)
        {
            // Passing the token to Task.Run only stops the loop from starting when the token is
            // already cancelled. Once the loop runs, cancellation and Dispose are seen only after
            // the current wait returns, at most one timeout later.
            return Task.Run(new Action(() =>
            {
                while (!cancellationToken.IsCancellationRequested && !this.disposed)
                {
                    uint messageId;
                    UIntPtr completionKey;
                    IntPtr overlapped;

                    if (!GetQueuedCompletionStatus(this.portHandle, out messageId, out completionKey, out overlapped, (uint)IntLookup.pu(41)))
                    {
                        // When the wait fails, the loop continues only if the error code equals a
                        // looked-up value, and any other error ends the task. A successful wait
                        // ends it only for the matching message id, and other messages are
                        // skipped.
                        if (Marshal.GetLastWin32Error() != IntLookup.pu(66))
                            return;
                    }
                    else if ((int)messageId == IntLookup.pu(32))
                    {
                        return;
                    }
                }
            }), cancellationToken);
        }

        /// <summary>
        /// Each pass lists processes by name and counts a match when one is in the given session
        /// and its module path equals exePath, ignoring case, or cannot be read. The method returns
        /// after the first pass with no match. Cancellation seen at the loop top returns normally,
        /// while cancellation during the delay throws to the caller.
        /// </summary>
        public static async Task WaitForSessionProcessAsync(string exePath, int sessionId, CancellationToken cancellationToken)
        {
            string processName;

            try
            {
                processName = Path.GetFileNameWithoutExtension(exePath);
            }
            catch
            {
                return;
            }

            // A path that throws or has an empty file name skips the wait entirely.
            if (string.IsNullOrEmpty(processName))
                return;

            while (!cancellationToken.IsCancellationRequested)
            {
                bool found = IntLookup.pu(0) != 0;
                Process[] processes = null;

                try
                {
                    processes = Process.GetProcessesByName(processName);
                }
                catch
                {
                    processes = null;
                }

                if (processes != null)
                {
                    for (int i = IntLookup.pu(0); i < processes.Length; i += IntLookup.pu(1))
                    {
                        Process candidate = processes[i];

                        try
                        {
                            try
                            {
                                // continue still runs the finally below, so candidates from other
                                // sessions are disposed as well.
                                if (candidate.SessionId != sessionId)
                                    continue;

                                string modulePath = null;

                                try
                                {
                                    ProcessModule module = candidate.MainModule;
                                    modulePath = module == null ? null : module.FileName;
                                }
                                catch
                                {
                                    modulePath = null;
                                }

                                // When MainModule cannot be read, modulePath is null, and the
                                // process is counted as a match rather than ignored.
                                if (modulePath == null || string.Equals(modulePath, exePath, StringComparison.OrdinalIgnoreCase))
                                    found = IntLookup.pu(1) != 0;
                            }
                            catch { }
                        }
                        finally
                        {
                            try
                            {
                                candidate.Dispose();
                            }
                            catch { }
                        }

                        if (found)
                            break;
                    }
                }

                if (!found)
                    return;

                await Task.Delay(IntLookup.pu(69), cancellationToken);
            }
        }

        /// <summary>
        /// Waits for the process and its whole job tree to end, then for any instance of exePath
        /// left in the current session.
        /// </summary>
        public static async Task MonitorProcessExitAsync(Process process, string exePath, string eventMessage, CancellationToken cancellationToken)
        {
            int sessionId;

            try
            {
                // Falls back to -1 when the session cannot be read. The final session wait runs
                // only when the id passes the check at the end.
                sessionId = Process.GetCurrentProcess().SessionId;
            }
            catch
            {
                sessionId = -1;
            }

            bool tracked = IntLookup.pu(0) != 0;

            try
            {
                // The using block closes both handles once the wait ends or throws.
                using (ProcessJob job = new ProcessJob())
                {
                    if (job.AssignProcess(process))
                    {
                        tracked = IntLookup.pu(1) != 0;
                        await job.WaitForJobEventsAsync(cancellationToken);
                    }
                }
            }
            catch
            {
                // A failure in creating the job, assigning the process or waiting on it, including
                // cancellation, lands here and sends control to the fallback below.
                tracked = IntLookup.pu(0) != 0;
            }

            if (!tracked)
            {
                bool hasExited = IntLookup.pu(0) != 0;

                try
                {
                    hasExited = process.HasExited;
                }
                catch { }

                if (!hasExited)
                {
                    // Logs an information event only when the process is still running or its
                    // state cannot be read.
                    EventlogWriter.WriteEventLog(string.Concat(ResourceStringTable.LookupString(8252), eventMessage, ResourceStringTable.LookupString(8272)), EventLogEntryType.Information, IntLookup.pu(67));
                }

                try
                {
                    // WaitForExit has no timeout and does not observe the token once started. Its
                    // exceptions, and a cancellation before start, are swallowed.
                    await Task.Run(new Action(() =>
                    {
                        try
                        {
                            process.WaitForExit();
                        }
                        catch { }
                    }), cancellationToken);
                }
                catch { }
            }

            if (sessionId >= IntLookup.pu(0))
            {
                try
                {
                    // Exceptions here, including cancellation from the delay, are swallowed, so
                    // the method completes normally.
                    await WaitForSessionProcessAsync(exePath, sessionId, cancellationToken);
                }
                catch { }
            }
        }

        public void Dispose()
        {
            // Repeated calls return at once, so handles are closed only once.
            if (this.disposed)
                return;

            // Set before closing so that the polling loop stops at its next check.
            this.disposed = IntLookup.pu(1) != 0;

            // Each close has its own try, so a failure on the port still lets the job handle be
            // closed.
            try
            {
                if (this.portHandle != IntPtr.Zero)
                    CloseHandle(this.portHandle);
            }
            catch { }

            try
            {
                if (this.jobHandle != IntPtr.Zero)
                    CloseHandle(this.jobHandle);
            }
            catch { }

            this.portHandle = IntPtr.Zero;
            this.jobHandle = IntPtr.Zero;
        }
    }
}
