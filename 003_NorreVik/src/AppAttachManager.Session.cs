using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using ValnoTix.Storage;

namespace NorreVik
{
    internal static partial class AppAttachManager
    {
        /// <summary>
        /// Loads the package records from the rules file, found on the shared lists like any other
        /// relative path, or else in the data directory. On success they replace both the known
        /// records and the queue matched against each user's groups; on failure both keep their
        /// earlier contents.
        /// </summary>
        internal static bool TryLoadRules(string fileName)
        {
            string path = ResolveInstallPath(fileName, Path.Combine(ServiceFileManager.DataDirectory, fileName));
            try
            {
                IStorageProvider provider = StorageProvider.ForPath(path);
                if (!provider.FileExists(path))
                {
                    NorreVik.MainLog.WriteEntryWithId("Package rules not found: " + path, EventLogEntryType.Warning, ConstantTable.e(1112));
                    return false;
                }
                List<SessionRecord> records;
                using (StreamReader reader = new StreamReader(provider.OpenRead(path)))
                {
                    records = JsonConvert.DeserializeObject<List<SessionRecord>>(reader.ReadToEnd()) ?? new List<SessionRecord>();
                }
                SessionState.Records = records;
                PendingState.Queue = records.ToList();
                return true;
            }
            catch (Exception ex)
            {
                NorreVik.MainLog.WriteEntryWithId("Unable to load package rules " + path + ": " + ex.Message, EventLogEntryType.Warning, ConstantTable.e(1112));
                return false;
            }
        }

        /// <summary>
        /// The logon and unlock work for one user: identity, groups, the user's records, the App-V
        /// records through PackageSyncJob, the MSIX records through GroupWorker, the user's
        /// settings and deployment steps, the App Control policies, and last the removal of records
        /// no longer assigned.
        /// The session id is released at the end, so a later logon in the same session can run.
        /// </summary>
        internal static void ProcessUserSession(string userName, int sessionId, bool isDeferred, bool isFirstPass, bool writeLog, bool isPending, bool isSilent)
        {
            try
            {
                if (writeLog)
                {
                    Directory.CreateDirectory(AgentLogger.LogDirectory);
                    LogWriters.GetOrAdd(userName.ToLower(), key => new LogWriter(Path.Combine(AgentLogger.LogDirectory, key.Replace('\\', '_') + ".log")));
                }
                ActivityLog activity = CachedValues.GetOrAdd(userName, name => new ActivityLog(name));

                SessionRequest request = GetGroupsWithFallback(sessionId, userName);
                List<ManifestSettings> groups = LoadGroupMembership(sessionId, userName).Item2;
                if (!DomainManager.IsComputerInDomain())
                {
                    MergeGroups(groups, ReadGroupList(sessionId, userName));
                }
                List<SessionRecord> records = FilterPackagesForReport(userName, groups);
                List<Item> installed = GetInstalledPackages(sessionId, userName, request.Host, true, true, false, false);

                PackageWorkQueue queue = new PackageWorkQueue
                {
                    PolicyContext = request,
                    Assignments = new List<UserSettingAssignment>(),
                    InstalledItems = installed,
                    PendingItems = records,
                    DeferredState = new DeferredAction { IsDeferred = isDeferred, TargetName = userName, Attempts = sessionId, IsFirstPass = isFirstPass, IsSilent = isSilent },
                };
                queue.DeferredItems = records.Where(queue.ShouldInstall).ToList();

                // Known records that are no longer the user's but are still installed for the
                // user are the ones to remove.
                PackageSyncJob job = new PackageSyncJob
                {
                    ActiveRecords = records.Where(DelegateCache.Instance.HasStatusOther).ToList(),
                    PendingRecords = records.Where(DelegateCache.Instance.HasStatusThird).ToList(),
                    ObsoleteRecords = SessionState.Records.Except(records).Where(record => !queue.HasInstalledMatch(record)).ToList(),
                    InstalledItems = installed,
                    Filters = new ItemLookup { Records = records, Context = queue },
                };
                job.Execute();

                GroupWorker worker = new GroupWorker
                {
                    Log = activity,
                    State = new PackageState { Message = userName, Code = sessionId, IsPending = isPending, IsEnabled = writeLog },
                };
                foreach (SessionRecord record in records)
                {
                    worker.Run(record);
                }

                queue.ProcessQueue();
                queue.FlushDeferred();
                queue.DeferredState.Invoke();
                job.ExecuteCleanup();
            }
            catch (Exception ex)
            {
                NorreVik.MainLog.WriteEntryWithId("Processing session " + sessionId.ToString() + " of " + userName + " failed: " + ex.Message, EventLogEntryType.Error, ConstantTable.e(701));
            }
            finally
            {
                lock (NorreVik.ActiveSessionIds)
                {
                    NorreVik.ActiveSessionIds.Remove(sessionId);
                }
            }
        }
    }
}
