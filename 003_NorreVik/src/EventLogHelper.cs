/*
 * Registers a fixed list of event-log sources once per process and keeps a per-source outcome that
 * later lookups and reports read. Initialize runs RegisterSources at most once under syncRoot. It
 * marks the class initialized even when registration throws, so a failed setup is never retried.
 * RegisterSources checks whether the target log already exists, creates or validates each source,
 * and then adjusts a registry value for the log. GetLogName and ReportSetupIssues both call
 * Initialize first, so either can be the first caller. WriteToEventLog is a separate direct writer
 * that does not depend on the registrations.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using Microsoft.Win32;
namespace NorreVik
{
       internal static class EventLogHelper
       {
              internal const string AgentName = "ValnoTix Agent";
              /// <summary>
              /// Every name here gets a registration entry in RegisterSources, and
              /// ReportSetupIssues walks this same array in order.
              /// </summary>
              internal static readonly string[] SourceNames = new string[] { ResourceStringTable.GetString(98546), ResourceStringTable.GetString(101815), ResourceStringTable.GetString(101798), ResourceStringTable.GetString(101795), ResourceStringTable.GetString(101787), ResourceStringTable.GetString(101694), ResourceStringTable.GetString(101674), ResourceStringTable.GetString(101622) };
              internal const int DefaultEventId = 50046;
              private static readonly object syncRoot = new object();
              /// <summary>
              /// Keys ignore case, so GetLogName finds a registration however the caller
              /// capitalises the source name.
              /// </summary>
              private static readonly Dictionary<string, SourceRegistration> registrations = new Dictionary<string, SourceRegistration>(StringComparer.OrdinalIgnoreCase);
              private static bool initialized;
              /// <summary>
              /// Holds only one message: if RegisterSources sets it and a later exception reaches
              /// Initialize's catch, the later message replaces the earlier one.
              /// </summary>
              private static string initError;
              internal static void Initialize()
              {
                     lock (syncRoot)
                     {
                            if (initialized)
                                   return;
                            try
                            {
                                   RegisterSources();
                            }

                            catch (Exception ex)
                            {
                                   initError = ex.Message;
                            }

                            finally
                            {
                                   // Set in finally so an exception still counts as done; later
                                   // calls return at once and rely on initError for the outcome.
                                   initialized = true;
                            }
                     }
              }

              private static void RegisterSources()
              {
                     bool logExists;
                     try
                     {
                            // When the existence check itself throws, the log is treated as absent
                            // and the message is kept for ReportSetupIssues.
                            logExists = EventLog.Exists(ResourceStringTable.GetString(82614));
                     }

                     catch (Exception ex)
                     {
                            logExists = false;
                            initError = ex.Message;
                     }

                     bool created = false;
                     string[] array = SourceNames;
                     for (int index = 0; index < array.Length; index++)
                     {
                            string text = array[index];
                            // The created flag is shared across all iterations, so it ends true if
                            // any one source was newly created.
                            registrations[text] = RegisterSource(text, ref created);
                     }

                     // Only pauses when this run created a source and the log did not exist
                     // before, so UpdateLogSettings is reached after the new log has had time to
                     // appear. If its registry key is still missing, that method does nothing.
                     if (created && !logExists)
                            Thread.Sleep(ConstantTable.e(124));
                     UpdateLogSettings(logExists);
              }

              /// <summary>
              /// Returns Ready when the source is newly created under the expected log or already
              /// maps to it. Returns Failed when it maps to a different log or any call throws;
              /// created is set only on the creation path.
              /// </summary>
              private static SourceRegistration RegisterSource(string sourceName, ref bool created)
              {
                     SourceRegistration result;
                     try
                     {
                            if (!EventLog.SourceExists(sourceName))
                            {
                                   EventLog.CreateEventSource(sourceName, ResourceStringTable.GetString(111005));
                                   created = true;
                                   return result = new SourceRegistration
                                   {
                                          Status = SourceStatus.Ready
                                   };
                            }

                            string text = "";
                            try
                            {
                                   // A failed lookup leaves text empty, and an empty result is
                                   // treated as Ready below rather than as a conflict.
                                   text = EventLog.LogNameFromSourceName(sourceName, ResourceStringTable.GetString(111009));
                            }

                            catch
                            {
                            }

                            if (string.IsNullOrEmpty(text) || string.Equals(text, ResourceStringTable.GetString(111005), StringComparison.OrdinalIgnoreCase))
                                   return result = new SourceRegistration
                                   {
                                          Status = SourceStatus.Ready
                                   };

                            // The source exists but belongs to another log; Detail embeds that
                            // log's name for the setup report.
                            return result = new SourceRegistration
                            {
                                   Status = SourceStatus.Failed,
                                   Detail = ResourceStringTable.GetString(110897) + text + ResourceStringTable.GetString(110766)
                            };
                     }

                     catch (Exception ex)
                     {
                            result = new SourceRegistration
                            {
                                   Status = SourceStatus.Failed,
                                   Detail = ResourceStringTable.GetString(110760) + ex.Message
                            };
                     }

                     return result;
              }

              private static void UpdateLogSettings(bool logExisted)
              {
                     try
                     {
                            string text = ResourceStringTable.GetString(111567);
                            // Opened writable under HKLM; a missing key yields null and the value
                            // is left untouched.
                            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(text, true))
                            {
                                   // For a log that already existed the value is written only if
                                   // absent, so an existing setting is kept; a newly created log
                                   // always gets it.
                                   if (registryKey != null && (!logExisted || registryKey.GetValue(ResourceStringTable.GetString(111484)) == null))
                                          registryKey.SetValue(ResourceStringTable.GetString(111484), ConstantTable.e(761), RegistryValueKind.DWord);
                            }
                     }

                     catch
                     {
                     }
              }

              /// <summary>
              /// Answers the Source name ThrottledEventLog should use: a fixed fallback name when
              /// this source's registration failed, otherwise the name passed in, including names
              /// not in SourceNames.
              /// </summary>
              internal static string GetLogName(string sourceName)
              {
                     Initialize();
                     lock (syncRoot)
                     {
                            if (registrations.TryGetValue(sourceName, out var value) && value.Status == SourceStatus.Failed)
                                   return ResourceStringTable.GetString(111441);
                     }

                     return sourceName;
              }

              /// <summary>
              /// Emits one warning for a setup error plus one per failed source, each through
              /// MainLog. Messages are collected under syncRoot and written after the lock is
              /// released, so the writes never run while holding it.
              /// </summary>
              internal static void ReportSetupIssues()
              {
                     try
                     {
                            Initialize();
                            List<string> list = new List<string>();
                            lock (syncRoot)
                            {
                                   if (!string.IsNullOrEmpty(initError))
                                          list.Add(ResourceStringTable.GetString(111303) + initError + ResourceStringTable.GetString(111241) + AgentLogger.LogFilePath + ResourceStringTable.GetString(111178));
                                   string[] array = SourceNames;
                                   for (int index = 0; index < array.Length; index++)
                                   {
                                          string text = array[index];
                                          if (registrations.TryGetValue(text, out var value) && value.Status == SourceStatus.Failed)
                                                 list.Add(ResourceStringTable.GetString(111172) + text + ResourceStringTable.GetString(111159) + value.Detail + ResourceStringTable.GetString(112124));
                                   }
                            }

                            foreach (string item in list)
                                   NorreVik.MainLog.WriteEntryWithId(item, EventLogEntryType.Warning, ConstantTable.e(762));
                     }

                     catch
                     {
                     }
              }

              /// <summary>
              /// Writes straight to a fixed log and source without consulting the registrations;
              /// any failure is silently dropped, so this is a best-effort last channel.
              /// </summary>
              internal static void WriteToEventLog(string message, EventLogEntryType type, int eventId)
              {
                     try
                     {
                            using (EventLog eventLog = new EventLog(ResourceStringTable.GetString(98652)))
                            {
                                   eventLog.Source = ResourceStringTable.GetString(98603);
                                   eventLog.WriteEntry(message, type, eventId);
                            }
                     }

                     catch
                     {
                     }
              }
              /// <summary>
              /// Detail is filled only for Failed entries; Ready entries leave it null.
              /// </summary>
              private sealed class SourceRegistration
              {
                     public SourceStatus Status;
                     public string Detail;
              }

              private enum SourceStatus
              {
                     Ready,
                     Failed
              }
       }
}
