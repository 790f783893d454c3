using System;
using System.ServiceProcess;

namespace NorreVik
{
    public partial class NorreVik
    {
        private static readonly string[] ConsoleOptions = { "-console", "--console", "/console" };

        /// <summary>
        /// Without arguments the program runs as the service. With the console option it runs the
        /// same start as OnStart in this process and stops the same way as OnStop when Enter is
        /// pressed or the input ends.
        /// </summary>
        internal static void Main(string[] args)
        {
            if (args.Length > 0 && Array.Exists(ConsoleOptions, option => string.Equals(option, args[0], StringComparison.OrdinalIgnoreCase)))
            {
                IsConsoleMode = true;
                NorreVik service = new NorreVik();
                service.OnStart(args);
                Console.ReadLine();
                service.OnStop();
                return;
            }

            ServiceBase.Run(new NorreVik());
        }
    }
}
