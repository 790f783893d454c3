/*
 * Runs a guarded inventory pass that adds one timestamped entry element to an XML state file.
 * UpdateConfiguration first checks the state directory through ReportStorage, then removes a node
 * from an existing file or writes a default document if none exists, and stops if either call
 * returns a non-empty error string. It then loads the file, runs PowerShell scripts chosen by the
 * mode string, runs follow-up scripts for each returned item and each detail, and builds child
 * elements from their members. The static IsRunning flag makes a call that arrives while another
 * is in progress log a warning instead of starting.
 */
using ValnoTix.Storage;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Management.Automation;
using System.Xml;

namespace NorreVik
{
    /// <summary>
    /// Holds only static members, so the running flag and the single update method are shared by
    /// every caller in the process.
    /// </summary>
    internal class ConfigUpdater
    {
        /// <summary>
        /// Plain static flag with no lock around its check and set. It is set at the start of the
        /// guarded branch and cleared at its two return points, after a failed load and after the
        /// end log.
        /// </summary>
        internal static Boolean IsRunning;

        /// <summary>
        /// The mode string is compared against three resource strings that select the scripts and
        /// the members read. A mode matching none of them runs only the base script, leaves every
        /// target empty and appends no mode element.
        /// </summary>
        internal static void UpdateConfiguration(String mode)
        {
            // When a run is already in progress, everything below is skipped and only the warning
            // at the end is logged.
            if (IsRunning == false)
            {
                IsRunning = true;
                // Start and end are logged with ids 732 and 740. A failed document load returns
                // before the end entry is written.
                NorreVik.MainLog.WriteEntryWithId("START: Getting list of applications installed via shell for all users.", System.Diagnostics.EventLogEntryType.Information, 732);
                Boolean canContinue = true;
                // The access check and the storage provider are obtained before any branch, so the
                // later OpenRead and OpenWrite calls use the same provider.
                Boolean canAccess = ReportStorage.CanAccessDirectory();
                IStorageProvider storage = StorageProvider.ForPath(PathConfiguration.StatePath);
                if (canAccess == true)
                {
                    // An existing file has a node removed, named by the same resource string used
                    // for the entry element created further down. A missing file gets a default
                    // document, so the later load always has a file to read.
                    if (storage.FileExists(PathConfiguration.StatePath) == true)
                    {
                        // An empty string means success. Any other text is treated as the error
                        // message and blocks the rest of the run.
                        System.String removeError = ReportStorage.RemoveNode(ResourceStringTable.GetString(67615));
                        if (removeError != "")
                        {
                            canContinue = false;
                            // Console mode logs a literal message and service mode a
                            // resource-built one. The separate ids 733 and 734 tell the two apart
                            // in the event log.
                            if (NorreVik.IsConsoleMode == true)
                                NorreVik.MainLog.WriteEntryWithId("MANUAL SIMULATION: Cannot open file, \"" + PathConfiguration.StatePath + "\", because: " + removeError, System.Diagnostics.EventLogEntryType.Warning, 733);
                            else
                                NorreVik.MainLog.WriteEntryWithId(String.Concat(ResourceStringTable.GetString(68988), PathConfiguration.StatePath, ResourceStringTable.GetString(68730), removeError), System.Diagnostics.EventLogEntryType.Warning, 734);
                        }
                    }
                    else
                    {
                        // Same error-string convention as RemoveNode: any non-empty result stops
                        // the run, logged as 735 in console mode or 736 otherwise.
                        System.String writeError = ReportStorage.WriteDefaultXml();
                        if (writeError != "")
                        {
                            canContinue = false;
                            if (NorreVik.IsConsoleMode == true)
                                NorreVik.MainLog.WriteEntryWithId("MANUAL SIMULATION: Cannot delete existing file, \"" + PathConfiguration.StatePath + "\", because: " + writeError, System.Diagnostics.EventLogEntryType.Warning, 735);
                            else
                                NorreVik.MainLog.WriteEntryWithId(String.Concat(ResourceStringTable.GetString(94844), PathConfiguration.StatePath, ResourceStringTable.GetString(94724), writeError), System.Diagnostics.EventLogEntryType.Warning, 736);
                        }
                    }
                }
                else
                {
                    // A directory that cannot be accessed counts as a failure too, logged as 737
                    // or 738 depending on console mode.
                    canContinue = false;
                    if (NorreVik.IsConsoleMode == true)
                        NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(95563) + PathConfiguration.StatePath + "\", because another instance (or manual simulation) is writing to it.", System.Diagnostics.EventLogEntryType.Warning, 737);
                    else
                        NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(95563) + PathConfiguration.StatePath + ResourceStringTable.GetString(95233), System.Diagnostics.EventLogEntryType.Warning, 738);
                }

                // Only reached with no error from the access check, the removal or the default
                // write. Otherwise control falls through to the end log and clears the flag.
                if (canContinue == true)
                {
                    System.Xml.XmlDocument document = new System.Xml.XmlDocument();
                    // Load errors are handled here, apart from the main try below, because nothing
                    // can be appended without a parsed document.
                    try
                    {
                        using (var input = storage.OpenRead(PathConfiguration.StatePath))
                        {
                            document.Load(input);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // Logs id 739, clears the running flag and returns at once, so no end
                        // entry (740) is written for this run.
                        NorreVik.MainLog.WriteEntryWithId(String.Concat(ResourceStringTable.GetString(82589), ex.Message), System.Diagnostics.EventLogEntryType.Error, 739);
                        IsRunning = false;
                        return;
                    }

                    // The root is looked up by an XPath from the resource table. If it matches
                    // nothing, the AppendChild further down throws and the outer handler logs it,
                    // so nothing is saved.
                    System.Xml.XmlNode rootNode = document.SelectSingleNode(ResourceStringTable.GetString(93212));
                    System.Xml.XmlNode entryNode = document.CreateElement(ResourceStringTable.GetString(67615));
                    // Local time formatted with the current culture's default pattern, so the date
                    // text depends on the machine's regional settings.
                    System.DateTime now = System.DateTime.Now;
                    System.Xml.XmlNode dateNode = document.CreateElement(ResourceStringTable.GetString(93211));
                    dateNode.InnerText = now.ToString();
                    entryNode.AppendChild(dateNode);
                    try
                    {
                        // The PowerShell instance and its runspace are disposed when this block
                        // ends, after every item, detail and property has been processed.
                        using (System.Management.Automation.PowerShell shell = System.Management.Automation.PowerShell.Create())
                        {
                            // The base script is always added first, and a mode script added after
                            // it runs in the same pipeline. For the third mode, Commands.Clear
                            // drops the base script so only its own script runs.
                            shell.AddScript(ResourceStringTable.GetString(93184));
                            if (mode == ResourceStringTable.GetString(93957))
                                shell.AddScript(ResourceStringTable.GetString(93869));
                            if (mode == ResourceStringTable.GetString(87086))
                                shell.AddScript(String.Concat(ResourceStringTable.GetString(88047), ServiceBootstrap.AdapterName, ResourceStringTable.GetString(88008)));
                            if (mode == ResourceStringTable.GetString(87995))
                            {
                                shell.Commands.Clear();
                                shell.AddScript(ResourceStringTable.GetString(87991));
                            }

                            // Clearing right after Invoke lets each later script start from an
                            // empty pipeline instead of re-running the listing scripts.
                            System.Collections.ObjectModel.Collection<System.Management.Automation.PSObject> items = shell.Invoke();
                            shell.Commands.Clear();
                            if (items.Count > 0)
                            {
                                foreach (System.Management.Automation.PSObject item in items)
                                {
                                    // The commands are cleared at the top of each item as well, so
                                    // a leftover from an earlier iteration cannot be chained into
                                    // this item's scripts.
                                    shell.Commands.Clear();
                                    // The target starts empty. The first mode reads one member and
                                    // both the second and third modes read member 87907. Any other
                                    // mode passes the empty string as the argument.
                                    System.String target = "";
                                    if (mode != ResourceStringTable.GetString(87995))
                                    {
                                        if (mode == ResourceStringTable.GetString(93957))
                                        {
                                            target = item.Members[ResourceStringTable.GetString(87979)].Value.ToString();
                                        }

                                        if (mode == ResourceStringTable.GetString(87086))
                                        {
                                            target = item.Members[ResourceStringTable.GetString(87907)].Value.ToString();
                                        }
                                    }

                                    if (mode == ResourceStringTable.GetString(87995))
                                    {
                                        target = item.Members[ResourceStringTable.GetString(87907)].Value.ToString();
                                    }

                                    // The target value is handed to the script as its argument, so
                                    // whatever the item reports stays a value and never becomes
                                    // part of the PowerShell command.
                                    shell.AddScript(ResourceStringTable.GetString(87902) + "$args[0]").AddArgument(target);
                                    // Added after the argument-bearing script, so it runs in the
                                    // same pipeline and the details are the output of that
                                    // two-step chain for this target.
                                    shell.AddScript(ResourceStringTable.GetString(87841));
                                    System.Collections.ObjectModel.Collection<System.Management.Automation.PSObject> details = shell.Invoke();
                                    shell.Commands.Clear();
                                    // An item whose follow-up returns nothing adds no elements.
                                    // The entry then holds only what other items produce.
                                    if (details.Count > 0)
                                    {
                                        foreach (System.Management.Automation.PSObject detail in details)
                                        {
                                            shell.Commands.Clear();
                                            // The properties script is added with no argument or
                                            // input from the current detail and is invoked once
                                            // per detail. Each returned property produces one item
                                            // element.
                                            shell.AddScript(ResourceStringTable.GetString(87835));
                                            System.Collections.ObjectModel.Collection<System.Management.Automation.PSObject> properties = shell.Invoke();
                                            shell.Commands.Clear();
                                            foreach (System.Management.Automation.PSObject property in properties)
                                            {
                                                // Six elements are created for each property, but
                                                // only the key and detail elements are always
                                                // appended. The property, extra and mode elements
                                                // are appended only when their conditions below
                                                // hold.
                                                System.Xml.XmlNode itemNode = document.CreateElement(ResourceStringTable.GetString(87789));
                                                System.Xml.XmlNode modeNode = document.CreateElement(ResourceStringTable.GetString(87743));
                                                System.Xml.XmlNode keyNode = document.CreateElement(ResourceStringTable.GetString(87979));
                                                System.Xml.XmlNode detailNode = document.CreateElement(ResourceStringTable.GetString(87734));
                                                System.Xml.XmlNode propertyNode = document.CreateElement(ResourceStringTable.GetString(87722));
                                                System.Xml.XmlNode extraNode = document.CreateElement(ResourceStringTable.GetString(87781));
                                                // Key and detail values are read without a null
                                                // check. A null member throws, which the outer
                                                // handler catches, so the entire entry for this run
                                                // goes unsaved.
                                                keyNode.InnerText = detail.Members[ResourceStringTable.GetString(87979)].Value.ToString();
                                                itemNode.AppendChild(keyNode);
                                                detailNode.InnerText = detail.Members[ResourceStringTable.GetString(87763)].Value.ToString();
                                                itemNode.AppendChild(detailNode);

                                                // Both the name member and the value member must be
                                                // non-null, and the value text must contain none of
                                                // five resource substrings, before a property
                                                // element is written.
                                                if (property.Members[ResourceStringTable.GetString(88551)].Value != null
                                                    && property.Members[ResourceStringTable.GetString(88542)].Value != null)
                                                {
                                                    if (property.Members[ResourceStringTable.GetString(88542)].Value.ToString().Contains(ResourceStringTable.GetString(88539)) == false
                                                        && property.Members[ResourceStringTable.GetString(88542)].Value.ToString().Contains(ResourceStringTable.GetString(88530)) == false
                                                        && property.Members[ResourceStringTable.GetString(88542)].Value.ToString().Contains(ResourceStringTable.GetString(89497)) == false
                                                        && property.Members[ResourceStringTable.GetString(88542)].Value.ToString().Contains(ResourceStringTable.GetString(89434)) == false
                                                        && property.Members[ResourceStringTable.GetString(88542)].Value.ToString().Contains(ResourceStringTable.GetString(89431)) == false)
                                                    {
                                                        // The element text is the name, a resource separator
                                                        // and the value joined in that order. For a name A
                                                        // and a value B the text is A, then the separator,
                                                        // then B.
                                                        propertyNode.InnerText = property.Members[ResourceStringTable.GetString(88551)].Value.ToString() + ResourceStringTable.GetString(89302) + property.Members[ResourceStringTable.GetString(88542)].Value.ToString();
                                                        itemNode.AppendChild(propertyNode);
                                                    }
                                                }

                                                // The extra element is optional. It is appended only
                                                // when the detail reports a non-null value for that
                                                // member.
                                                if (detail.Members[ResourceStringTable.GetString(89296)].Value != null)
                                                {
                                                    extraNode.InnerText = detail.Members[ResourceStringTable.GetString(89296)].Value.ToString();
                                                    itemNode.AppendChild(extraNode);
                                                }

                                                if (mode != ResourceStringTable.GetString(87995))
                                                {
                                                    if (mode == ResourceStringTable.GetString(93957))
                                                    {
                                                        // Only the first mode records source data. Three
                                                        // further elements are filled from the originating
                                                        // item's members and appended after the mode
                                                        // element.
                                                        System.Xml.XmlNode firstSourceNode = document.CreateElement(ResourceStringTable.GetString(89245));
                                                        System.Xml.XmlNode secondSourceNode = document.CreateElement(ResourceStringTable.GetString(82897));
                                                        System.Xml.XmlNode thirdSourceNode = document.CreateElement(ResourceStringTable.GetString(82698));
                                                        modeNode.InnerText = ResourceStringTable.GetString(93957);
                                                        itemNode.AppendChild(modeNode);
                                                        firstSourceNode.InnerText = item.Members[ResourceStringTable.GetString(82632)].Value.ToString();
                                                        itemNode.AppendChild(firstSourceNode);
                                                        secondSourceNode.InnerText = item.Members[ResourceStringTable.GetString(89204)].Value.ToString();
                                                        itemNode.AppendChild(secondSourceNode);
                                                        thirdSourceNode.InnerText = item.Members[ResourceStringTable.GetString(82660)].Value.ToString();
                                                        itemNode.AppendChild(thirdSourceNode);
                                                    }

                                                    if (mode == ResourceStringTable.GetString(87086))
                                                    {
                                                        // The second mode writes only its mode name, with no
                                                        // source elements.
                                                        modeNode.InnerText = ResourceStringTable.GetString(87086);
                                                        itemNode.AppendChild(modeNode);
                                                    }
                                                }

                                                // The third mode also writes only its mode name. It
                                                // is tested outside the not-equal block above, so
                                                // exactly one of the three mode branches can apply.
                                                if (mode == ResourceStringTable.GetString(87995))
                                                {
                                                    modeNode.InnerText = ResourceStringTable.GetString(87995);
                                                    itemNode.AppendChild(modeNode);
                                                }

                                                // Each item element goes under the entry, which is
                                                // attached to the root only after all loops finish.
                                                entryNode.AppendChild(itemNode);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Attaching the entry only here means a failure anywhere in the PowerShell
                        // loops leaves the loaded document unsaved and the stored file as the
                        // earlier steps left it.
                        rootNode.AppendChild(entryNode);
                        using (var output = storage.OpenWrite(PathConfiguration.StatePath))
                        {
                            document.Save(output);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // Uses the same id 739 as a load failure. Unlike that path, control then
                        // continues to the end log, which clears the running flag.
                        NorreVik.MainLog.WriteEntryWithId(String.Concat(ResourceStringTable.GetString(82589), ex.Message), System.Diagnostics.EventLogEntryType.Error, 739);
                    }
                }

                NorreVik.MainLog.WriteEntryWithId("END: Getting list of applications installed via shell for all users.", System.Diagnostics.EventLogEntryType.Information, 740);
                IsRunning = false;
                return;
            }

            // Logged when a call arrives while IsRunning is set. The flag is left as it is, so the
            // active run still owns it.
            NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(104139), System.Diagnostics.EventLogEntryType.Warning, 741);
        }
    }
}
