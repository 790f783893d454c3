/*
 * Builds an inventory of application packages, policy files and related records on this machine
 * and stores it as XML in the state file at PathConfiguration.StatePath; a lighter method stores
 * only a run timestamp and a file version there. Both entry points share the static HasRun flag:
 * each sets it on entry and clears it on its normal path, and a call that finds it set only logs a
 * warning. Both then run the same pre-check through ReportStorage and go on only if the directory
 * is accessible and RemoveNode (existing file) or WriteDefaultXml (missing file) returns an empty
 * string. CollectInventory fills local lists from PowerShell scripts and package APIs chosen by
 * its Scanner argument. It turns those lists into InventoryItem entries in the shared
 * InventoryRegistry.Items list, then serializes that list into a new node under the document root.
 */
using ValnoTix.Storage;
using ValnoTixPackages.SharedPackages.Utilities;
using Utilities = ValnoTixPackages.SharedPackages.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Management.Automation;
using System.ServiceProcess;
using System.Text;
using System.Timers;
using System.Xml;
using Environment = System.Environment;

namespace NorreVik
{
    /// <summary>
    /// Holds only static members, so callers use the two methods directly on the class; the methods
    /// coordinate only through HasRun and InventoryRegistry.Items.
    /// </summary>
    internal class InventoryService
    {
        /// <summary>
        /// Plain static flag, read and written without a lock. It is set before any work and
        /// cleared just before the normal return of either method. While one call is between those
        /// points, a second call to either method logs a warning (event 4010 or 4023) and does
        /// nothing else. An exception that escaped before the clear would leave it set.
        /// </summary>
        internal static bool HasRun = false;
        /// <summary>
        /// Scanner picks the sources by plain string equality. Starter runs the two Register
        /// scripts; Fullscan adds shared containers and a directory scan; Refresher adds shared
        /// containers and an enumeration of installed packages; two resource strings select local
        /// mask items or app control items. Any other value collects nothing, so unless other code
        /// adds to the registry meanwhile, the run ends with the 4008 information entry. The work
        /// runs in three phases: query into local lists, convert to InventoryItem, write XML.
        /// </summary>
        internal static void CollectInventory(string Scanner)
        {
            if (HasRun != true)
            {
                HasRun = true;
                // Event 1031 here and event 1032 at the end bracket every run that got past the
                // HasRun guard, whether it was skipped by the pre-check or completed.
                NorreVik.MainLog.WriteEntryWithId("Agent Functionality Started....", EventLogEntryType.Information, 1031);

                // Clearing at the start means the XML written at the end holds only items from
                // this call, not leftovers from an earlier one; the Count test only avoids a
                // needless Clear.
                if (InventoryRegistry.Items.Count > 0)
                {
                    InventoryRegistry.Items.Clear();
                }

                // Starts true and is set false by each branch that decides the run must not
                // proceed: an inaccessible directory, or a non-empty string from RemoveNode or
                // WriteDefaultXml. Only a true value reaches the collection phase.
                bool folderCreated = true;
                bool directoryAccessible = ReportStorage.CanAccessDirectory();
                // The same provider object is used for the existence test here and for reading and
                // rewriting the state file at the end, so all three go through one path.
                var storageproviderfolder = StorageProvider.ForPath(PathConfiguration.StatePath);
                if (directoryAccessible)
                {
                    // Entries with event id 4001 are trace messages and are written only when
                    // NorreVik.SuppressLogs is true, here and throughout the method.
                    if (NorreVik.SuppressLogs) { NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(107845), EventLogEntryType.Warning, 4001); }
                    // An existing state file goes to RemoveNode, a missing one to WriteDefaultXml;
                    // both paths end in the same empty-or-not test on the returned string.
                    if (storageproviderfolder.FileExists(PathConfiguration.StatePath))
                    {
                        if (NorreVik.SuppressLogs) { NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(107782), EventLogEntryType.Warning, 4001); }

                        // The return value decides the run: an empty string lets collection go on,
                        // while any other text is reported in the log as the last agent run and
                        // skips the run. Event 4002 is used in console mode, 4003 otherwise.
                        string lastAgentRunTime = ReportStorage.RemoveNode(Utilities.Constants.InventoryNode);
                        if (lastAgentRunTime != "")
                        {
                            folderCreated = false;
                            if (NorreVik.IsConsoleMode) { NorreVik.MainLog.WriteEntryWithId("Inifile found on " + PathConfiguration.StatePath + " and last agent run was on " + lastAgentRunTime, EventLogEntryType.Warning, 4002); } else { NorreVik.MainLog.WriteEntryWithId("Inifile found at " + PathConfiguration.StatePath + " and last agent run was on " + lastAgentRunTime, EventLogEntryType.Warning, 4003); }
                        }
                    }
                    else
                    {
                        if (NorreVik.SuppressLogs) { NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(159991), EventLogEntryType.Warning, 4001); }

                        // When the state file does not exist yet, WriteDefaultXml is called
                        // instead and its return is judged the same way: empty means go on,
                        // non-empty skips the run with the same 4002 or 4003 messages.
                        string LastRunTimeInfo = ReportStorage.WriteDefaultXml();
                        if (LastRunTimeInfo != "")
                        {
                            folderCreated = false;
                            if (NorreVik.IsConsoleMode) { NorreVik.MainLog.WriteEntryWithId("Inifile found on " + PathConfiguration.StatePath + " and last agent run was on " + LastRunTimeInfo, EventLogEntryType.Warning, 4002); } else { NorreVik.MainLog.WriteEntryWithId("Inifile found at " + PathConfiguration.StatePath + " and last agent run was on " + LastRunTimeInfo, EventLogEntryType.Warning, 4003); }
                        }
                    }
                }
                else
                {
                    // An inaccessible directory skips the run; the message is built from resource
                    // strings around the state path and logged as 4015 in console mode, 4016
                    // otherwise.
                    folderCreated = false;
                    if (NorreVik.IsConsoleMode) { NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(161172) + PathConfiguration.StatePath + ResourceStringTable.GetString(161069), EventLogEntryType.Warning, 4015); } else { NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(161172) + PathConfiguration.StatePath + ResourceStringTable.GetString(160837), EventLogEntryType.Warning, 4016); }
                }

                // Collection and writing run only when the pre-check left folderCreated true;
                // otherwise the 4009 warning is logged and nothing is queried.
                if (folderCreated == true)
                {
                    if (NorreVik.SuppressLogs) { NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(161618), EventLogEntryType.Warning, 4001); }

                    // Each source list starts empty, so the conversion phase can test Count on
                    // lists whose query did not run for this Scanner value or was cut short by an
                    // exception.
                    Collection<PSObject> appvInfoList = new Collection<PSObject>();
                    Collection<PSObject> appvxBufferList = new Collection<PSObject>();
                    List<Item> msixInfoList = new List<Item>();
                    List<SharedContainerInfo> sharedContainerinfo = new List<SharedContainerInfo>();
                    List<AppMaskItem> fxrFxaInfoList = new List<AppMaskItem>();
                    List<AppControlItem> appControlInfoList = new List<AppControlItem>();
                    List<StringPair> MsixAppAttachVolumes = new List<StringPair>();
                    List<StringTriple> MsixVhdReferencelist = new List<StringTriple>();
                    // Stays empty if the version query returns no objects, and is set to
                    // BottomVersion if the query reports errors.
                    string AgentVersion = "";

                    try
                    {
                        // One PowerShell instance serves all scripts in this run. Commands.Clear
                        // after each Invoke removes the previous script, so the next AddScript
                        // starts a fresh pipeline instead of adding to the old one.
                        using (PowerShell powerShellInstance = PowerShell.Create())
                        {
                            // To query the AgentVersion for Reporting 
                            powerShellInstance.AddScript(Utilities.Constants.AgentVersionQuery);
                            // The version query runs first, before any Scanner branch, so all
                            // items that copy AgentVersion in this run get the same value.
                            var queryAgentVersion = powerShellInstance.Invoke();
                            powerShellInstance.Commands.Clear();

                            // On error the version falls back to a constant and the error stream
                            // is emptied, so these records are not repeated in the combined 4004
                            // report built at the end of this block.
                            if (powerShellInstance.HadErrors)
                            {
                                AgentVersion = Utilities.Constants.BottomVersion;
                                powerShellInstance.Streams.Error.Clear();
                            }
                            else
                            {
                                try
                                {
                                    // An empty result makes the index throw; the empty catch keeps
                                    // AgentVersion as the empty string.
                                    AgentVersion = queryAgentVersion[0].ToString();
                                }
                                catch { }
                            }

                            // Starter only runs the two scripts here; their objects are converted
                            // to items after the collection block.
                            if (Scanner == Utilities.Constants.Starter)
                            {
                                if (NorreVik.SuppressLogs) { NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(147829), EventLogEntryType.Warning, 4001); }

                                // The first script's output feeds the main Starter items and the
                                // second's the extra Starter items. The second command is not
                                // cleared here but before the mask and app control phases.
                                powerShellInstance.AddScript(Utilities.Constants.RegisterAppvsrvService);
                                appvInfoList = powerShellInstance.Invoke();
                                powerShellInstance.Commands.Clear();
                                powerShellInstance.AddScript(Utilities.Constants.RegisterAppvsrvApp);
                                appvxBufferList = powerShellInstance.Invoke();
                            }

                            // Fullscan and Refresher share the shared-container query and the
                            // optional app attach lookup; they differ only in how the package list
                            // is filled.
                            if (Scanner == Utilities.Constants.Fullscan || Scanner == Constants.Refresher)
                            {
                                if (NorreVik.SuppressLogs) { NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(147559), EventLogEntryType.Warning, 4001); }
                                // A failure here goes to ClientLog as event 2009 rather than
                                // MainLog, and sharedContainerinfo keeps its empty list, so the
                                // rest of the scan continues.
                                try
                                {
                                    if (SharedContainerHelper.IsSharedContainerApiPresent())
                                    {
                                        // Containers are queried only when SharedContainerHelper
                                        // reports its API present; otherwise the list stays empty
                                        // and no shared entries are produced.
                                        sharedContainerinfo = SharedContainerHelper.GetProvisioningContainers();
                                    }
                                }
                                catch (Exception e)
                                {
                                    NorreVik.ClientLog.WriteEntryWithId(Utilities.Constants.RetreivingContainerError + e.Message, EventLogEntryType.Warning, 2009);
                                }

                                if (Scanner == Utilities.Constants.Fullscan)
                                {
                                    if (NorreVik.SuppressLogs) { NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(148438), EventLogEntryType.Warning, 4001); }
                                    // The directory scan result replaces the empty list; a
                                    // Fullscan run never enumerates installed packages through
                                    // PackageManager.
                                    msixInfoList = AppControlDeployer.ScanDirectories(ResourceStringTable.GetString(149561), false);
                                }

                                if (Scanner == Constants.Refresher)
                                {
                                    if (NorreVik.SuppressLogs) { NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(149542), EventLogEntryType.Warning, 4001); }
                                    // Clears any leftover command before the per-package scripts
                                    // are added inside the loop.
                                    powerShellInstance.Commands.Clear();
                                    // A new PackageManager is created for each Refresher run;
                                    // FindPackages is called without arguments and the result is
                                    // filtered locally.
                                    Windows.Management.Deployment.PackageManager packageManager = new Windows.Management.Deployment.PackageManager();
                                    IEnumerable<Windows.ApplicationModel.Package> filteredPackages = null;
                                    var allPackages = packageManager.FindPackages();
                                    // Keeps packages whose SignatureKind text, lowercased, differs
                                    // from LowercaseinfoSystem. The query is deferred, so Count()
                                    // and the foreach below each enumerate allPackages and apply
                                    // the filter again.
                                    filteredPackages = allPackages.Where(pkg => pkg.SignatureKind.ToString() != null && pkg.SignatureKind.ToString().ToLower() != Utilities.Constants.LowercaseinfoSystem);

                                    if (filteredPackages.Count() > 0)
                                    {
                                        foreach (var package in filteredPackages)
                                        {
                                            // Any exception for one package that the inner catches
                                            // do not handle drops that package silently and moves
                                            // on to the next.
                                            try
                                            {
                                                Item msixRecord = new Item();

                                                // Name, full name and publisher are copied only when
                                                // non-null; otherwise those Item fields keep their
                                                // defaults.
                                                if (package.Id.Name != null)
                                                {
                                                    msixRecord.MsixItemName = package.Id.Name;
                                                }

                                                // PackageVersion.ToString() gives the type name, so the
                                                // version is written as Major.Minor.Build.Revision.
                                                msixRecord.MsixItemVersion = package.Id.Version.Major + "." + package.Id.Version.Minor + "." + package.Id.Version.Build + "." + package.Id.Version.Revision;

                                                if (package.Id.FullName != null)
                                                {
                                                    msixRecord.MsixItemFullPackageName = package.Id.FullName;
                                                }

                                                if (package.Id.Publisher != null)
                                                {
                                                    msixRecord.MsixItemPublisher = package.Id.Publisher;
                                                }

                                                //To query File path for MSIX Information
                                                try
                                                {
                                                    // The package full name passes through
                                                    // EscapeSingleQuotedStringContent, which doubles
                                                    // each single quote. A name such as a'b becomes a''b
                                                    // and stays one literal inside a single-quoted
                                                    // PowerShell string. AdapterName is inserted
                                                    // unchanged.
                                                    powerShellInstance.AddScript(Utilities.Constants.QueryMsixparameter1 + ServiceBootstrap.AdapterName + Utilities.Constants.QueryMsixparameter2 + System.Management.Automation.Language.CodeGeneration.EscapeSingleQuotedStringContent(package.Id.FullName) + Utilities.Constants.QueryMsixparameter3);
                                                    Collection<PSObject> msixdetails = powerShellInstance.Invoke();
                                                    powerShellInstance.Commands.Clear();

                                                    // Only the first returned object is used; with no
                                                    // result the target location keeps its default.
                                                    if (msixdetails.Count > 0)
                                                    {
                                                        if (msixdetails.First().ToString() != null)
                                                        {
                                                            msixRecord.MsixItemTargetLocation = msixdetails.First().ToString();
                                                        }
                                                    }
                                                }
                                                catch
                                                {
                                                    // If building or invoking the path script throws,
                                                    // the record still goes on with an empty target
                                                    // location.
                                                    msixRecord.MsixItemTargetLocation = "";
                                                }

                                                // To Query installlocation for MSIX application
                                                try
                                                {
                                                    // These three reads share one try: if
                                                    // InstalledLocation throws, neither flag is set, but
                                                    // the record is still added below with what was
                                                    // filled in so far.
                                                    msixRecord.MsixItemInstallLocation = package.InstalledLocation.Path;
                                                    msixRecord.MsixItemIsbundle = Convert.ToBoolean(package.IsBundle);
                                                    msixRecord.MsixItemIsresource = Convert.ToBoolean(package.IsResourcePackage);
                                                }
                                                catch { }

                                                msixInfoList.Add(msixRecord);
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }
                                }

                                // To Fetch MsixAppattach disk references
                                if (Settings2.IsTelemetryOn)
                                {
                                    // With telemetry on, the mount query lists attached disks. A
                                    // result becomes a (source, GUID) pair only when both its
                                    // Disksource and DiskGUID values are non-null; other results
                                    // are skipped.
                                    if (NorreVik.SuppressLogs) { NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(150336), EventLogEntryType.Warning, 4001); }
                                    powerShellInstance.AddScript(Utilities.Constants.MsixMountQueryPathstring);
                                    var msixappattachmentstatus = powerShellInstance.Invoke();
                                    powerShellInstance.Commands.Clear();

                                    if (msixappattachmentstatus.Count > 0)
                                    {
                                        foreach (var MsixAttachedDisks in msixappattachmentstatus)
                                        {
                                            if (MsixAttachedDisks.Members["Disksource"].Value != null && MsixAttachedDisks.Members["DiskGUID"].Value != null)
                                            {
                                                var ITemsearchlist = new StringPair();
                                                ITemsearchlist.FirstValue = MsixAttachedDisks.Members["Disksource"].Value.ToString();
                                                ITemsearchlist.SecondValue = MsixAttachedDisks.Members["DiskGUID"].Value.ToString();
                                                MsixAppAttachVolumes.Add(ITemsearchlist);
                                            }
                                        }
                                    }

                                    // The references are built from msixInfoList as it stands
                                    // here: for Fullscan that is the directory-scan records, for
                                    // Refresher the enumerated packages.
                                    if (msixInfoList.Count > 0)
                                    {
                                        foreach (var Letmelook in msixInfoList)
                                        {
                                            // Only records whose target location starts with
                                            // TargetMsix, compared case-insensitively, get an app
                                            // attach reference.
                                            if (Letmelook.MsixItemTargetLocation.StartsWith(Utilities.Constants.TargetMsix, StringComparison.OrdinalIgnoreCase))
                                            {
                                                var SearchMsix = new StringTriple();
                                                SearchMsix.FirstValue = Letmelook.MsixItemFullPackageName;
                                                // Takes the text between the first '{' and the next
                                                // '}': "x{ab12}y" splits into "x", "ab12", "y", and
                                                // index 1 gives "ab12". A location with no brace
                                                // yields one element, the index throws, and the
                                                // outer catch ends the collection block with a 4005
                                                // entry.
                                                SearchMsix.SecondValue = Letmelook.MsixItemTargetLocation.Split(new char[] { '{', '}' })[1];

                                                if (MsixAppAttachVolumes.Count > 0)
                                                {
                                                    foreach (var msixdisk in MsixAppAttachVolumes)
                                                    {
                                                        // Matching is a case-insensitive test of whether the
                                                        // disk's GUID text contains the record's GUID. A
                                                        // disk source of avhdx or vhdx sets the type in
                                                        // upper case; any other source leaves ThirdValue
                                                        // unset, and with several matches the last one wins.
                                                        if (msixdisk.SecondValue.ToLower().Contains(SearchMsix.SecondValue.ToLower()))
                                                        {
                                                            if (msixdisk.FirstValue.ToLower() == "avhdx")
                                                            {
                                                                SearchMsix.ThirdValue = "AVHDX";
                                                            }

                                                            if (msixdisk.FirstValue.ToLower() == "vhdx")
                                                            {
                                                                SearchMsix.ThirdValue = "VHDX";
                                                            }
                                                        }
                                                    }
                                                }

                                                // The reference is added even when no disk matched,
                                                // carrying the package name and GUID with an unset
                                                // disk type.
                                                MsixVhdReferencelist.Add(SearchMsix);
                                            }
                                        }
                                    }
                                }
                            }

                            // Clears the last script so the mask and app control phases start from
                            // an empty command list.
                            powerShellInstance.Commands.Clear();

                            // This resource string also becomes Typeis on the mask item entries,
                            // so those records are tagged with the same value that selected them.
                            if (Scanner == ResourceStringTable.GetString(176230))
                            {
                                if (NorreVik.SuppressLogs) { NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(176222), EventLogEntryType.Warning, 4001); }

                                // Mask items come from AppControlDeployer.LoadLocalMaskItems;
                                // their conversion, and the placeholder for an empty result,
                                // follow after the collection block.
                                fxrFxaInfoList = AppControlDeployer.LoadLocalMaskItems();
                            }

                            if (Scanner == ResourceStringTable.GetString(176178))
                            {
                                if (NorreVik.SuppressLogs) { NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(176165), EventLogEntryType.Warning, 4001); }

                                // App control items are loaded from AppControlDeployer only when
                                // IsDryRun is true; otherwise the list starts empty. With
                                // IsCompactMode set, PolicyManager's items are appended, so with
                                // both settings false the list stays empty.
                                appControlInfoList = Settings2.IsDryRun ? AppControlDeployer.LoadAppControlItems() : new List<AppControlItem>();

                                if (Settings2.IsCompactMode)
                                {
                                    appControlInfoList.AddRange(PolicyManager.GetAppControlItems());
                                }
                            }

                            // To fetch the error syncing teh query
                            if (powerShellInstance.HadErrors)
                            {
                                StringBuilder queryError = new StringBuilder();
                                queryError.Append(Utilities.Constants.querymsg).AppendLine();
                                foreach (var error in powerShellInstance.Streams.Error)
                                {
                                    queryError.Append(error.ToString()).AppendLine();
                                }
                                NorreVik.MainLog.WriteEntryWithId(queryError.ToString(), EventLogEntryType.Warning, 4004);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception escaping the collection block is logged as 4005 and not
                        // rethrown. The lists keep whatever was filled before it, so the
                        // conversion phase below still turns those into items.
                        StringBuilder messageError = new StringBuilder();
                        messageError.Append(Utilities.Constants.ErrorMessage).AppendLine();
                        messageError.Append(e.Message).AppendLine();
                        NorreVik.MainLog.WriteEntryWithId(messageError.ToString(), EventLogEntryType.Warning, 4005);
                    }

                    // To Evaulate different types of applications appv vs msix for inventory reporting
                    if (Scanner == Utilities.Constants.Starter)
                    {
                        // Each main Starter object becomes one item whose fields are read by
                        // member name and converted with ToString. A null value throws, and the
                        // catch stores an error entry with ErrorKey and the exception message
                        // instead, so one bad object does not stop the rest.
                        if (appvInfoList.Count > 0)
                        {
                            if (NorreVik.SuppressLogs) { NorreVik.MainLog.WriteEntryWithId(Utilities.Constants.TotalAppvapp + appvInfoList.Count, EventLogEntryType.Warning, 4001); }

                            foreach (var type1appv in appvInfoList)
                            {
                                try
                                {
                                    var inventoryItemofAppv = new InventoryItem();
                                    inventoryItemofAppv.appvPackageId = type1appv.Members["PackageId"].Value.ToString();
                                    inventoryItemofAppv.appvInUse = type1appv.Members["InUse"].Value.ToString();
                                    inventoryItemofAppv.appvGlobally = type1appv.Members["Global"].Value.ToString();
                                    inventoryItemofAppv.appvVersionId = type1appv.Members["VersionId"].Value.ToString();
                                    inventoryItemofAppv.Name = type1appv.Members["DisplayName"].Value.ToString();
                                    inventoryItemofAppv.Version = type1appv.Members["Version"].Value.ToString();
                                    inventoryItemofAppv.appvpercentageLoaded = type1appv.Members["PercentLoaded"].Value.ToString();
                                    inventoryItemofAppv.Machine = System.Environment.MachineName;
                                    inventoryItemofAppv.Path = type1appv.Members["Path"].Value.ToString();
                                    inventoryItemofAppv.AgentVersion = AgentVersion;
                                    inventoryItemofAppv.Typeis = Utilities.Constants.Starter;
                                    inventoryItemofAppv.itemType = Constants.Appx;
                                    // Each add takes the lock on the shared list itself, the same
                                    // object every add in this method locks on.
                                    lock (InventoryRegistry.Items) { InventoryRegistry.Items.Add(inventoryItemofAppv); }
                                }
                                catch (Exception e)
                                {
                                    // The error entry holds Machine, Typeis and the message in
                                    // Name but no package fields, and is written to the XML like
                                    // any other item.
                                    InventoryItem inventoryItemofAppv = new InventoryItem();
                                    inventoryItemofAppv.Machine = System.Environment.MachineName;
                                    inventoryItemofAppv.Typeis = Utilities.Constants.Starter;
                                    inventoryItemofAppv.itemType = Utilities.Constants.ErrorKey;
                                    inventoryItemofAppv.Name = Utilities.Constants.Errorofinventoryitem + e.Message;
                                    lock (InventoryRegistry.Items) { InventoryRegistry.Items.Add(inventoryItemofAppv); }
                                }

                            }
                        }
                        else
                        {
                            // With no main Starter objects, a single Infotop placeholder named
                            // NoAppVpackages is stored, so the written node still holds an entry
                            // for this scan.
                            var inventoryItemofAppv = new InventoryItem();
                            inventoryItemofAppv.Machine = System.Environment.MachineName;
                            inventoryItemofAppv.Typeis = Utilities.Constants.Starter;
                            inventoryItemofAppv.AgentVersion = AgentVersion;
                            inventoryItemofAppv.Name = Utilities.Constants.NoAppVpackages;
                            inventoryItemofAppv.itemType = Utilities.Constants.Infotop;
                            lock (InventoryRegistry.Items) { InventoryRegistry.Items.Add(inventoryItemofAppv); }
                        }
                    }

                    // Items from both Fullscan and Refresher runs are tagged with Typeis Fullscan.
                    if (Scanner == Utilities.Constants.Fullscan || Scanner == Constants.Refresher)
                    {
                        // To Evaluate msix applications for inventory reporting
                        if (msixInfoList.Count > 0)
                        {
                            if (NorreVik.SuppressLogs) { NorreVik.MainLog.WriteEntryWithId(Utilities.Constants.TotalMsixapp + msixInfoList.Count, EventLogEntryType.Warning, 4001); }

                            foreach (var MsixUbsox in msixInfoList)
                            {
                                // Each package record produces exactly one item; string fields the
                                // scan left null carry over and are dropped later when the XML
                                // elements are built.
                                InventoryItem inventoryItemofMsixinventory = new InventoryItem();
                                inventoryItemofMsixinventory.Machine = System.Environment.MachineName;
                                inventoryItemofMsixinventory.AgentVersion = AgentVersion;
                                inventoryItemofMsixinventory.itemType = Utilities.Constants.Appx;
                                inventoryItemofMsixinventory.Typeis = Utilities.Constants.Fullscan;
                                inventoryItemofMsixinventory.Name = MsixUbsox.MsixItemName;
                                inventoryItemofMsixinventory.Version = MsixUbsox.MsixItemVersion;
                                inventoryItemofMsixinventory.msixPublisher = MsixUbsox.MsixItemPublisher;
                                inventoryItemofMsixinventory.msixPackageFullName = MsixUbsox.MsixItemFullPackageName;
                                inventoryItemofMsixinventory.msixInstallLocation = MsixUbsox.MsixItemInstallLocation;
                                inventoryItemofMsixinventory.msixIsbundle = MsixUbsox.MsixItemIsbundle;
                                inventoryItemofMsixinventory.msixIsresource = MsixUbsox.MsixItemIsresource;
                                // The package is matched to its app attach reference by exact
                                // full-name equality, and with several matches the last one sets
                                // type and GUID. When no references exist the flag is set false;
                                // when references exist but none match, the flag is not assigned
                                // and keeps the InventoryItem default.
                                if (MsixVhdReferencelist.Count > 0)
                                {
                                    foreach (var msixappattachcheck in MsixVhdReferencelist)
                                    {
                                        if (msixappattachcheck.FirstValue == inventoryItemofMsixinventory.msixPackageFullName)
                                        {
                                            inventoryItemofMsixinventory.msixAppAttachUsed = true;
                                            inventoryItemofMsixinventory.msixappattachDisktype = msixappattachcheck.ThirdValue;
                                            inventoryItemofMsixinventory.msixappattachDiskGUID = msixappattachcheck.SecondValue;
                                        }
                                    }
                                }
                                else
                                {
                                    inventoryItemofMsixinventory.msixAppAttachUsed = false;
                                }

                                lock (InventoryRegistry.Items) { InventoryRegistry.Items.Add(inventoryItemofMsixinventory); }
                            }
                        }
                    }

                    // To evaluate appsv5 applications for inventory reporting
                    if (Scanner == Utilities.Constants.Starter)
                    {
                        // The second Starter list gets no placeholder when empty, unlike the
                        // first. Its items carry Priority and a resource-string item type but no
                        // AgentVersion, Version or Path.
                        if (appvxBufferList.Count > 0)
                        {
                            if (NorreVik.SuppressLogs) { NorreVik.MainLog.WriteEntryWithId(Utilities.Constants.Appvxbufferwhichisappv + appvxBufferList.Count, EventLogEntryType.Warning, 4001); }
                            foreach (var bufferappvx in appvxBufferList)
                            {
                                try
                                {
                                    InventoryItem inventoryItemofMsixinventory = new InventoryItem();
                                    inventoryItemofMsixinventory.appvVersionId = bufferappvx.Members["VersionId"].Value.ToString();
                                    inventoryItemofMsixinventory.Machine = System.Environment.MachineName;
                                    inventoryItemofMsixinventory.Name = bufferappvx.Members["DisplayName"].Value.ToString();
                                    inventoryItemofMsixinventory.appvpercentageLoaded = bufferappvx.Members["PercentLoaded"].Value.ToString();
                                    inventoryItemofMsixinventory.itemType = ResourceStringTable.GetString(172063);
                                    inventoryItemofMsixinventory.appvPackageId = bufferappvx.Members["PackageId"].Value.ToString();
                                    inventoryItemofMsixinventory.Typeis = Utilities.Constants.Starter;
                                    inventoryItemofMsixinventory.appvPriority = bufferappvx.Members["Priority"].Value.ToString();
                                    inventoryItemofMsixinventory.appvGlobally = bufferappvx.Members["Global"].Value.ToString();
                                    inventoryItemofMsixinventory.appvInUse = bufferappvx.Members["InUse"].Value.ToString();
                                    lock (InventoryRegistry.Items) { InventoryRegistry.Items.Add(inventoryItemofMsixinventory); }

                                }
                                catch (Exception e)
                                {
                                    InventoryItem inventoryItemofMsixinventory = new InventoryItem();
                                    inventoryItemofMsixinventory.Machine = System.Environment.MachineName;
                                    inventoryItemofMsixinventory.Typeis = Utilities.Constants.Starter;
                                    inventoryItemofMsixinventory.itemType = Utilities.Constants.ErrorKey;
                                    inventoryItemofMsixinventory.Name = Utilities.Constants.Errorofinventoryitem + e.Message;
                                    lock (InventoryRegistry.Items) { InventoryRegistry.Items.Add(inventoryItemofMsixinventory); }
                                }
                            }
                        }
                    }

                    // Container Search to look for inventory reporting
                    if (Scanner == Utilities.Constants.Fullscan || Scanner == Constants.Refresher)
                    {
                        // Shared containers contribute only a name; each gets item type
                        // SharedPackages and Typeis Fullscan, whichever of the two scanners ran.
                        if (sharedContainerinfo.Count > 0)
                        {
                            if (NorreVik.SuppressLogs) { NorreVik.MainLog.WriteEntryWithId(Utilities.Constants.TotalsharedMsixapp + sharedContainerinfo.Count, EventLogEntryType.Warning, 4001); }

                            foreach (var sharedContainer in sharedContainerinfo)
                            {
                                try
                                {
                                    InventoryItem inventoryItemofSharedMsixinventory = new InventoryItem();
                                    inventoryItemofSharedMsixinventory.Typeis = Utilities.Constants.Fullscan;
                                    inventoryItemofSharedMsixinventory.Machine = System.Environment.MachineName;
                                    inventoryItemofSharedMsixinventory.itemType = Utilities.Constants.SharedPackages;
                                    inventoryItemofSharedMsixinventory.Name = sharedContainer.Name;
                                    lock (InventoryRegistry.Items) { InventoryRegistry.Items.Add(inventoryItemofSharedMsixinventory); }
                                }
                                catch (Exception e)
                                {
                                    InventoryItem inventoryItemofMsixinventory = new InventoryItem();
                                    inventoryItemofMsixinventory.Typeis = Utilities.Constants.Fullscan;
                                    inventoryItemofMsixinventory.Machine = System.Environment.MachineName;
                                    inventoryItemofMsixinventory.itemType = Utilities.Constants.ErrorKey;
                                    inventoryItemofMsixinventory.Name = Utilities.Constants.Errorofinventoryitem + e.Message;
                                    lock (InventoryRegistry.Items) { InventoryRegistry.Items.Add(inventoryItemofMsixinventory); }
                                }
                            }
                        }
                    }

                    // FXR fxa information added to queue for inventory reporting
                    if (Scanner == ResourceStringTable.GetString(176230))
                    {
                        if (fxrFxaInfoList.Count > 0)
                        {
                            if (NorreVik.SuppressLogs) { NorreVik.MainLog.WriteEntryWithId(Utilities.Constants.TotalFxrfxa + fxrFxaInfoList.Count, EventLogEntryType.Warning, 4001); }
                            // One entry per mask detail, each carrying AgentVersion and the
                            // selecting resource string as Typeis.
                            foreach (var policyDetail in fxrFxaInfoList)
                            {
                                try
                                {
                                    InventoryItem inventoryItemofFixrFxa = new InventoryItem();
                                    inventoryItemofFixrFxa.Typeis = ResourceStringTable.GetString(176230);
                                    inventoryItemofFixrFxa.Machine = System.Environment.MachineName;
                                    inventoryItemofFixrFxa.AgentVersion = AgentVersion;
                                    // An entry holds only one file. When both FXRPath and FXAPath
                                    // are set, the FXA block runs second and overwrites name,
                                    // type, path and time, so only the FXA data is stored. With
                                    // both null, the entry is stored without name, path or type.
                                    if (policyDetail.FXRPath != null)
                                    {
                                        inventoryItemofFixrFxa.Name = System.IO.Path.GetFileName(policyDetail.FXRPath);
                                        inventoryItemofFixrFxa.itemType = Constants.Fxr;
                                        inventoryItemofFixrFxa.Path = policyDetail.FXRPath;
                                        inventoryItemofFixrFxa.LastWriteTime = policyDetail.LastWriteTimeFXR;
                                    }

                                    if (policyDetail.FXAPath != null)
                                    {
                                        inventoryItemofFixrFxa.Name = System.IO.Path.GetFileName(policyDetail.FXAPath);
                                        inventoryItemofFixrFxa.itemType = Constants.Fxa;
                                        inventoryItemofFixrFxa.Path = policyDetail.FXAPath;
                                        inventoryItemofFixrFxa.LastWriteTime = policyDetail.LastWriteTimeFXA;
                                    }

                                    lock (InventoryRegistry.Items) { InventoryRegistry.Items.Add(inventoryItemofFixrFxa); }
                                }
                                catch (Exception e)
                                {
                                    InventoryItem inventoryItemofFixrFxa = new InventoryItem();
                                    inventoryItemofFixrFxa.Machine = System.Environment.MachineName;
                                    inventoryItemofFixrFxa.Typeis = ResourceStringTable.GetString(176230);
                                    inventoryItemofFixrFxa.itemType = Utilities.Constants.ErrorKey;
                                    inventoryItemofFixrFxa.Name = Utilities.Constants.Errorofinventoryitem + e.Message;
                                    lock (InventoryRegistry.Items) { InventoryRegistry.Items.Add(inventoryItemofFixrFxa); }
                                }
                            }
                        }
                        else
                        {
                            // An empty mask list still yields one Infotop entry named NoFxrfxa
                            // carrying AgentVersion.
                            InventoryItem inventoryItemofFixrFxa = new InventoryItem();
                            inventoryItemofFixrFxa.Machine = System.Environment.MachineName;
                            inventoryItemofFixrFxa.Typeis = ResourceStringTable.GetString(176230);
                            inventoryItemofFixrFxa.AgentVersion = AgentVersion;
                            inventoryItemofFixrFxa.Name = Utilities.Constants.NoFxrfxa;
                            inventoryItemofFixrFxa.itemType = Utilities.Constants.Infotop;
                            lock (InventoryRegistry.Items) { InventoryRegistry.Items.Add(inventoryItemofFixrFxa); }
                        }
                    }

                    // App Controls Information added for inventory reporting
                    if (Scanner == ResourceStringTable.GetString(176178))
                    {
                        if (appControlInfoList.Count > 0)
                        {
                            if (NorreVik.SuppressLogs) { NorreVik.MainLog.WriteEntryWithId(Utilities.Constants.TotalAppControls + appControlInfoList.Count, EventLogEntryType.Warning, 4001); }

                            foreach (var appControl in appControlInfoList)
                            {
                                try
                                {
                                    InventoryItem inventoryItemofAppControlCache = new InventoryItem();
                                    inventoryItemofAppControlCache.Typeis = ResourceStringTable.GetString(176178);
                                    inventoryItemofAppControlCache.Machine = System.Environment.MachineName;
                                    inventoryItemofAppControlCache.AgentVersion = AgentVersion;
                                    inventoryItemofAppControlCache.itemType = appControl.PolicyType;
                                    // A missing policy name falls back to the cached file name
                                    // without extension: an empty PolicyName with CachedPath
                                    // "C:\cache\p1.bin" gives the name "p1".
                                    inventoryItemofAppControlCache.Name = string.IsNullOrEmpty(appControl.PolicyName) ? System.IO.Path.GetFileNameWithoutExtension(appControl.CachedPath) : appControl.PolicyName;
                                    // Path and time sit in their own try, so a failure reading
                                    // them still stores the entry with its type and name.
                                    try
                                    {
                                        inventoryItemofAppControlCache.Path = appControl.CachedPath;
                                        inventoryItemofAppControlCache.LastWriteTime = appControl.LastWriteTime;
                                    }
                                    catch
                                    {
                                    }
                                    
                                    lock (InventoryRegistry.Items) { InventoryRegistry.Items.Add(inventoryItemofAppControlCache); }
                                }
                                catch (Exception e)
                                {
                                    InventoryItem inventoryItemofAppControlCache = new InventoryItem();
                                    inventoryItemofAppControlCache.Machine = System.Environment.MachineName;
                                    inventoryItemofAppControlCache.Typeis = ResourceStringTable.GetString(176178);
                                    inventoryItemofAppControlCache.itemType = Utilities.Constants.ErrorKey;
                                    inventoryItemofAppControlCache.Name = Utilities.Constants.Errorofinventoryitem + e.Message;
                                    lock (InventoryRegistry.Items) { InventoryRegistry.Items.Add(inventoryItemofAppControlCache); }
                                }
                            }
                        }
                        else
                        {
                            // Placeholder entry named NoAppcontrols, stored whenever the gathered
                            // list is empty.
                            InventoryItem inventoryItemofAppControlCache = new InventoryItem();
                            inventoryItemofAppControlCache.Machine = System.Environment.MachineName;
                            inventoryItemofAppControlCache.Typeis = ResourceStringTable.GetString(176178);
                            inventoryItemofAppControlCache.AgentVersion = AgentVersion;
                            inventoryItemofAppControlCache.Name = Utilities.Constants.NoAppcontrols;
                            inventoryItemofAppControlCache.itemType = Utilities.Constants.Infotop;
                            lock (InventoryRegistry.Items) { InventoryRegistry.Items.Add(inventoryItemofAppControlCache); }
                        }
                    }

                    // Writing info to ini file
                    if (InventoryRegistry.Items.Count > 0)
                    {
                        // The state file is read in full, and a new inventory node with a
                        // timestamp and one child per registry item is appended under the root
                        // node. The whole document is then written back. A failure anywhere in
                        // this sequence is logged as 4007, and the method still reaches its end
                        // log entry.
                        try
                        {
                            // The trace count covers every registry entry, including error and
                            // placeholder entries.
                            if (NorreVik.SuppressLogs) { NorreVik.MainLog.WriteEntryWithId(Utilities.Constants.TotalInventoryreporting + InventoryRegistry.Items.Count, EventLogEntryType.Warning, 4001); }

                            XmlDocument doc = new XmlDocument();
                            using (var inistreamRead = storageproviderfolder.OpenRead(PathConfiguration.StatePath)) { doc.Load(inistreamRead); } // open for further read and add
                            // If the root path selects nothing, root is null and the AppendChild
                            // further down throws, which lands in the 4007 catch.
                            XmlNode root = doc.SelectSingleNode(Utilities.Constants.rootstring);

                            // The node is created with the same name the pre-check passes to
                            // ReportStorage.RemoveNode on a later run.
                            XmlNode parentNode = doc.CreateElement(Utilities.Constants.InventoryNode);
                            DateTime currentDateTime = DateTime.Now;
                            XmlNode lastAgentRunTime = doc.CreateElement(Utilities.Constants.TimeStampofAgentRun);
                            // DateTime.Now.ToString() uses the current culture's format, so the
                            // stored text depends on the machine's regional settings.
                            lastAgentRunTime.InnerText = currentDateTime.ToString();
                            parentNode.AppendChild(lastAgentRunTime);

                            // The registry is walked directly, so error and placeholder entries
                            // added above are written the same way as real items.
                            foreach (InventoryItem item in InventoryRegistry.Items)
                            {
                                try
                                {
                                    XmlNode inventoryItemNode = doc.CreateElement(Constants.InventoryItem);

                                    // Each public property becomes a child element named after the
                                    // property and holding its ToString text. A null value throws
                                    // in ToString, and the empty catch drops just that element: an
                                    // item with Name "X" and a null Path yields a Name element but
                                    // no Path element.
                                    foreach (var property in item.GetType().GetProperties())
                                    {
                                        try
                                        {
                                            XmlNode propertyNode = doc.CreateElement(property.Name);
                                            propertyNode.InnerText = property.GetValue(item).ToString();
                                            inventoryItemNode.AppendChild(propertyNode);
                                        }
                                        catch
                                        {
                                            //so error silently.. if there is an error in getting the property due to null, etc. 
                                        }
                                    }
                                    parentNode.AppendChild(inventoryItemNode);
                                }
                                catch (Exception e)
                                {
                                    // A failure for a whole item is logged as 4006 only when
                                    // SuppressLogs is true, and that item is left out of the node.
                                    if (NorreVik.SuppressLogs) { NorreVik.MainLog.WriteEntryWithId(Utilities.Constants.InventoryReportingIterator + e.Message, EventLogEntryType.Warning, 4006); }
                                }
                            }

                            // Appended after all items, so a failure on one item only omits that
                            // item while the node itself is still stored.
                            root.AppendChild(parentNode);
                            // Save writes the whole document back to the same path, including any
                            // nodes that were read from the file.
                            using (var iniStreamwrite = storageproviderfolder.OpenWrite(PathConfiguration.StatePath)) { doc.Save(iniStreamwrite); }
                        }
                        catch (Exception e)
                        {
                            NorreVik.MainLog.WriteEntryWithId(Utilities.Constants.IniDocError + e.Message, EventLogEntryType.Warning, 4007);
                        }
                    }
                    else
                    {
                        // An empty registry leaves the state file untouched and logs 4008 as
                        // information.
                        NorreVik.MainLog.WriteEntryWithId(Utilities.Constants.QueueNotcontainingInventory, EventLogEntryType.Information, 4008);
                    }
                }
                else
                {
                    NorreVik.MainLog.WriteEntryWithId(Utilities.Constants.Agentskipped, EventLogEntryType.Warning, 4009);
                }
                NorreVik.MainLog.WriteEntryWithId("Inventory reporting finished....", EventLogEntryType.Information, 1032);
                // The flag is cleared only on this path; the guard branch below does not touch it.
                HasRun = false;
                return;
            }
            else
            {
                // Reached when HasRun is already set, by another CollectInventory call or by
                // WriteVersionConfig; nothing is collected or written.
                NorreVik.MainLog.WriteEntryWithId(Utilities.Constants.AgentMightBeRunning, EventLogEntryType.Warning, 4010);
            }
        }

        /// <summary>
        /// Runs the same guard and state-file pre-check as CollectInventory, then appends an
        /// inventory node holding only the current timestamp and a version element, without
        /// querying any package source. It sets HasRun as well, so a collection run already in
        /// progress makes it log 4023 and return.
        /// </summary>
        internal static void WriteVersionConfig()
        {
            if (HasRun != true)
            {
                //To Update Last Agent Run Time on the Agent
                HasRun = true;

                // Event 1033 here and event 1035 at the end bracket each run that passed the
                // guard.
                NorreVik.MainLog.WriteEntryWithId(Utilities.Constants.AgentWatchdogStarted, EventLogEntryType.Information, 1033);

                bool folderCreated = true;
                bool directoryAccessible = ReportStorage.CanAccessDirectory();
                // One provider object serves the existence test and the later read and write of
                // the state file.
                var storageproviderfolder = StorageProvider.ForPath(PathConfiguration.StatePath);
                if (directoryAccessible)
                {
                    // Same rule as the collection run: an empty return from RemoveNode or
                    // WriteDefaultXml lets the write go on, while any other text skips it. The
                    // skip logs one of events 4017 to 4020, by branch and console mode.
                    if (storageproviderfolder.FileExists(PathConfiguration.StatePath))
                    {
                        string lastAgentRunTime = ReportStorage.RemoveNode(Utilities.Constants.InventoryNode);
                        if (lastAgentRunTime != "")
                        {
                            folderCreated = false;
                            if (NorreVik.IsConsoleMode) { NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(196748) + PathConfiguration.StatePath + ResourceStringTable.GetString(196609) + lastAgentRunTime, EventLogEntryType.Warning, 4017); } else { NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(197387) + PathConfiguration.StatePath + ResourceStringTable.GetString(198046) + lastAgentRunTime, EventLogEntryType.Warning, 4018); }
                        }
                    }
                    else
                    {
                        string destinationfolderprovider = ReportStorage.WriteDefaultXml();
                        if (destinationfolderprovider != "")
                        {
                            folderCreated = false;
                            if (NorreVik.IsConsoleMode) { NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(197788) + PathConfiguration.StatePath + ResourceStringTable.GetString(198452) + destinationfolderprovider, EventLogEntryType.Warning, 4019); } else { NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(198195) + PathConfiguration.StatePath + ResourceStringTable.GetString(199082) + destinationfolderprovider, EventLogEntryType.Warning, 4020); }
                        }
                    }
                }
                else
                {
                    // An inaccessible directory skips the write, logged as 4021 in console mode
                    // and 4022 otherwise.
                    folderCreated = false;
                    if (NorreVik.IsConsoleMode) { NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(198809) + PathConfiguration.StatePath + ResourceStringTable.GetString(198691), EventLogEntryType.Warning, 4021); } else { NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(198809) + PathConfiguration.StatePath + ResourceStringTable.GetString(199438), EventLogEntryType.Warning, 4022); }
                }

                // Only a true flag after the pre-check reaches the write; every skip case ends in
                // the single 4014 warning.
                if (folderCreated == true)
                {
                    try
                    {
                    XmlDocument doc = new XmlDocument();
                    // The existing document is loaded, so the new node is added beside whatever
                    // the file already holds.
                    using (var stream = storageproviderfolder.OpenRead(PathConfiguration.StatePath)) { doc.Load(stream); }

                    XmlNode root = doc.SelectSingleNode(Utilities.Constants.rootstring);

                    // Uses the same node name as a collection run, so both methods write a node
                    // that starts with the timestamp element.
                    XmlNode parentNode = doc.CreateElement(Utilities.Constants.InventoryNode);

                    DateTime currentDateTime = DateTime.Now;
                    XmlNode lastAgentRunTime = doc.CreateElement(Utilities.Constants.TimeStampofAgentRun);
                    lastAgentRunTime.InnerText = currentDateTime.ToString();

                    parentNode.AppendChild(lastAgentRunTime);

                    string versionText = "";
                    try
                    {
                        // The file path comes from a resource string; when the file is absent,
                        // versionText stays empty and the version element is still written with
                        // empty text.
                        string versionFilePath = ResourceStringTable.GetString(200111);
                        if (System.IO.File.Exists(versionFilePath))
                        {
                            versionText = FileVersionInfo.GetVersionInfo(versionFilePath).FileVersion;
                        }

                        // An outer element and an inner value element, both named by resource
                        // strings, hold the version text.
                        XmlNode versionNode = doc.CreateElement(ResourceStringTable.GetString(200038));
                        XmlNode versionValueNode = doc.CreateElement(ResourceStringTable.GetString(200028));
                        versionValueNode.InnerText = versionText;
                        versionNode.AppendChild(versionValueNode);
                        parentNode.AppendChild(versionNode);
                    }
                    catch (Exception e)
                    {
                        // A failure while reading the version or building its elements is logged
                        // as 4013, and the rest of the write still goes ahead with the timestamp.
                        StringBuilder messageError = new StringBuilder();
                        messageError.Append(ResourceStringTable.GetString(200017)).AppendLine();
                        messageError.Append(e.Message).AppendLine();
                        NorreVik.MainLog.WriteEntryWithId(messageError.ToString(), EventLogEntryType.Warning, 4013);
                    }

                    // The node goes under the root selected by rootstring; a null root throws here
                    // and is logged as 4007.
                    root.AppendChild(parentNode);
                    // An exception in the read or the write is logged, and HasRun is still
                    // cleared below.
                    using (var stream = storageproviderfolder.OpenWrite(PathConfiguration.StatePath)) { doc.Save(stream); };
                    }
                    catch (Exception e)
                    {
                        NorreVik.MainLog.WriteEntryWithId(Utilities.Constants.IniDocError + e.Message, EventLogEntryType.Warning, 4007);
                    }
                }
                else
                {
                    NorreVik.MainLog.WriteEntryWithId(Utilities.Constants.CannotCreateFolder, EventLogEntryType.Warning, 4014);
                }
                NorreVik.MainLog.WriteEntryWithId(Utilities.Constants.WatchdogFinished, EventLogEntryType.Information, 1035);
                // Cleared after the end entry on every path that passed the guard, whether the
                // write ran or was skipped.
                HasRun = false;
                return;
            }
            // Reached when HasRun is already set; logged as 4023 and nothing is read or written.
            NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(199836), EventLogEntryType.Warning, 4023);
        }
    }
}
