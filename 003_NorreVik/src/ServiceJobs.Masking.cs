using System;
using System.Diagnostics;
using System.IO;

namespace NorreVik
{
    internal static partial class ServiceJobs
    {
        /// <summary>
        /// Before the share-based App Masking sync: deletes the machine-group rule files (*.fxr,
        /// *.fxa) that ApplyLocalMasks left in the local rule folder, so only the share rules apply.
        /// </summary>
        internal static void CleanupMaskFiles()
        {
            try
            {
                foreach (string file in Directory.GetFiles(AppControlDeployer.ReadInstallPath()))
                {
                    string extension = Path.GetExtension(file);
                    if (extension.Equals(".fxr", StringComparison.OrdinalIgnoreCase) || extension.Equals(".fxa", StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(file);
                    }
                }
            }
            catch (Exception ex)
            {
                NorreVik.UpdateLog.WriteEntryWithId($"Error cleaning Mask files : {ex.Message}", EventLogEntryType.Warning, 481);
            }
        }
    }
}
