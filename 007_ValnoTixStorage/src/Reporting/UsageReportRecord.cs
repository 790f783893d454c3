using Newtonsoft.Json;
using System;

namespace ValnoTix.Storage.Reporting
{
    /// <summary>
    /// Represents a usage record for an application execution, including details
    /// about the application, execution context, user, and process.
    /// </summary>
    /// <remarks>Use this class to record and serialize information about application usage for reporting
    /// or analytics purposes. All properties are read-write, allowing for flexible population from various data
    /// sources. This class is suitable for scenarios such as telemetry, auditing, or monitoring application
    /// usage.</remarks>
    public sealed class UsageReportRecord : ReportRecordBase
    {
        /// <summary>Shortest retention window, in days, that trimming and merging accept.</summary>
        public const int MinRetentionDays = 1;

        [JsonProperty("v")]
        public int SchemaVersion { get; set; } = 1;

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("app")]
        public string ApplicationName { get; set; }

        [JsonProperty("exe")]
        public string ExecutableName { get; set; }

        [JsonProperty("path")]
        public string ExecutablePath { get; set; }

        [JsonProperty("user")]
        public string Username { get; set; }

        [JsonProperty("machine")]
        public string Machine { get; set; }

        [JsonProperty("session")]
        public int SessionId { get; set; }

        [JsonProperty("pid")]
        public int ProcessId { get; set; }

        [JsonProperty("start")]
        public DateTime StartTimeUtc { get; set; }

        [JsonProperty("type")]
        public string AppType { get; set; }

        [JsonProperty("mg", NullValueHandling = NullValueHandling.Ignore)]
        public bool? MsixManaged { get; set; }

        [JsonProperty("ic", NullValueHandling = NullValueHandling.Ignore)]
        public string IconId { get; set; }

        protected override string GetFingerprint() => Id;

        protected override DateTime GetTimestampUtc() => StartTimeUtc;
    }
}
