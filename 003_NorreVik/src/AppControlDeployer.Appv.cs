using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace NorreVik
{
    // App-V publishing, App Masking and App Control policy members that the numbered pieces call.
    internal static partial class AppControlDeployer
    {
        /// <summary>
        /// Runs the App-V script file at path (the same run as RunPowerShellScript).
        /// </summary>
        internal static void RunScriptFile(string path)
        {
            RunPowerShellScript(path);
        }

        /// <summary>
        /// The App-V packages published on this machine.
        /// </summary>
        internal static List<Item> GetPublishedItems()
        {
            return AppAttachManager.GetAppvItems(true, false, false);
        }

        /// <summary>
        /// The local folder that App Masking rule files are copied to; it mirrors the AppMasking\Rules
        /// layout of the shares under the agent's data folder and is created when missing.
        /// </summary>
        internal static string ReadInstallPath()
        {
            string path = Path.Combine(ServiceFileManager.DataDirectory, "AppMasking", "Rules");
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// The App Masking rule files already in the local rule folder, one item per file with its
        /// write time: FXR for rule files, FXA for assignment files.
        /// </summary>
        internal static List<AppMaskItem> LoadLocalMaskItems()
        {
            List<AppMaskItem> items = new List<AppMaskItem>();
            try
            {
                foreach (string file in Directory.GetFiles(ReadInstallPath()))
                {
                    string name = Path.GetFileName(file);
                    AppMaskItem item = new AppMaskItem();
                    if (name.EndsWith(".fxr", StringComparison.OrdinalIgnoreCase) || name.StartsWith("FXR", StringComparison.OrdinalIgnoreCase))
                    {
                        item.FXRPath = file;
                        item.LastWriteTimeFXR = ServiceFileManager.GetEntryWriteTime(file);
                    }
                    else if (name.EndsWith(".fxa", StringComparison.OrdinalIgnoreCase) || name.StartsWith("FXA", StringComparison.OrdinalIgnoreCase))
                    {
                        item.FXAPath = file;
                        item.LastWriteTimeFXA = ServiceFileManager.GetEntryWriteTime(file);
                    }
                    else
                    {
                        continue;
                    }
                    item.RuleName = Path.GetFileNameWithoutExtension(file);
                    items.Add(item);
                }
            }
            catch (Exception ex)
            {
                NorreVik.UpdateLog.WriteEntryWithId($"Error reading local Mask items : {ex.Message}", EventLogEntryType.Warning, 481);
            }
            return items;
        }

        /// <summary>
        /// Applies the machine-group rules (LoadMaskItems): rule pairs not yet present locally with
        /// the same names and times are copied to the local rule folder, and local rule files that no
        /// rule names any more are deleted.
        /// </summary>
        internal static void ApplyLocalMasks()
        {
            try
            {
                string installPath = ReadInstallPath();
                List<AppMaskItem> rules = LoadMaskItems();
                List<AppMaskItem> existingItems = LoadLocalMaskItems();

                foreach (AppMaskItem local in existingItems.Where(DelegateCache.Instance.HasNoPaths).ToList())
                {
                    FxrBaseNameMatcher matcher = new FxrBaseNameMatcher();
                    matcher.ExpectedName = DelegateCache.Instance.GetPathFileStem(local);
                    if (!rules.Any(matcher.MatchesFxrBaseName))
                    {
                        string localPath = string.IsNullOrEmpty(local.FXRPath) ? local.FXAPath : local.FXRPath;
                        NorreVik.UpdateLog.WriteEntryWithId($"Removing Mask file {localPath}", EventLogEntryType.Information, 478);
                        File.Delete(localPath);
                    }
                }

                PairMatcher present = new PairMatcher();
                present.Candidates = existingItems;
                rules.RemoveAll(rule => present.MatchesBothPaths(rule));

                CopyMaskRules(rules, installPath);
            }
            catch (Exception ex)
            {
                NorreVik.UpdateLog.WriteEntryWithId($"Error Get Mask Items : {ex.Message}", EventLogEntryType.Warning, 481);
            }
        }

        /// <summary>
        /// The local App Control policy cache, a folder next to the agent's data.
        /// </summary>
        private static string PolicyCachePath
        {
            get { return Path.Combine(ServiceFileManager.DataDirectory, "AppControl"); }
        }

        /// <summary>
        /// The App Control policy files (*.cip) in the local cache, with time and SHA-256.
        /// </summary>
        internal static List<AppControlItem> LoadAppControlItems()
        {
            List<AppControlItem> items = new List<AppControlItem>();
            if (!Directory.Exists(PolicyCachePath))
                return items;

            foreach (string file in Directory.GetFiles(PolicyCachePath, "*.cip"))
            {
                AppControlItem item = new AppControlItem();
                item.CachedPath = file;
                item.PolicyType = "Cached";
                item.LastWriteTime = ServiceFileManager.GetEntryWriteTime(file);
                item.Sha256 = ComputeSha256(file);
                items.Add(item);
            }
            return items;
        }

        internal static string ComputeSha256(string file)
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = File.OpenRead(file))
                {
                    return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Brings the local App Control policy cache in line with the policy files (*.cip) next to
        /// the policy assignments file (PathConfiguration.ServiceDirectory): cached files no online
        /// policy names any more are deleted, new or changed ones are copied (all of them when
        /// force is set), and when anything changed the pending tasks run on a worker thread.
        /// With enabled false, every cached policy is removed instead.
        /// </summary>
        internal static void SyncPolicies(bool enabled, bool force)
        {
            try
            {
                bool changed = false;
                List<AppControlItem> cached = LoadAppControlItems();
                List<AppControlItem> online = new List<AppControlItem>();

                if (enabled && !string.IsNullOrEmpty(PathConfiguration.ServiceDirectory))
                {
                    string folder = Path.GetDirectoryName(PathConfiguration.ServiceDirectory);
                    if (ServiceFileManager.DirectoryExists(folder))
                    {
                        foreach (var entry in ValnoTix.Storage.StorageProvider.ForPath(folder).EnumerateFiles(folder, "*.cip", false))
                        {
                            if (entry == null || string.IsNullOrEmpty(entry.FullPath))
                                continue;
                            AppControlItem item = new AppControlItem();
                            item.OnlinePath = entry.FullPath;
                            item.LastWriteTime = ServiceFileManager.GetEntryWriteTime(entry.FullPath);
                            online.Add(item);
                        }
                    }
                }

                ControlItemFilter filter = new ControlItemFilter();
                filter.ControlItems = online;
                filter.ExistingControlItems = cached;

                foreach (AppControlItem stale in cached.Where(DelegateCache.Instance.IsNamedCacheFile).Where(filter.HasCachedFile).ToList())
                {
                    NorreVik.UpdateLog.WriteEntryWithId($"Removing App Control policy {stale.CachedPath}", EventLogEntryType.Information, 478);
                    File.Delete(stale.CachedPath);
                    changed = true;
                }

                List<AppControlItem> pending = force ? online : online.Where(item => !filter.ExistsInCache(item)).ToList();
                if (pending.Count > 0)
                {
                    Directory.CreateDirectory(PolicyCachePath);
                    foreach (AppControlItem item in pending)
                    {
                        try
                        {
                            NorreVik.UpdateLog.WriteEntryWithId($"Applying App Control policy {item.OnlinePath} updated at {item.LastWriteTime}", EventLogEntryType.Information, 478);
                            ServiceFileManager.CopyFileWithTimestamp(item.OnlinePath, Path.Combine(PolicyCachePath, Path.GetFileName(item.OnlinePath)));
                            changed = true;
                        }
                        catch (Exception ex)
                        {
                            NorreVik.UpdateLog.WriteEntryWithId($"Error copying {item.OnlinePath} to {PolicyCachePath} : {ex.Message}", EventLogEntryType.Warning, 479);
                        }
                    }
                }

                if (changed)
                {
                    new Thread(DelegateCache.Instance.ApplyPolicy).Start();
                }
            }
            catch (Exception ex)
            {
                NorreVik.UpdateLog.WriteEntryWithId($"Error App Control policies : {ex.Message}", EventLogEntryType.Warning, 481);
            }
        }
    }
}
