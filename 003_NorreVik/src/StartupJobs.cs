using System;

namespace NorreVik
{
    // The jobs that TryStartService, RunMonitorLoop and OnStop call behind the licence check. What
    // they do is not in the tree yet: each one says so when called, and its area issue writes it.

    internal static partial class SystemConfigurator
    {
        internal static void LoadConfiguration()
        {
            throw new NotImplementedException(nameof(SystemConfigurator) + "." + nameof(LoadConfiguration));
        }

        internal static void RunBootstrapScript()
        {
            throw new NotImplementedException(nameof(SystemConfigurator) + "." + nameof(RunBootstrapScript));
        }

        internal static void RepairServices()
        {
            throw new NotImplementedException(nameof(SystemConfigurator) + "." + nameof(RepairServices));
        }
    }

    internal static partial class ServiceBootstrap
    {
        internal static void Initialize()
        {
            throw new NotImplementedException(nameof(ServiceBootstrap) + "." + nameof(Initialize));
        }
    }

    internal static partial class ServiceJobs
    {
        internal static string ReadConfigFile()
        {
            throw new NotImplementedException(nameof(ServiceJobs) + "." + nameof(ReadConfigFile));
        }

        internal static void EnableRegistryFlag()
        {
            throw new NotImplementedException(nameof(ServiceJobs) + "." + nameof(EnableRegistryFlag));
        }

        internal static void DisableRegistryFlag()
        {
            throw new NotImplementedException(nameof(ServiceJobs) + "." + nameof(DisableRegistryFlag));
        }

        internal static void PurgeAppvDirectory()
        {
            throw new NotImplementedException(nameof(ServiceJobs) + "." + nameof(PurgeAppvDirectory));
        }

        internal static void RemoveMsixPackages()
        {
            throw new NotImplementedException(nameof(ServiceJobs) + "." + nameof(RemoveMsixPackages));
        }
    }

    internal static partial class ProcessMonitor
    {
        internal static void Start()
        {
            throw new NotImplementedException(nameof(ProcessMonitor) + "." + nameof(Start));
        }

        internal static void Stop()
        {
            throw new NotImplementedException(nameof(ProcessMonitor) + "." + nameof(Stop));
        }
    }
}
