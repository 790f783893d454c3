using Newtonsoft.Json;
using System;

namespace ValnoTix.Storage.Reporting
{
    /// <summary>
    /// Fields every report line carries for the central merge: the dedupe fingerprint and the
    /// observation time that decides which duplicate is kept and when a line expires.
    /// </summary>
    public abstract class ReportRecordBase
    {
        /// <summary>JSON property that holds a line's fingerprint.</summary>
        public const string FingerprintField = "fp";

        [JsonProperty(FingerprintField)]
        public string Fingerprint => GetFingerprint();

        [JsonProperty("timestampUtc")]
        public DateTime TimestampUtc => GetTimestampUtc();

        protected abstract string GetFingerprint();

        protected abstract DateTime GetTimestampUtc();
    }
}
