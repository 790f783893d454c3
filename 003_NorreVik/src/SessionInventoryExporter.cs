/*
 * Records the apps installed for each user session on the local terminal server in an XML state
 * file. Export first prepares the file. If the file exists, ReportStorage removes its previous
 * USERLOG node; if not, ReportStorage writes a default document; an unreachable directory or an
 * error string from either step ends the run after logging. It then loads the file through the
 * storage provider and builds one timestamped USERLOG element holding a USERAPPS child for each
 * session that has a user account. It attaches that element under UserLog and writes the document
 * back, while a static hasRun flag makes overlapping calls log an error and return.
 */
using ValnoTix.Storage;
using Cassia;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Xml;

namespace NorreVik
{
    internal class SessionInventoryExporter
    {
        /// <summary>
        /// Set when a run starts and cleared when it ends or when the state file fails to load;
        /// while it is true, Export only logs event 1246.
        /// </summary>
        internal static bool hasRun;

        /// <summary>
        /// mode picks the flags passed to GetInstalledPackages: null uses the Settings2 values, and
        /// "APPV", "MSIX" and "Exit" use fixed sets. Any other string leaves every package list
        /// empty, so only account names are written.
        /// </summary>
        internal static void Export(string mode)
        {
            if(!hasRun)
            {
                hasRun = true;
                NorreVik.MainLog.WriteEntryWithId("[UserLog] SubProcess Logic Initialized", EventLogEntryType.Information, 1234);
                // Cleared by any of the three preparation failures below; the load, the session
                // scan and the save run only while it stays true.
                bool canProceed = true;
                bool canAccess = ReportStorage.CanAccessDirectory();
                IStorageProvider sp = StorageProvider.ForPath(PathConfiguration.StatePath);
                if(canAccess)
                {
                    // An existing file keeps its content minus the previous USERLOG snapshot, and
                    // a missing one is created from the default XML, so that the load below has a
                    // file to read.
                    if(sp.FileExists(PathConfiguration.StatePath))
                    {
                        // ReportStorage reports success as an empty string; any other text is the
                        // error message appended to the log entry.
                        string removeError = ReportStorage.RemoveNode("USERLOG");
                        if(removeError != "")
                        {
                            canProceed = false;
                            // Only the wording and event id depend on the mode: 1235 in console
                            // mode and 1236 otherwise. The write and access failures below use the
                            // same split with 1237/1238 and 1239/1240.
                            if(NorreVik.IsConsoleMode)
                            {
                                NorreVik.MainLog.WriteEntryWithId("[UserLog] Unable to find the applications config. Disabling UserLog: " + removeError, EventLogEntryType.Error, 1235);
                            }
                            else
                            {
                                NorreVik.MainLog.WriteEntryWithId("[UserLog] Unable to find the applications config. Disabling all scheduling: " + removeError, EventLogEntryType.Error, 1236);
                            }
                        }
                    }
                    else
                    {
                        string writeError = ReportStorage.WriteDefaultXml();
                        if(writeError != "")
                        {
                            canProceed = false;
                            if(NorreVik.IsConsoleMode)
                            {
                                NorreVik.MainLog.WriteEntryWithId("[UserLog] Unable to find the applications config. Disabling UserLog: " + writeError, EventLogEntryType.Error, 1237);
                            }
                            else
                            {
                                NorreVik.MainLog.WriteEntryWithId("[UserLog] Unable to find the applications config. Disabling all scheduling: " + writeError, EventLogEntryType.Error, 1238);
                            }
                        }
                    }
                }
                else
                {
                    // With the directory unreachable, both preparation steps are skipped; the
                    // message names the configured StatePath so the location that was tried is
                    // visible.
                    canProceed = false;
                    if(NorreVik.IsConsoleMode)
                    {
                        NorreVik.MainLog.WriteEntryWithId("[UserLog] Unable to find the applications config. Disabling UserLog: " + PathConfiguration.StatePath + " Likley due to global_values.json is not correct", EventLogEntryType.Error, 1239);
                    }
                    else
                    {
                        NorreVik.MainLog.WriteEntryWithId("[UserLog] Unable to find the applications config. Disabling all scheduling: " + PathConfiguration.StatePath + " Likley due to global_values.json is not correct", EventLogEntryType.Error, 1240);
                    }
                }
                // When preparation failed, nothing is read or written, and control goes straight
                // to the closing log entry and the flag reset.
                if(canProceed)
                {
                    XmlDocument doc = new XmlDocument();
                    try
                    {
                        using(var stream = sp.OpenRead(PathConfiguration.StatePath))
                        {
                            doc.Load(stream);
                        }
                    }
                    catch
                    {
                        // Clearing the flag before rethrowing lets a later call try again; the
                        // caller receives the original load exception.
                        hasRun = false;
                        throw;
                    }
                    // XPath matching is case-sensitive, so this finds UserLog, not the USERLOG
                    // element created next. The result must not be null, or the append after the
                    // session loop throws into the outer catch and nothing is saved.
                    XmlNode userLogNode = doc.SelectSingleNode("//UserLog");
                    // One USERLOG element per run collects the timestamp and every session's
                    // USERAPPS; it is attached only after all sessions are processed.
                    XmlNode userInit = doc.CreateElement("USERLOG");
                    DateTime rollBack = DateTime.Now;
                    XmlNode rollBackNode = doc.CreateElement("LOGGEDINTIME");
                    // ToString() with no format writes local time in the current culture's format,
                    // so the stored text depends on the machine's regional settings.
                    rollBackNode.InnerText = rollBack.ToString();
                    userInit.AppendChild(rollBackNode);
                    try
                    {
                        using(var server = new TerminalServicesManager().GetLocalServer())
                        {
                            server.Open();
                            // With two or fewer sessions, for example a count of 2, no USERLOG is
                            // added. With 3 or more, every session is visited; the list is fetched
                            // again for the loop, so the count and the enumerated sessions come
                            // from separate calls.
                            if(server.GetSessions().Count > 2)
                            {
                                foreach(ITerminalServicesSession person in server.GetSessions())
                                {
                                    // Sessions without a user account add no USERAPPS element and
                                    // no log entry.
                                    if(person.UserAccount != null)
                                    {
                                        string sId = person.UserAccount.ToString();
                                        NorreVik.MainLog.WriteEntryWithId("[UserLog] User Session Detected for: " + sId, EventLogEntryType.Information, 1241);
                                        // target supplies the host for the package query and the
                                        // user name written as the second child element.
                                        SessionRequest target = AppAttachManager.GetGroupsWithFallback(person.SessionId, sId);
                                        List<Item> config = new List<Item>();

                                        if(mode == null)
                                        {
                                            // Only this path takes the debug and verbose arguments
                                            // from Settings2; the last two arguments are fixed at
                                            // false and true.
                                            config = AppAttachManager.GetInstalledPackages(person.SessionId, sId, target.Host, Settings2.IsDebugMode, Settings2.IsVerbose, false, true);
                                        }
                                        else
                                        {
                                            // The checks are exact, case-sensitive string
                                            // compares; at most one can match a given mode.
                                            if(mode == "APPV")
                                            {
                                                // "APPV" is the only fixed set whose last argument
                                                // is false.
                                                config = AppAttachManager.GetInstalledPackages(person.SessionId, sId, target.Host, true, false, false, false);
                                            }
                                            if(mode == "MSIX")
                                            {
                                                config = AppAttachManager.GetInstalledPackages(person.SessionId, sId, target.Host, false, true, false, true);
                                            }
                                            if(mode == "Exit")
                                            {
                                                // "Exit" differs from "MSIX" only in the sixth
                                                // argument, true instead of false.
                                                config = AppAttachManager.GetInstalledPackages(person.SessionId, sId, target.Host, false, true, true, true);
                                            }
                                        }
                                        XmlNode userApps = doc.CreateElement("USERAPPS");
                                        // Both element names come from ResourceStringTable by id;
                                        // the account string and target.User fill them in that
                                        // order.
                                        XmlNode userAccountNode = doc.CreateElement(ResourceStringTable.GetString(133857));
                                        XmlNode sessionUserNode = doc.CreateElement(ResourceStringTable.GetString(133850));
                                        userAccountNode.InnerText = sId;
                                        sessionUserNode.InnerText = target.User;
                                        userApps.AppendChild(userAccountNode);
                                        userApps.AppendChild(sessionUserNode);
                                        // A user's items are written only when the package list
                                        // has at least one entry. With none, the
                                        // USERAPPS element still holds only the account and
                                        // session user names.
                                        if(config.Count > 0)
                                        {
                                            // Each ITEM starts with ITEMTYPE. A Typeis other than
                                            // "APPV" or "MSIX" yields an ITEM holding ITEMTYPE
                                            // alone.
                                            foreach(Item list in config)
                                            {
                                                // The try covers one item, and the ITEM is appended
                                                // at the end of the block, so an exception drops
                                                // only that partly built ITEM.
                                                try
                                                {
                                                    XmlNode item = doc.CreateElement("ITEM");
                                                    XmlNode userItemType = doc.CreateElement("ITEMTYPE");
                                                    userItemType.InnerText = list.Typeis;
                                                    item.AppendChild(userItemType);
                                                    // App-V children come in the order ITEMNAME,
                                                    // PACKAGENAME (always empty), PACKAGEVERSION,
                                                    // INSTANCE.
                                                    if(list.Typeis == "APPV")
                                                    {
                                                        XmlNode userItemName = doc.CreateElement("ITEMNAME");
                                                        userItemName.InnerText = list.AppvItemName;
                                                        item.AppendChild(userItemName);
                                                        XmlNode userItemPackageName = doc.CreateElement("PACKAGENAME");
                                                        userItemPackageName.InnerText = "";
                                                        item.AppendChild(userItemPackageName);
                                                        XmlNode userItemPackageVersion = doc.CreateElement("PACKAGEVERSION");
                                                        // A null version is written as an empty
                                                        // PACKAGEVERSION, so the element is present either
                                                        // way.
                                                        if(list.AppvItemVersion != null)
                                                        {
                                                            userItemPackageVersion.InnerText = list.AppvItemVersion;
                                                            item.AppendChild(userItemPackageVersion);
                                                        }
                                                        else
                                                        {
                                                            userItemPackageVersion.InnerText = "";
                                                            item.AppendChild(userItemPackageVersion);
                                                        }
                                                        XmlNode userItemInstance = doc.CreateElement("INSTANCE");
                                                        // Any AppvItemType other than exactly "Streamed",
                                                        // null included, is recorded as "Downloaded".
                                                        if(list.AppvItemType == "Streamed")
                                                        {
                                                            userItemInstance.InnerText = "Streamed";
                                                            item.AppendChild(userItemInstance);
                                                        }
                                                        else
                                                        {
                                                            userItemInstance.InnerText = "Downloaded";
                                                            item.AppendChild(userItemInstance);
                                                        }
                                                    }
                                                    // MSIX items put INSTANCE before PACKAGENAME and
                                                    // PACKAGEVERSION. An MsixItemType other than
                                                    // "Downloaded" or "Provisioned" leaves only ITEMTYPE
                                                    // and ITEMNAME.
                                                    if(list.Typeis == "MSIX")
                                                    {
                                                        XmlNode userItemName = doc.CreateElement("ITEMNAME");
                                                        userItemName.InnerText = list.MsixItemName;
                                                        item.AppendChild(userItemName);
                                                        if(list.MsixItemType == "Downloaded")
                                                        {
                                                            XmlNode userItemInstance = doc.CreateElement("INSTANCE");
                                                            userItemInstance.InnerText = "Downloaded";
                                                            item.AppendChild(userItemInstance);
                                                            XmlNode userItemPackageName = doc.CreateElement("PACKAGENAME");
                                                            userItemPackageName.InnerText = list.MsixItemFullPackageName;
                                                            item.AppendChild(userItemPackageName);
                                                            XmlNode userItemPackageVersion = doc.CreateElement("PACKAGEVERSION");
                                                            if(list.MsixItemVersion != null)
                                                            {
                                                                userItemPackageVersion.InnerText = list.MsixItemVersion;
                                                                item.AppendChild(userItemPackageVersion);
                                                            }
                                                            else
                                                            {
                                                                userItemPackageVersion.InnerText = "";
                                                                item.AppendChild(userItemPackageVersion);
                                                            }
                                                        }
                                                        // Provisioned items get an empty PACKAGENAME and
                                                        // PACKAGEVERSION, so they have the same three
                                                        // children as a downloaded item.
                                                        if(list.MsixItemType == "Provisioned")
                                                        {
                                                            XmlNode userItemInstance = doc.CreateElement("INSTANCE");
                                                            userItemInstance.InnerText = "Provisioned";
                                                            item.AppendChild(userItemInstance);
                                                            XmlNode userItemPackageName = doc.CreateElement("PACKAGENAME");
                                                            userItemPackageName.InnerText = "";
                                                            item.AppendChild(userItemPackageName);
                                                            XmlNode userItemPackageVersion = doc.CreateElement("PACKAGEVERSION");
                                                            userItemPackageVersion.InnerText = "";
                                                            item.AppendChild(userItemPackageVersion);
                                                        }
                                                    }
                                                    userApps.AppendChild(item);
                                                }
                                                catch(Exception ex)
                                                {
                                                    // Only the message is logged, as a warning; the loop
                                                    // goes on, and the user's other items are still
                                                    // written.
                                                    NorreVik.MainLog.WriteEntryWithId("[UserLog] Logic Exception: " + ex.Message, EventLogEntryType.Warning, 1242);
                                                }
                                            }
                                        }
                                        // Appended even when config is empty, so each session with
                                        // an account adds one USERAPPS element.
                                        userInit.AppendChild(userApps);

                                        NorreVik.MainLog.WriteEntryWithId("[UserLog] Writing logging XML for: " + sId, EventLogEntryType.Information, 1243);
                                    }
                                }
                                // Attached once, after every session has been processed; an
                                // exception before this point skips the save, and the file stays
                                // as it was prepared.
                                userLogNode.AppendChild(userInit);
                                // The whole document is rewritten at the path it was read from,
                                // other content included.
                                using(var stream = sp.OpenWrite(PathConfiguration.StatePath))
                                {
                                    doc.Save(stream);
                                }
                            }
                            else
                            {
                                // With two or fewer sessions, the document is written back as it
                                // was loaded, with no USERLOG element added.
                                using(var stream = sp.OpenWrite(PathConfiguration.StatePath))
                                {
                                    doc.Save(stream);
                                }
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        // Catches failures from the Cassia connection, the per-session queries and
                        // the save. It does not rethrow, so the closing log entry and the flag
                        // reset still follow.
                        NorreVik.MainLog.WriteEntryWithId("[UserLog] TerminalServices Exception: " + ex.Message, EventLogEntryType.Warning, 1244);
                    }
                }
                NorreVik.MainLog.WriteEntryWithId("[UserLog] End SubProcess Main", EventLogEntryType.Information, 1245);
                // The flag is reset on this path and when loading the state file fails. Any other
                // exception thrown before this point and outside the inner try leaves
                // hasRun true, and every later call then logs error 1246 and does nothing.
                hasRun = false;
            }
            else
            {
                // The state file is not touched and the flag is left as it is.
                NorreVik.MainLog.WriteEntryWithId("Last running instance of Service Logic has not completed", EventLogEntryType.Error, 1246);
            }
        }
    }
}
