/*
 * Defines an event log record for usage-report blobs, serialized with short JSON keys. Its
 * overrides give ReportRecordBase the Id as the fingerprint and TimeCreatedUtc as the timestamp.
 */
using Newtonsoft.Json;
using System;

namespace ValnoTix.Storage.Reporting
{
    /// <summary>
    /// Represents a compact event log record for usage-report blobs.
    /// </summary>
    public sealed class EventReportRecord : ReportRecordBase
    {
        /// <summary>
        /// New records start at 1, and a deserialized "v" value replaces that default.
        /// </summary>
        [JsonProperty("v")]
        public int SchemaVersion { get; set; } = 1;

        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Uses the same "start" key as the other report records.
        /// </summary>
        [JsonProperty("start")]
        public DateTime TimeCreatedUtc { get; set; }

        [JsonProperty("level")]
        public int Level { get; set; }

        [JsonProperty("leveltext")]
        public string LevelText { get; set; }

        [JsonProperty("source")]
        public string Source { get; set; }

        [JsonProperty("eventid")]
        public int EventId { get; set; }

        [JsonProperty("msg")]
        public string Message { get; set; }

        [JsonProperty("machine")]
        public string Machine { get; set; }

        protected override string GetFingerprint() => Id;

        protected override DateTime GetTimestampUtc() => TimeCreatedUtc;
    }
}
