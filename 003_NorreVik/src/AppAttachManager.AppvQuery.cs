/*
 * Gathers package records from two sources and reports each set to the main log. GetAppvItems runs
 * two PowerShell scripts in one instance. It turns each returned object whose checked member
 * equals a fixed literal into an Item tagged "APPV". GetFilteredEntries narrows
 * SessionState.Records with a cached predicate and drops duplicates when Settings2.IsPinned is
 * set. It then logs either a full summary or just a count. Both methods log their own failures
 * under fixed event ids and return whatever list they hold, rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace NorreVik
{
    internal static partial class AppAttachManager
    {
        /// <summary>
        /// Builds Items from the objects the two scripts return; with queryClient false no script
        /// runs and the returned list is empty.
        /// </summary>
        internal static List<Item> GetAppvItems(bool queryClient, bool secondOption, bool thirdOption)
        {
            // Created before the try so the outer catch can return the items gathered before a
            // failure.
            List<Item> appVItems = new List<Item>();
            try
            {

                // The start entry (id 1139) is written only when SuppressLogs is true and a query
                // is actually going to run.
                if (NorreVik.SuppressLogs)
                {
                    if (queryClient)
                    {
                        NorreVik.MainLog.WriteEntryWithId("\u0044\u0065\u0074\u0065\u0072\u006d\u0069\u006e\u0069\u006e\u0067\u0020\u0041\u0070\u0070\u0056\u0020\u0064\u0061\u0074\u0061\u002e\u002e\u002e", System.Diagnostics.EventLogEntryType.Warning, 1139);
                    }
                }
                // One PowerShell instance serves both scripts and is disposed before the summary
                // is built.
                using (var ps = PowerShell.Create())
                {
                    if (queryClient)
                    {
                        try
                        {
                            // Clearing before each AddScript keeps the first script out of the
                            // second pipeline; without it the second Invoke would run both
                            // commands chained.
                            ps.Commands.Clear();
                            ps.AddScript("\u0047\u0065\u0074\u002d\u0041\u0070\u0070\u0056\u0043\u006c\u0069\u0065\u006e\u0074\u0050\u0061\u0063\u006b\u0061\u0067\u0065\u0020\u002d\u0050\u0075\u0062\u006c\u0069\u0073\u0068\u0065\u0064\u004f\u006e\u006c\u0079 \u0007\x0069\u0072\x0074\u0075\u0061\u006c");
                            Collection<PSObject> appVItemInfo = ps.Invoke();

                            // An empty result collection skips the loop and adds nothing.
                            if (appVItemInfo.Count > 0)
                            {
                                foreach (var item in appVItemInfo)
                                {
                                    try
                                    {
                                        // A member looked up by name and read through
                                        // Value.ToString() throws when the member or its value is
                                        // missing. The per-item catch logs that (id 1140) and
                                        // moves on, so one malformed object drops only itself.
                                        if (item.Members["\u0050\u0075\u0062\u006c\u0069\u0073\u0068\u0069\u006e\u0067\u0053\u0074\u0061\u0074\u0065"].Value.ToString() == "\u0050\u0075\u0062\u006c\u0069\u0073\u0068\u0065\u0064")
                                        {
                                            // Items from this first script carry a version field,
                                            // and their type field holds a fixed literal that
                                            // marks which script produced them.
                                            var result = new Item
                                            {
                                                AppvItemName = item.Members["\u0044\u0069\u0073\u0070\u006c\u0061\u0079\u004e\u0061\u006d\u0065"].Value.ToString(),
                                                AppvItemId = item.Members["\u0050\u0072\u006f\u0064\u0075\u0063\u0074\u0049\u0044"].Value.ToString(),
                                                AppvItemType = "\u0076\u0069\u0072\u0074\u0075\u0061\u006c",
                                                AppvItemVersion = item.Members["\u0050\u0075\u0062\u006c\u0069\u0073\u0068\u0065\u0064\u0056\u0065\u0072\u0073\u0069\u006f\u006e"].Value.ToString(),
                                                AppvItemVersionId = item.Members["\u0056\u0065\u0072\u0073\u0069\u006f\u006e\u0049\u0044"].Value.ToString(),
                                                Typeis = "APPV"
                                            };
                                            appVItems.Add(result);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        NorreVik.MainLog.WriteEntryWithId($"\u0045\u0072\x0072\x006f\u0072\x0020\u0065\x006e\u0075\x006d\x0065\x0072\x0061\u0074\x0069\x006e\u0067\x0020\x0056\u0069\x0072\x0074\u0075\x0061\u006c\x0020\x0070\x0061\u0063\x006b\x0061\x0067\x0065\x0073\x003a\x0020{e.Message}", System.Diagnostics.EventLogEntryType.Warning, 1140);
                                    }
                                }
                            }
                            ps.Commands.Clear();
                            // The second script's objects are mapped the same way but with a
                            // different type literal and without AppvItemVersion, so that field
                            // stays unset for these items.
                            ps.AddScript("\u0047\u0065\u0074\u002d\u0041\u0070\u0070\u0056\u0043\u006c\u0069\u0065\u006e\u0074\u0050\u0061\u0063\u006b\u0061\u0067\u0065\u0020\u002d\u0050\u0075\u0062\u006c\u0069\u0073\u0068\u0065\u0064\u004f\u006e\u006c\u0079");
                            Collection<PSObject> appObjectInfo = ps.Invoke();
                            if (appObjectInfo.Count > 0)
                            {
                                foreach (var item in appObjectInfo)
                                {
                                    try
                                    {
                                        if (item.Members["\u0050\u0075\u0062\u006c\u0069\u0073\u0068\u0069\u006e\u0067\u0053\u0074\u0061\u0074\u0065"].Value.ToString() == "\u0050\u0075\u0062\u006c\u0069\u0073\u0068\u0065\u0064")
                                        {
                                            var result = new Item
                                            {
                                                AppvItemName = item.Members["\u0044\u0069\u0073\u0070\u006c\u0061\u0079\u004e\u0061\u006d\u0065"].Value.ToString(),
                                                AppvItemId = item.Members["\u0050\u0072\u006f\u0064\u0075\u0063\u0074\u0049\u0044"].Value.ToString(),
                                                AppvItemType = "\u004e\u006f\u006e\u0056\u0069\u0072\u0074\u0075\u0061\u006c",
                                                AppvItemVersionId = item.Members["\u0056\u0065\u0072\u0073\u0069\u006f\u006e\u0049\u0044"].Value.ToString(),
                                                Typeis = "APPV"
                                            };
                                            appVItems.Add(result);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        NorreVik.MainLog.WriteEntryWithId("\u0045\u0072\u0072\x006f\u0072\u0020\u0040\u0065\x006e\x0075\x006d\x0065\u0072\u0061\x0074\x0069\u006e\u0067\u0020\x4e6f\x6e\u0056\u0069\x0072\x0074\x0075\x0061\u006c\u0020\x0070\x0061\u0063\u006b\u0061\u0067\x0065\x0073\u003a\x0020" + e.Message, System.Diagnostics.EventLogEntryType.Warning, 1140);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Reached when either Invoke throws or something outside the per-item
                            // handlers fails. Items already added from the first script stay in
                            // the list.
                            NorreVik.MainLog.WriteEntryWithId("\u0045\u0072\u006f\u0072\u0060\u0020\u0040\u0045\x006e\u0075\x006d\u0065\x0072\u0061\x0074\u0065\x0020\x0041\x0070\x0070\u0056\u0020\x0043\x006c\x0069\x0065\x006e\u0074\x0020\x0050\x0061\x0063\u006b\x0061\u0067\x0065\x0073\x003a\x0020" + e.Message, System.Diagnostics.EventLogEntryType.Warning, 1140);
                        }
                    }
                }
                // The summary is built only when SuppressLogs is true, matching the start entry
                // above.
                if (NorreVik.SuppressLogs)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("\u004d\u006f\u0075\x006e\x0074\x0020\ufeff\u055c\x0076\ua603\x0020\x41\u0070\x0070\u0056").AppendLine();
                    if (appVItems.Count > 0)
                    {
                        foreach (var package in appVItems)
                        {
                            try
                            {
                                // Every item added above sets Typeis to "APPV", so each one
                                // contributes a line.
                                if (package.Typeis == "APPV")
                                {
                                    sb.Append("\x56\x69\u0072\u0074\u0075\u0061\u006c\x20\x50\x61\x63\u006b\u0061\u0067\u0065: " + package.AppvItemType + "\u005c\u0020\u004e\u0061\u006d\x0065\u003a\u0020" + package.AppvItemName + "\x5c\u0020\u0056\x65\u0072\u0073\x0069\x6f\u006e\x3a\u0020" + package.AppvItemVersion).AppendLine();
                                }
                            }
                            catch (Exception e)
                            {
                                // A failure while formatting one item becomes an error line in the
                                // summary instead of aborting the whole summary.
                                sb.Append("\u0045\u0072\x72\u006f\u0072\u003a\u0020" + e.Message).AppendLine();
                            }
                        }
                    }
                    else
                    {
                        sb.Append("\x4e\x6f\u0020\x50\u0072\u006f\u0070\u0065\x72\u006c\u0079\u0020\x4d\x6f\x75\u006e\x74\u0065\x64\x20\x70\u0072\x6f\u0064\x75\x63\u0074\x73").AppendLine();
                    }
                    // Keeps the event short: the full text is logged only at 128 characters or
                    // fewer. Otherwise only the item count goes out, e.g. five items give a
                    // message built around "5".
                    if (sb.ToString().Length <= 128)
                    {
                        NorreVik.MainLog.WriteEntryWithId("\x4d\u006f\x75\u006e\u0074\u0065\u0064\u0020\x41\u0070\x70\u0056\u0020\x64\u0061\u0074\x61\x3a\u0020" + sb.ToString(), System.Diagnostics.EventLogEntryType.Warning, 1141);
                    }
                    else
                    {
                        NorreVik.MainLog.WriteEntryWithId("\u004d\x6f\x75\u006e\x74\x65\u0064 \u0041\u0070\u0070\x56\x20\u0064\x61\x74\u0061\x3a\u0020" + appVItems.Count.ToString() + "\u0020\u0070\u0072\u006f\x64\u0075\u0063\u0074\x28\x29" + "\u000d", System.Diagnostics.EventLogEntryType.Warning, 1141);
                    }
                }
                // Success path; the catch below returns the same list object with whatever it held
                // when the failure happened.
                return appVItems;
            }
            catch (Exception e)
            {
                // Any failure not caught inside lands here, including one while building the
                // summary, and the partial list is still returned.
                string errorMessage = "\x55\x6e\x65\x78\x70\x65\x63\u0074\x65\u0064\x20\u0065\x72\u0072\u006f\u0072\x20\x69\x6e\u0020\u0047" + "\u0065\x74\u0041\u0070\u0070\x56\u0053\x74\x61\u0074\x65\x73\u003a\u0020" + e.Message;
                if (errorMessage.Length <= 128)
                {
                    NorreVik.MainLog.WriteEntryWithId(errorMessage, System.Diagnostics.EventLogEntryType.Warning, 1142);
                }
                else
                {
                    // The exception text is cut to at most 130 characters plus a suffix, e.g. a
                    // 300-character message keeps its first 130. The fixed prefix is added on top
                    // of that.
                    string errorMessage1 = "\x55\x6e\x65\x78\x70\x65\x63\u0074\x65\u0064\x20\u0065\x72\u0072\u006f\u0072\x20\x69\x6e\u0020\u0047" + "\u0065\x74\u0041\u0070\u0070\x56\u0053\x74\x61\u0074\x65\x73\u003a\u0020" + e.Message.Substring(0, Math.Min(e.Message.Length, 130)) + "\x2e\u002e\u002e";
                    NorreVik.MainLog.WriteEntryWithId(errorMessage1, System.Diagnostics.EventLogEntryType.Warning, 1142);
                }

                return appVItems;
            }
        }
        /// <summary>
        /// Returns the session records that pass a cached predicate, deduplicated when pinned, and
        /// logs a summary of the ones titled "AppAttach".
        /// </summary>
        internal static List<SessionRecord> GetFilteredEntries()
        {
            // Starts empty so the catch can still return a list if the filtering itself fails.
            List<SessionRecord> temp = new List<SessionRecord>();
            try
            {
                // ToList materialises the filtered records once. Later steps therefore work on a
                // snapshot instead of re-running the predicate over SessionState.Records.
                temp = SessionState.Records.Where(DelegateCache.Instance.HasAnyListedEntryTwo).ToList();
                // When Settings2.IsPinned holds, ExcludeDuplicatePackages replaces the list. If it
                // throws, temp still holds the predicate-filtered records, and the catch returns
                // those.
                if (Settings2.IsPinned)
                {
                    temp = ExcludeDuplicatePackages(temp);
                }

                StringBuilder sb = new StringBuilder();
                sb.Append("\x43\x69\x6D\x4D\x61\x6E\x61\x67\x65\x64\x20\x64\x61\x74\x61\x3A").AppendLine();
                if (temp.Count > 0)
                {
                    foreach (var package in temp)
                    {
                        try
                        {
                            // Only records whose Title equals "AppAttach" add a summary line; the
                            // others are still counted and returned.
                            if (package.Title == "AppAttach")
                            {
                                try
                                {
                                    // JoinFamilyNames or the string building may throw for one
                                    // record. The inner catch logs id 1143 and skips only that
                                    // record's line.
                                    string familyNames = JoinFamilyNames(package);
                                    sb.Append("\x43\x69\x6D\x4D\x61\x6E\x61\x67\x65\x64\x20\x64\x61\x74\x61\x3A" + package.Schedule + " - \u0050\x61\u0074\x68\x3A" + package.Source + ", Url: " + package.Target + ", Families: " + familyNames).AppendLine();
                                }
                                catch (Exception e)
                                {
                                    NorreVik.MainLog.WriteEntryWithId("\u004e\u006f\x20\u0063\u0069\x6D\x6D\x61\x6E\x61\x67\x65\x64\x20\x64\x61\x74\x61\x3A" + e.Message + "\u000A", System.Diagnostics.EventLogEntryType.Warning, 1143);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Covers failures reading Title itself, logged under the same id 1143.
                            NorreVik.MainLog.WriteEntryWithId("Error reading entry: " + e.Message + ".", System.Diagnostics.EventLogEntryType.Warning, 1143);
                        }
                    }
                }
                else
                {
                    sb.Append("\u004E\x6F\x20\x63\x69\x6D\u006d\x61\x6E\x61\x67\x65\x64\x20\x64\x61\x74\u0061\u0020\x44\x65\x74\x65\x63\u0074\x65\x64\x0A").AppendLine();
                }

                string msg = sb.ToString();
                // Same 128-character rule as in GetAppvItems. A longer summary is replaced by a
                // count of all returned records, e.g. 12 records give a message containing "12",
                // non-matching titles included.
                if (msg.Length <= 128)
                {
                    NorreVik.MainLog.WriteEntryWithId(msg, System.Diagnostics.EventLogEntryType.Information, 1144);
                }
                else
                {
                    string countMessage = "\u0044\u0069\x73\x63\x6f\x76\x65\x72\x65\x64\x20" + temp.Count.ToString() + "\x20\x70\x61\x63\u006b\x61\x67\x65\x28\x73\x29\x0A";
                    NorreVik.MainLog.WriteEntryWithId(countMessage, System.Diagnostics.EventLogEntryType.Information, 1144);
                }

                return temp;
            }
            catch (Exception ex)
            {
                // If Where or ToList failed, temp is still the empty starting list; if only
                // deduplication or logging failed, the filtered records are returned.
                string errorMessage = $"\x43\x69\x6D\x4D\x61\x6E\x61\x67\x65\x64\x20\x64\x61\x74\x61\x3A" + ex.Message;
                if (errorMessage.Length <= 128)
                {
                    NorreVik.MainLog.WriteEntryWithId(errorMessage, System.Diagnostics.EventLogEntryType.Error, 1145);
                }
                else
                {
                    // Truncates as in GetAppvItems: at most 130 characters of the exception text
                    // after the fixed prefix, plus a suffix.
                    string errorMessage1 = $"\x43\x69\x6D\x4D\x61\x6E\x61\x67\x65\x64\x20\x64\x61\x74\x61\x3A" + ex.Message.Substring(0, Math.Min(ex.Message.Length, 130)) + "\u002e\x2e\u002e";
                    NorreVik.MainLog.WriteEntryWithId(errorMessage1, System.Diagnostics.EventLogEntryType.Error, 1145);
                }

                return temp;
            }
        }
    }
}
