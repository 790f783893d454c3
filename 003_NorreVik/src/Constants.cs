namespace ValnoTixPackages.SharedPackages.Utilities
{
    /// <summary>
    /// The inventory's named texts: the scan kinds it compares, the element names of its report
    /// section, its log texts and the PowerShell queries it runs.
    /// </summary>
    internal static class Constants
    {
        // Scan kinds compared with the Scanner argument of InventoryService.CollectInventory.
        internal const string Starter = "Starter";
        internal const string Fullscan = "Fullscan";
        internal const string Refresher = "Refresher";

        // Report layout: the section is appended under the document element of the state file.
        internal const string rootstring = "/*";
        internal const string InventoryNode = "Inventory";
        internal const string InventoryItem = "InventoryItem";
        internal const string TimeStampofAgentRun = "LastAgentRunTime";

        // Item types written into the report.
        internal const string Appx = "Appx";
        internal const string SharedPackages = "SharedPackageContainer";
        internal const string Fxr = "FXR";
        internal const string Fxa = "FXA";
        internal const string ErrorKey = "Error";
        internal const string Infotop = "Info";

        // Version written when the agent version query fails.
        internal const string BottomVersion = "0.0.0.0";

        // Lowercased PackageSignatureKind of packages signed by Windows itself.
        internal const string LowercaseinfoSystem = "system";

        // Start of a package folder's link target when the package lives on an attached volume.
        internal const string TargetMsix = @"\\?\Volume{";

        // PowerShell: the file version of the running agent.
        internal const string AgentVersionQuery = "(Get-Item -LiteralPath ([System.Diagnostics.Process]::GetCurrentProcess().MainModule.FileName)).VersionInfo.FileVersion";

        // PowerShell: the App-V packages of the machine, with the members the inventory reads.
        internal const string RegisterAppvsrvService = "Get-AppvClientPackage -All | Select-Object PackageId, VersionId, @{Name='DisplayName';Expression={$_.Name}}, Version, Path, InUse, @{Name='Global';Expression={$_.IsPublishedGlobally}}, PercentLoaded";

        // PowerShell: the App-V connection groups of the machine, with the members the inventory reads.
        internal const string RegisterAppvsrvApp = "Get-AppvClientConnectionGroup -All | Select-Object @{Name='PackageId';Expression={$_.GroupId}}, VersionId, @{Name='DisplayName';Expression={$_.Name}}, Priority, InUse, @{Name='Global';Expression={$_.IsEnabledGlobally}}, PercentLoaded";

        // PowerShell: the link target of a package folder, built as parameter1 + packages root +
        // parameter2 + escaped package full name + parameter3.
        internal const string QueryMsixparameter1 = "(Get-Item -LiteralPath '";
        internal const string QueryMsixparameter2 = "\\";
        internal const string QueryMsixparameter3 = "').Target";

        // PowerShell: the attached virtual disks, each with its file kind (vhdx or avhdx) and the
        // ids of the volumes on it.
        internal const string MsixMountQueryPathstring = "Get-Disk | Where-Object { $_.Location -match '\\.a?vhdx$' } | ForEach-Object { [PSCustomObject]@{ Disksource = [System.IO.Path]::GetExtension($_.Location).TrimStart('.'); DiskGUID = ((Get-Partition -DiskNumber $_.Number | Get-Volume).UniqueId -join ';') } }";

        // Log texts.
        internal const string AgentMightBeRunning = "Inventory reporting skipped: another run might still be in progress.";
        internal const string AgentWatchdogStarted = "Agent version reporting started....";
        internal const string WatchdogFinished = "Agent version reporting finished....";
        internal const string Agentskipped = "Inventory reporting skipped: the report file could not be prepared.";
        internal const string CannotCreateFolder = "Agent version reporting skipped: the report file could not be prepared.";
        internal const string QueueNotcontainingInventory = "Inventory reporting: nothing was collected.";
        internal const string TotalInventoryreporting = "Inventory items to report: ";
        internal const string TotalAppvapp = "App-V packages found: ";
        internal const string Appvxbufferwhichisappv = "App-V connection groups found: ";
        internal const string TotalMsixapp = "MSIX packages found: ";
        internal const string TotalsharedMsixapp = "Shared package containers found: ";
        internal const string TotalFxrfxa = "App Masking rules found: ";
        internal const string TotalAppControls = "App Control policies found: ";
        internal const string NoAppVpackages = "No App-V packages found";
        internal const string NoFxrfxa = "No App Masking rules found";
        internal const string NoAppcontrols = "No App Control policies found";
        internal const string Errorofinventoryitem = "Error reading inventory item: ";
        internal const string RetreivingContainerError = "Error retrieving shared package containers: ";
        internal const string querymsg = "Inventory query reported errors:";
        internal const string ErrorMessage = "Inventory collection failed:";
        internal const string IniDocError = "Error writing the inventory report: ";
        internal const string InventoryReportingIterator = "Error writing an inventory item: ";
    }
}
