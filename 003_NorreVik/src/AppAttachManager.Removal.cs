using System.Collections.Generic;
using System.Diagnostics;

namespace NorreVik
{
    internal static partial class AppAttachManager
    {
        private static readonly object RemovalLock = new object();

        /// <summary>
        /// Removes the packages that RemoveUnusedPackages found unused, one removal pass at a
        /// time. Each package is claimed through RemovePackageIfPresent; waitForStaging waits for
        /// a claim held elsewhere instead of skipping the package.
        /// </summary>
        internal static void RunLocked(List<string> packages, bool waitForStaging)
        {
            lock (RemovalLock)
            {
                foreach (string package in packages)
                {
                    if (!global::NorreVik.AppControlDeployer.RemovePackageIfPresent(package, false, waitForStaging))
                        NorreVik.ClientLog.WriteEntry(package + ": not removed.", EventLogEntryType.Warning);
                }
            }
        }
    }
}
