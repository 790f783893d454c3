using System;
using System.Diagnostics;

namespace NorreVik
{
    // The stage checks of one App-V record (ProcessAppvItem, .3). Their bodies are the closure
    // classes FileCheckState and CopyState (.10); these methods set them up and read their flags.
    internal static partial class AppAttachManager
    {
        /// <summary>
        /// Probes the stage status of the package (packageId) and version (versionId).
        /// isKnown: the component status is Ok; isCached: the provisioning status is Ok; isCurrent:
        /// the locally cached manifest was written no earlier than the start of process processId
        /// (always true when that process cannot be read).
        /// </summary>
        private static void CheckFileState(int processId, string packageId, string versionId, out bool isKnown, out bool isCurrent, out bool isCached)
        {
            FileCheckState state = new FileCheckState();
            state.ScriptDirectory = packageId;
            state.FileName = versionId;
            state.lastModified = DateTime.MinValue;
            if (processId > 0)
            {
                try
                {
                    using (Process process = Process.GetProcessById(processId))
                    {
                        state.lastModified = process.StartTime.ToUniversalTime();
                    }
                }
                catch
                {
                }
            }
            state.Probe();
            isKnown = state.isInstalled;
            isCached = state.hasValidState;
            isCurrent = !state.needsUpdate;
        }

        /// <summary>
        /// Copies the package file at installPath into the local stage folder of packageId and
        /// versionId unless an identical copy is already staged. True when a copy was made.
        /// </summary>
        private static bool CopyFileWithState(string category, string packageId, string versionId, string installPath, int processId)
        {
            CopyState state = new CopyState();
            state.ScriptRoot = packageId;
            state.Name = versionId;
            state.FileSuffix = packageId;
            state.PackageVersion = versionId;
            state.DownloadUrl = installPath;
            state.hasFailed = true;
            state.Install();
            return state.hasFailed;
        }
    }
}
