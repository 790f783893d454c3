using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;

namespace DorriTra
{
    internal static class App
    {
        /// <summary>
        /// The window runs on this STA thread and the launch on a worker thread, which ends the
        /// process with its exit code.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            Stopwatch logonStopwatch = Stopwatch.StartNew();
            WindowHost windowHost = new WindowHost();
            Application application = new Application();
            WrapperWindow window = new WrapperWindow(windowHost, false);

            windowHost.Attach(window, window.Dispatcher);
            window.TryShow();
            // The window has answered: RequestCommand reads isAcknowledged from here on.
            windowHost.responseEvent.Set();

            new Thread(() => new AgentWrapper(args, windowHost, logonStopwatch).Execute()).Start();

            application.Run();
            windowHost.stoppedEvent.Set();
        }
    }
}
