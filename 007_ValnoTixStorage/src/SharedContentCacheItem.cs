/*
 * Maps one entry of the SharedContentCache JSON to typed properties, and SharedContentCacheLoader
 * reads and writes lists of these through the cache file's Items collection. The MSIX, App Attach
 * and App-V fields carry their own null-omitting attribute, so they stay out of the output when
 * null even under serializer settings that would write nulls.
 */
using System;
using Newtonsoft.Json;

namespace ValnoTix.Storage
{
   /// <summary>
   /// Typed representation of a single item in a SharedContentCache JSON file.
   /// </summary>
   public sealed class SharedContentCacheItem
   {
      /// <summary>
      /// The attribute string, not the property name, is the key on disk; changing it stops
      /// existing cache files from filling this value.
      /// </summary>
      [JsonProperty("typeis")]
      public string Typeis { get; set; }

      [JsonProperty("itemType")]
      public string ItemType { get; set; }

      [JsonProperty("path")]
      public string Path { get; set; }

      /// <summary>
      /// Non-nullable, so a JSON object lacking this key leaves DateTime.MinValue rather than
      /// failing, and a value is written on every save.
      /// </summary>
      [JsonProperty("lastWriteTimeUtc")]
      public DateTime LastWriteTimeUtc { get; set; }

      // MSIX-specific fields, including the App Attach volume and disk details.
      [JsonProperty("msixItemName", NullValueHandling = NullValueHandling.Ignore)]
      public string MsixItemName { get; set; }

      [JsonProperty("msixItemVersion", NullValueHandling = NullValueHandling.Ignore)]
      public string MsixItemVersion { get; set; }

      [JsonProperty("msixItemFullPackageName", NullValueHandling = NullValueHandling.Ignore)]
      public string MsixItemFullPackageName { get; set; }

      [JsonProperty("appAttachVolumeID", NullValueHandling = NullValueHandling.Ignore)]
      public string AppAttachVolumeID { get; set; }

      [JsonProperty("appAttachVolumeGuid", NullValueHandling = NullValueHandling.Ignore)]
      public string AppAttachVolumeGuid { get; set; }

      [JsonProperty("appAttachParentFolder", NullValueHandling = NullValueHandling.Ignore)]
      public string AppAttachParentFolder { get; set; }

      [JsonProperty("appAttachDiskpath", NullValueHandling = NullValueHandling.Ignore)]
      public string AppAttachDiskpath { get; set; }

      [JsonProperty("appAttachDiskType", NullValueHandling = NullValueHandling.Ignore)]
      public string AppAttachDiskType { get; set; }

      // App-V-specific fields.
      [JsonProperty("appvItemName", NullValueHandling = NullValueHandling.Ignore)]
      public string AppvItemName { get; set; }

      [JsonProperty("appvItemVersion", NullValueHandling = NullValueHandling.Ignore)]
      public string AppvItemVersion { get; set; }

      [JsonProperty("appvItemId", NullValueHandling = NullValueHandling.Ignore)]
      public string AppvItemId { get; set; }

      [JsonProperty("appvItemVersionId", NullValueHandling = NullValueHandling.Ignore)]
      public string AppvItemVersionId { get; set; }

      [JsonProperty("appvDeploymentConfigFile", NullValueHandling = NullValueHandling.Ignore)]
      public string AppvDeploymentConfigFile { get; set; }

      /// <summary>
      /// Nullable so an App-V entry without a deployment config file can drop this timestamp
      /// entirely; a plain DateTime would always serialize, as MinValue when unset.
      /// </summary>
      [JsonProperty("appvDeploymentConfigFileLastWriteTimeUtc", NullValueHandling = NullValueHandling.Ignore)]
      public DateTime? AppvDeploymentConfigFileLastWriteTimeUtc { get; set; }
   }
}
