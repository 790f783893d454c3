/*
 * Settable record describing one inventoried item on a machine. It has general fields for type,
 * name, version, path, agent and user, followed by App-V and MSIX/app attach details. The
 * properties carry no logic or defaults, so any field not assigned stays null.
 */
using System;

namespace NorreVik
{
    public class InventoryItem
    {
        public string Machine { get; set; }
        public string Typeis { get; set; }
        public string itemType { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string Path { get; set; }
        public DateTime? LastWriteTime { get; set; }
        public string AgentVersion { get; set; }
        public string Username { get; set; }
        public string Userdisplayname { get; set; }
        public string appvGlobally { get; set; }
        public string appvInUse { get; set; }
        public string appvpercentageLoaded { get; set; }
        public string appvPackageId { get; set; }
        public string appvVersionId { get; set; }
        public string appvPriority { get; set; }
        public string msixPublisher { get; set; }
        public string msixProcessorArchitecture { get; set; }
        public string msixPackageFullName { get; set; }
        public string msixPackageFamilyName { get; set; }
        public string msixInstallLocation { get; set; }
        /// <summary>
        /// These nullable flags let a record tell "not reported" apart from false, unlike the
        /// matching plain bool properties on Item, which default to false.
        /// </summary>
        public bool? msixIsbundle { get; set; }
        public bool? msixIsresource { get; set; }
        public bool? msixAppAttachUsed { get; set; }
        public string msixappattachDisktype { get; set; }
        public string msixappattachDiskGUID { get; set; }

        
    }
}
