/*
 * Settable description of one item, serialized with Newtonsoft.Json. It has shared fields plus
 * App-V, MSIX and app attach groups. Properties marked JsonIgnore are left out of the JSON and are
 * not filled in when deserializing, so they only hold values that code sets during the process.
 */
using System;
using Newtonsoft.Json;

namespace NorreVik
{
    public class Item
    {
        public string Typeis { get; set; }
        public string itemType { get; set; }
        public string Path { get; set; }
        public string Contentshareunc { get; set; }
        /// <summary>
        /// Nullable, so an item without a known write time can hold no value instead of
        /// DateTime.MinValue.
        /// </summary>
        public DateTime? LastWriteTime { get; set; }

        public string AppvItemType { get; set; }
        public string AppvItemName { get; set; }
        public string AppvItemVersion { get; set; }
        public string AppvItemId { get; set; }
        public string AppvItemVersionId { get; set; }
        public string AppvDeploymentConfigFile { get; set; }
        public DateTime? AppvDeploymentConfigFileLastWriteTimeUtc { get; set; }
        /// <summary>
        /// The load percentage and the global-publish flag are kept out of JSON. The flag reads
        /// false unless code sets it.
        /// </summary>
        [JsonIgnore]
        public string AppvPercentLoaded { get; set; }
        [JsonIgnore]
        public bool AppvPublishedGlobally { get; set; }
        public string MsixItemType { get; set; }
        public string MsixItemName { get; set; }
        public string MsixItemFullPackageName { get; set; }
        public string MsixItemVersion { get; set; }
        [JsonIgnore]
        public string MsixSharedContainerId { get; set; }
        [JsonIgnore]
        public string MsixItemPublisher { get; set; }
        [JsonIgnore]
        public string MsixItemInstallLocation { get; set; }
        [JsonIgnore]
        public bool MsixItemIsbundle { get; set; }
        [JsonIgnore]
        public bool MsixItemIsresource { get; set; }
        [JsonIgnore]
        public string MsixItemTargetLocation { get; set; }

        /// <summary>
        /// The app attach fields are all strings and are all serialized, unlike the excluded MSIX
        /// detail fields above.
        /// </summary>
        public string AppAttachVolumeID { get; set; }
        public string AppAttachVolumeGuid { get; set; }
        public string AppAttachParentFolder { get; set; }
        public string AppAttachDiskpath { get; set; }
        public string AppAttachDiskType { get; set; }
        
    }
}
