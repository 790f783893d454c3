using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DorriTra.Resources.Languages;
using Windows.ApplicationModel;
using Windows.Management.Deployment;
using Environment = System.Environment;

namespace DorriTra
{
    internal sealed partial class AgentWrapper
    {
        // Waits until the modern package is registered for the user and starts its command.
        private void LaunchModernPackage(WrapperOptions selectedPackage)
        {
            Package package = WaitForModernPackage(selectedPackage);

            if (package == null)
            {
                Log.LogInternal(
                    "The package " + (selectedPackage.PackageFullName ?? selectedPackage.PackageName)
                        + " was not registered for " + Environment.UserName
                        + " within " + GetWrapperLaunchWaitSeconds.ToString() + " seconds.",
                    EventLogEntryType.Warning,
                    6
                );
                ReportFailure(Strings.ErrorPackageNotAdded);

                return;
            }

            windowHost.MarkStarting();

            // The command is taken relative to the package's folder; a rooted command stays as it is.
            selectedPackage.CommandPath = Path.Combine(package.InstalledLocation.Path, selectedPackage.Command);
            IconHelper.RunOnStaThread(
                windowHost,
                new Func<IEnumerable<string>>(() => new string[] { selectedPackage.CommandPath }),
                new Func<string>(() => selectedPackage.CommandPath)
            );

            if (StartModernApplication(package, selectedPackage) == false)
            {
                ReportFailure(Strings.ErrorStartFailed);

                return;
            }

            MarkLaunched();
        }

        // Returns the package once it is registered for the user, asking the agent once to register
        // it; null when the launch deadline passes first.
        private Package WaitForModernPackage(WrapperOptions selectedPackage)
        {
            PackageManager packageManager = new PackageManager();
            Package package = FindInstalledPackage(packageManager, selectedPackage);

            if (package == null)
            {
                RegisterPackageRequest(selectedPackage);
                while (package == null && WrapperLaunchWaitElapsed == false)
                {
                    Thread.Sleep(IntegerLookup.Get(11));
                    package = FindInstalledPackage(packageManager, selectedPackage);
                }
            }

            return package;
        }

        // Starts the resolved command in the package's folder with the entry's arguments; false when
        // the command is not there.
        private bool StartModernApplication(Package package, WrapperOptions selectedPackage)
        {
            if (File.Exists(selectedPackage.CommandPath) == false)
            {
                Log.LogInternal(
                    "The application " + selectedPackage.CommandPath + " of the package "
                        + package.Id.FullName + " was not found for " + Environment.UserName + ".",
                    EventLogEntryType.Warning,
                    IntegerLookup.Get(StartFailedEventKey)
                );

                return false;
            }

            Log.LogInternal(
                "Starting " + selectedPackage.CommandPath + " of the package " + package.Id.FullName
                    + " for " + Environment.UserName + " after "
                    + WrapperLaunchElapsedMilliseconds.ToString() + " ms.",
                EventLogEntryType.Information,
                11
            );

            LaunchVisibleApplication(selectedPackage.CommandPath, selectedPackage.Arguments, package.InstalledLocation.Path);

            return true;
        }
    }
}
