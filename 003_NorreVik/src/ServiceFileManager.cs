using System;
using System.Diagnostics;
using System.IO;
using ValnoTix.Storage;

namespace NorreVik
{
    /// <summary>
    /// The agent's own files and folders, and existence checks that work on local, UNC and Azure
    /// paths alike. The checks never throw: an unreachable path counts as missing.
    /// </summary>
    internal static class ServiceFileManager
    {
        /// <summary>
        /// Ends with a separator, so file and folder names can be appended directly.
        /// </summary>
        internal static readonly string DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValnoTix") + Path.DirectorySeparatorChar;

        internal static readonly string TempDirectory = Path.Combine(DataDirectory, "Temp");

        /// <summary>
        /// The shared package configuration as last copied from the launcher path.
        /// </summary>
        internal static readonly string SharedFilePath = Path.Combine(DataDirectory, "SharedConfig.xml");

        /// <summary>
        /// Local copies of the user-state roaming rules and key file (SettingsSync.PrepareStorageDirectory).
        /// </summary>
        internal static readonly string CacheFilePath = Path.Combine(DataDirectory, ConfigPaths.UserStateRoamingRulesFileName);

        internal static readonly string ConfigCopyPath = Path.Combine(DataDirectory, ConfigPaths.UserStateKeyFileName);

        /// <summary>
        /// The agent's settings file, shipped beside the executable.
        /// </summary>
        internal static readonly string ConfigFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NorreVik.settings.xml");

        internal static void EnsureDataDirectories()
        {
            try
            {
                Directory.CreateDirectory(DataDirectory);
                Directory.CreateDirectory(TempDirectory);
            }
            catch (Exception ex)
            {
                NorreVik.MainLog.WriteEntry(DataDirectory + ": " + ex.Message, EventLogEntryType.Warning);
            }
        }

        internal static bool DirectoryExists(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            return StorageDiagnostics.TryDirectoryExists(path, out _);
        }

        internal static bool FileExists2(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            try
            {
                return StorageProvider.ForPath(path).FileExists(path);
            }
            catch
            {
                return false;
            }
        }
    }
}
