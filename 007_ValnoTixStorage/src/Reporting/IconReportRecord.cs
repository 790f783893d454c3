/*
 * Defines an icon record for usage-report blobs that holds PNG data as a Base64 string. Its
 * overrides give ReportRecordBase the Id as the fingerprint and LastSeenUtc as the timestamp.
 */
using Newtonsoft.Json;
using System;

namespace ValnoTix.Storage.Reporting
{
    /// <summary>
    /// Represents an application icon stored within a usage-report blob.
    /// </summary>
    public sealed class IconReportRecord : ReportRecordBase
    {
        [JsonProperty("v")]
        public int SchemaVersion { get; set; } = 1;

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("start")]
        public DateTime LastSeenUtc { get; set; }

        [JsonProperty("png")]
        public string PngBase64 { get; set; }

        protected override string GetFingerprint() => Id;

        protected override DateTime GetTimestampUtc() => LastSeenUtc;
    }
}
