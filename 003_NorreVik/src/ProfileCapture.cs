/*
 * Defines the JSON records that describe one profile capture, plus an exception type for capture
 * failures. A CaptureManifest holds capture-wide metadata and a list of RuleSummary entries, one
 * for each rule. Newtonsoft.Json writes each property under the name given in its JsonProperty
 * attribute. ServiceException carries two flags that callers can read to decide whether to retry
 * or to stop.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using Newtonsoft.Json;
using ValnoTix.Storage;
namespace NorreVik
{
    /// <summary>
    /// One rule's contribution: which kind, where it was actually seen, how
    /// many items, total bytes, plus any non-fatal skips.
    /// </summary>
    internal sealed class RuleSummary
    {
        [JsonProperty("ruleId")]
        public Guid RuleId { get; set; }

        [JsonProperty("kind")]
        public string Kind { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("items")]
        public int ItemCount { get; set; }

        [JsonProperty("bytes")]
        public long ByteCount { get; set; }

        /// <summary>
        /// Starts as an empty list, so callers can add skipped files without a null check, and a
        /// rule with no skips is written as an empty array.
        /// </summary>
        [JsonProperty("skipped")]
        public List<string> SkippedFiles { get; set; } = new List<string>();
    }

    /// <summary>
    /// Manifest written alongside captured profile content.
    /// </summary>
    internal sealed class CaptureManifest
    {
        /// <summary>
        /// The default comes from ConstantTable.e when the manifest is constructed; on
        /// deserialization, a value present in the JSON overwrites it.
        /// </summary>
        [JsonProperty("schemaVersion")]
        public int SchemaVersion { get; set; } = ConstantTable.e(5);

        [JsonProperty("scope")]
        public string Scope { get; set; }

        [JsonProperty("scopeId")]
        public Guid ScopeId { get; set; }

        [JsonProperty("userSid")]
        public string UserSid { get; set; }

        [JsonProperty("userAccount")]
        public string UserAccount { get; set; }

        [JsonProperty("capturedUtc")]
        public DateTime CapturedUtc { get; set; }

        /// <summary>
        /// Nullable, so it can be left unset; Newtonsoft then writes null for it by default.
        /// </summary>
        [JsonProperty("sessionLogonUtc")]
        public DateTime? SessionLogonUtc { get; set; }

        [JsonProperty("machine")]
        public string Machine { get; set; }

        [JsonProperty("agentVersion")]
        public string AgentVersion { get; set; }

        [JsonProperty("sizeBytes")]
        public long SizeBytes { get; set; }

        [JsonProperty("sha256")]
        public string Sha256 { get; set; }

        [JsonProperty("encrypted")]
        public bool Encrypted { get; set; }

        /// <summary>
        /// Nullable on its own; nothing in these types ties its presence to the Encrypted flag.
        /// </summary>
        [JsonProperty("keyId")]
        public Guid? KeyId { get; set; }

        [JsonProperty("trigger")]
        public string Trigger { get; set; }

        [JsonProperty("rules")]
        public List<RuleSummary> Rules { get; set; } = new List<RuleSummary>();

        /// <summary>
        /// JsonIgnore keeps this flag out of the written manifest, so a deserialized manifest
        /// always has it false.
        /// </summary>
        [JsonIgnore]
        internal bool IsTransient { get; set; }
    }

    /// <summary>
    /// Failure with a known cause, flagged as retryable and/or fatal.
    /// </summary>
    internal sealed class ServiceException : Exception
    {
        private readonly bool _isRetryable;
        private readonly bool _isFatal;

        internal bool IsRetryable { get { return _isRetryable; } }
        internal bool IsFatal { get { return _isFatal; } }

        /// <summary>
        /// This overload never assigns _isFatal, which therefore stays false; only retryability is
        /// set.
        /// </summary>
        internal ServiceException(string m_Message, bool m_IsRetryable, Exception m_InnerException)
            : base(m_Message, m_InnerException)
        {
            _isRetryable = m_IsRetryable;
        }

        /// <summary>
        /// Both flags are set independently, so one exception can be both retryable and fatal.
        /// </summary>
        internal ServiceException(string m_Message, bool m_IsRetryable, bool m_IsFatal, Exception m_InnerException)
            : base(m_Message, m_InnerException)
        {
            _isRetryable = m_IsRetryable;
            _isFatal = m_IsFatal;
        }
    }
}
