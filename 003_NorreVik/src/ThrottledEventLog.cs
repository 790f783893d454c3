/*
 * Wraps one event-log writer that falls back to the agent's file log and throttles retries after a
 * failure. WriteEntryWithId truncates the text and hands it to TryWrite, which runs under the
 * instance lock. After a failure TryWrite rejects writes without touching the event log until a
 * cooldown passes. On rejection the text goes to the file log and ReportFailure emits one error
 * report per failure streak, guarded by a static flag shared by all instances. The first
 * successful write after a failure clears the streak state and logs a recovery notice.
 */
using System;
using System.Diagnostics;
using System.Threading;
namespace NorreVik
{
       internal sealed class ThrottledEventLog
       {
              internal const int ThrottleEventId = 60009;
              internal const int ErrorEventId = 20015;
              /// <summary>
              /// Static, so once any instance reports a failure, no instance reports another until
              /// some instance recovers and clears it.
              /// </summary>
              private static int failureReported;
              private readonly string logName;
              private readonly string sourceName;
              private readonly object syncRoot = new object();
              /// <summary>
              /// Created lazily on the first real write attempt and discarded after any write
              /// error, so the next attempt rebuilds it with a fresh GetLogName lookup.
              /// </summary>
              private EventLog eventLog;
              /// <summary>
              /// DateTime.MinValue means no failure is in progress; TryWrite uses this to detect a
              /// failing streak.
              /// </summary>
              private DateTime lastFailureUtc = DateTime.MinValue;
              private DateTime firstFailureUtc = DateTime.MinValue;
              private string lastError;
              public ThrottledEventLog(string logName, string sourceName)
              {
                     this.logName = logName;
                     this.sourceName = sourceName;
              }

              public string LogName => sourceName;

              public void WriteEntry(string message, EventLogEntryType type)
              {
                     // Event id 0 is used for plain entries.
                     WriteEntryWithId(message, type, 0);
              }

              public void WriteEntryWithId(string message, EventLogEntryType type, int eventId)
              {
                     try
                     {
                            string truncated = Truncate(message);
                            if (!TryWrite(truncated, type, eventId, out var ex, out var recovered, out var failedSince))
                            {
                                   // A rejected entry always reaches the file log, even when file
                                   // logging is otherwise disabled.
                                   AgentLogger.WriteLogEntry(sourceName, type, eventId, truncated);
                                   ReportFailure(ex);
                                   return;
                            }

                            // After a successful event-log write, the file copy is written only
                            // when file logging is enabled.
                            if (AgentLogger.IsFileLoggingEnabled)
                                   AgentLogger.WriteLogEntry(sourceName, type, eventId, truncated);
                            // Runs outside TryWrite's lock; ReportRecovery takes the lock itself
                            // for its event-log write.
                            if (recovered)
                                   ReportRecovery(failedSince);
                     }

                     catch
                     {
                     }
              }

              private bool TryWrite(string message, EventLogEntryType type, int eventId, out Exception error, out bool recovered, out DateTime failedSince)
              {
                     error = null;
                     failedSince = DateTime.MinValue;
                     recovered = false;
                     lock (syncRoot)
                     {
                            DateTime utcNow = DateTime.UtcNow;
                            bool wasFailing = lastFailureUtc != DateTime.MinValue;
                            // Within the cooldown after the last real failure, the write fails
                            // fast with the previous error text. A fast fail does not move
                            // lastFailureUtc, so the next real attempt comes one cooldown after
                            // the last genuine failure, not after the last call.
                            if (wasFailing && (utcNow - lastFailureUtc).TotalMilliseconds < ConstantTable.h(4))
                            {
                                   error = new InvalidOperationException(lastError ?? ResourceStringTable.GetString(83984));
                                   return false;
                            }

                            try
                            {
                                   if (eventLog == null)
                                   {
                                          string source = EventLogHelper.GetLogName(sourceName);
                                          eventLog = new EventLog(logName)
                                          {
                                                 Source = source
                                          };
                                   }

                                   eventLog.WriteEntry(message, type, eventId);
                                   // A success that ends a streak returns its start time for the
                                   // recovery notice and resets every failure field, including the
                                   // shared report flag.
                                   if (wasFailing)
                                   {
                                          recovered = true;
                                          failedSince = firstFailureUtc;
                                          lastFailureUtc = DateTime.MinValue;
                                          firstFailureUtc = DateTime.MinValue;
                                          lastError = null;
                                          Interlocked.Exchange(ref failureReported, 0);
                                   }

                                   return true;
                            }

                            catch (Exception ex)
                            {
                                   error = ex;
                                   lastError = ex.Message;
                                   // Only the first failure of a streak fixes its start time;
                                   // later failures just advance lastFailureUtc.
                                   if (!wasFailing)
                                          firstFailureUtc = utcNow;
                                   lastFailureUtc = utcNow;
                                   try
                                   {
                                          eventLog?.Dispose();
                                   }

                                   catch
                                   {
                                   }

                                   // Cleared even when Dispose throws, so the next attempt
                                   // recreates the writer.
                                   eventLog = null;
                                   return false;
                            }
                     }
              }

              private void ReportFailure(Exception error)
              {
                     // Only the caller that flips the flag from 0 to 1 reports; concurrent or
                     // later failures in the same streak return here.
                     if (Interlocked.CompareExchange(ref failureReported, 1, 0) != 0)
                            return;
                     string reason = error == null ? ResourceStringTable.GetString(85604) : error.GetType().Name + ResourceStringTable.GetString(85872) + error.Message;
                     string report = ResourceStringTable.GetString(85593) + logName + ResourceStringTable.GetString(85547) + sourceName + ResourceStringTable.GetString(85521) + AgentLogger.LogFilePath + ResourceStringTable.GetString(111085) + ConstantTable.e(35).ToString() + ResourceStringTable.GetString(111029) + reason;
                     // Goes to both the file log and the helper's direct event-log channel, since
                     // this instance's own writer has just failed.
                     AgentLogger.WriteLogEntry(sourceName, EventLogEntryType.Error, ConstantTable.e(763), report);
                     EventLogHelper.WriteToEventLog(report, EventLogEntryType.Error, ConstantTable.e(763));
              }
              private void ReportRecovery(DateTime failedSince)
              {
                     string report = ResourceStringTable.GetString(111407) + logName + ResourceStringTable.GetString(111399) + sourceName + ResourceStringTable.GetString(111355) + failedSince.ToLocalTime().ToString() + ResourceStringTable.GetString(111334) + DateTime.Now.ToString() + ResourceStringTable.GetString(111324) + AgentLogger.LogFilePath + ResourceStringTable.GetString(111247);
                     AgentLogger.WriteLogEntry(sourceName, EventLogEntryType.Information, ConstantTable.e(764), report);
                     lock (syncRoot)
                     {
                            try
                            {
                                   // Uses the writer that just succeeded; errors are swallowed and
                                   // do not start a new failure streak or cooldown.
                                   eventLog?.WriteEntry(report, EventLogEntryType.Information, ConstantTable.e(764));
                            }

                            catch
                            {
                            }
                     }
              }
              /// <summary>
              /// Null becomes an empty string; text longer than the limit is cut to exactly that
              /// many characters and a marker suffix is appended, so the result can exceed the
              /// limit by the suffix length.
              /// </summary>
              private static string Truncate(string message)
              {
                     if (message == null)
                            return "";
                     if (message.Length > ConstantTable.e(765))
                            return message.Substring(0, ConstantTable.e(765)) + ResourceStringTable.GetString(111131);
                     return message;
              }
       }
}
