using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ValnoTix.Storage
{
    /// <summary>
    /// Typed model for the shared content-index cache written under a share's
    /// <c>Cache\ContentCache.json</c>. <see cref="CurrentSchemaVersion"/> is the
    /// schema version this library writes.
    /// </summary>
    public sealed class SharedContentCacheFile
    {
        /// <summary>Canonical file name for the index inside a share's Cache
        /// folder.</summary>
        public const string Filename = "ContentCache.json";

        /// <summary>Folder name of the fallback cache directory.</summary>
        public const string FallbackFolderName = "ContentCache";

        /// <summary>Schema version this library writes.</summary>
        public const int CurrentSchemaVersion = 1;

        /// <summary>
        /// Builds the canonical on-share cache folder path
        /// (<c>{shareRoot}\Cache</c>).
        /// </summary>
        public static string GetRootPath(string shareRoot)
        {
            // The index file is Filename inside this folder, for example
            // {shareRoot}\Cache\ContentCache.json.
            return StoragePath.Combine(shareRoot, "Cache");
        }

        /// <summary>
        /// Builds the fallback cache folder path
        /// (<c>{shareRoot}\Cache\ContentCache</c>).
        /// </summary>
        public static string GetFallbackPath(string shareRoot)
        {
            // The fallback folder sits in the same Cache folder as the index file, so Cache holds
            // both ContentCache.json and a ContentCache directory whose names differ only by the
            // .json extension.
            return StoragePath.Combine(shareRoot, "Cache", FallbackFolderName);
        }

        /// <summary>Wire-schema version of the cache file.</summary>
        [JsonProperty("schemaVersion")]
        public int SchemaVersion { get; set; } = CurrentSchemaVersion;

        /// <summary>UTC time at which the cache file was written.</summary>
        [JsonProperty("writtenUtc")]
        public DateTime WrittenUtc { get; set; }

        /// <summary>UNC of the content share this index describes.</summary>
        [JsonProperty("contentShare", NullValueHandling = NullValueHandling.Ignore)]
        public string? ContentShare { get; set; }

        /// <summary>Whether the content scan recorded in this index ran to
        /// completion.</summary>
        [JsonProperty("scanCompleted")]
        public bool ScanCompleted { get; set; }

        /// <summary>Every content record discovered at the index build time.</summary>
        [JsonProperty("items")]
        public List<SharedContentCacheItem> Items { get; set; } = new List<SharedContentCacheItem>();
    }
}
