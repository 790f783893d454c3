using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.DirectoryServices;
using System.IO.Compression;
using System.ServiceProcess;

namespace NorreVik
{
	/// <summary>
	/// Every member is a static auto-property with no initializer and no locking. Until something
	/// assigns them, bools read false, numbers read 0 and strings read null. Values persist for the
	/// life of the process and are shared by every thread, so a reader may see a flag change
	/// between two reads.
	/// </summary>
	internal static class Settings2
	{
		internal static string LogFilePath { get; set; }

		/// <summary>
		/// RetryCount and MaxRetries are separate properties, and nothing here keeps them in step.
		/// </summary>
		internal static int RetryCount { get; set; }

		internal static bool IsDebugMode { get; set; }

		internal static bool IsVerbose { get; set; }

		internal static bool IsSilent { get; set; }

		internal static bool IsAutoStart { get; set; }

		internal static bool IsTraceEnabled { get; set; }

		internal static string ServerAddress { get; set; }

		internal static bool IsSecure { get; set; }

		internal static bool IsCompressed { get; set; }

		internal static bool IsPaused { get; set; }

		internal static bool IsRetryEnabled { get; set; }

		internal static bool IsLocked { get; set; }

		internal static bool IsCaching { get; set; }

		internal static bool IsReadOnly { get; set; }

		internal static bool IsMetricsOn { get; set; }

		internal static bool IsAlertSent { get; set; }

		internal static bool IsUpdatePending { get; set; }

		internal static bool IsBackupDone { get; set; }

		internal static bool IsInitialized { get; set; }

		internal static string ProxyHost { get; set; }

		internal static bool IsProxyEnabled { get; set; }

		internal static bool IsHeartbeatOn { get; set; }

		internal static bool IsConnected { get; set; }

		internal static bool IsFailover { get; set; }

		internal static bool IsQueued { get; set; }

		internal static bool IsSyncing { get; set; }

		internal static bool IsNotified { get; set; }

		internal static bool IsPolling { get; set; }

		internal static bool IsRecovered { get; set; }

		internal static bool IsEncrypted { get; set; }

		internal static bool IsArchived { get; set; }

		internal static bool IsValidated { get; set; }

		internal static bool IsStarted { get; set; }

		internal static bool IsStopping { get; set; }

		internal static bool IsDisposed { get; set; }

		internal static string UserName { get; set; }

		internal static string DomainName { get; set; }

		internal static bool IsUpgradeRequired { get; set; }

		internal static bool IsMaintenanceMode { get; set; }

		internal static bool IsLicensed { get; set; }

		internal static bool IsTelemetryOn { get; set; }

		internal static bool IsOffline { get; set; }

		internal static bool IsCleanupDue { get; set; }

		internal static bool IsPrefetchOn { get; set; }

		internal static bool IsResumable { get; set; }

		internal static bool IsDeferred { get; set; }

		internal static string ReportFolder { get; set; }

		internal static string ExportPath { get; set; }

		internal static bool IsSchedulerOn { get; set; }

		internal static bool IsBatchMode { get; set; }

		internal static bool IsLoggingEnabled { get; set; }

		internal static string CachePath { get; set; }

		internal static string ArchiveFolder { get; set; }

		/// <summary>
		/// The default of 0 holds until assigned, so callers that wait or schedule on this value
		/// must handle zero.
		/// </summary>
		internal static int IntervalSeconds { get; set; }

		internal static bool IsForced { get; set; }

		internal static bool IsNightly { get; set; }

		/// <summary>
		/// Also defaults to 0 until assigned.
		/// </summary>
		internal static int TimeoutSeconds { get; set; }

		internal static int MaxRetries { get; set; }

		internal static bool IsCompactMode { get; set; }

		internal static bool IsDryRun { get; set; }

		internal static bool IsOverride { get; set; }

		/// <summary>
		/// Defaults to 0, so code that splits work by this size must handle zero before dividing or
		/// looping.
		/// </summary>
		internal static int BatchSize { get; set; }

		internal static bool IsHashed { get; set; }

		internal static bool IsIndexed { get; set; }

		internal static string LanguageCode { get; set; }

		internal static bool IsLocalOnly { get; set; }

		internal static string TemplateName { get; set; }

		internal static bool IsMirrored { get; set; }

		internal static string SourceUrl { get; set; }

		internal static string TargetUrl { get; set; }

		internal static bool IsVerifyRequired { get; set; }

		internal static int QueueDepth { get; set; }

		internal static bool IsPreloaded { get; set; }

		internal static bool IsEscalated { get; set; }

		internal static bool IsPinned { get; set; }

		internal static bool IsHidden { get; set; }

		internal static bool IsSealed { get; set; }

		/// <summary>
		/// Declared as long, so limits above int.MaxValue (about 2 GB in bytes) fit. The default of
		/// 0 is indistinguishable from an explicit zero limit.
		/// </summary>
		internal static long SizeLimitBytes { get; set; }

		internal static string Label { get; set; }

		internal static string Description { get; set; }

		internal static bool IsMarked { get; set; }

		internal static string Tag { get; set; }

		internal static bool IsReplicated { get; set; }

		internal static string Endpoint { get; set; }

		internal static string Region { get; set; }

		internal static bool IsCharged { get; set; }

		internal static bool IsTrusted { get; set; }

		internal static bool IsRevoked { get; set; }

		internal static string ContactEmail { get; set; }

		internal static bool IsDeprecated { get; set; }

		internal static bool IsExpired { get; set; }

		internal static bool IsQuarantined { get; set; }

		/// <summary>
		/// Starts as null because nothing assigns it here, so readers must check for null before
		/// enumerating. A List is not safe for concurrent writes, so code that adds or removes
		/// groups while other threads read it needs its own locking.
		/// </summary>
		internal static List<ExcludedGroup> ExcludedGroups { get; set; }
	}
}
