using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using System.Xml;
using ValnoTix.Storage;
using NorreVik.Authentication;
using NorreVik.Nimp;
using Cassia;

namespace NorreVik
{
    public partial class NorreVik : System.ServiceProcess.ServiceBase
    {
        internal static ThrottledEventLog MainLog;
        internal static ThrottledEventLog SessionLog;
        internal static ThrottledEventLog ClientLog;
        internal static ThrottledEventLog UpdateLog;
        internal static ThrottledEventLog SupportLog;
        internal static ThrottledEventLog ErrorLog;
        private System.Timers.Timer tMain;
        private System.Timers.Timer tInterval;
        internal static System.Timers.Timer SessionScanTimer;
        internal static System.Timers.Timer PollTimer;
        internal static System.Timers.Timer RetryTimer;
        internal static System.Timers.Timer RestartTimer;
        private static StorageWatcher ralvetixPipeServer;
        private static StorageWatcher ralvetixPipeServerChildProcess;
        internal static System.Timers.Timer HeartbeatTimer;
        internal static bool IsConsoleMode;
        internal static string LauncherPath;
        internal static string ActiveUser;
        internal static string LastStatus;
        internal static string ProductName;
        internal static string DataRoot;
        internal static string LogRoot;
        internal static string ConfigPath;
        internal static string TargetUser;
        internal static string ServerPath;
        internal static string PendingCommand;
        internal static string LastError;
        internal static bool SuppressLogs;
        internal static bool IsStartupBlocked;
        internal static string SessionMode;
        internal static bool HandleSessionEvents;

        private static readonly ManualResetEvent waitHandle = new ManualResetEvent(false);

        internal static bool IsRunning;
        internal static bool IsUpdating;
        internal static bool IsMaintenance;
        internal static bool IsPaused;
        internal static bool IsRecovering;
        internal static bool IsProcessingFiles;
        internal static bool HasPendingCleanup;

        internal static List<int> ActiveSessionIds;

        internal static List<System.ServiceProcess.SessionChangeDescription> PendingSessionChanges;

        internal static bool IsReadyForSync;

        internal static string LastSessionUser;

        /// <summary>
        /// In console mode this always returns false, so the code paths that start work under a
        /// logon session never run there as well as the console path.
        /// </summary>
        internal static bool IsActiveUserSession()
        {
            // The comparison ignores case, so the stored ActiveUser value matches whatever casing
            // the resource text uses.
            if (!IsConsoleMode)
                return string.Equals(ActiveUser, Text(12612), StringComparison.OrdinalIgnoreCase);

            return false;
        }

        public NorreVik()
        {
            // The two instance timers are created before the constructor body runs anything else,
            // so OnStop can test their Enabled flags even if startup never configured them.
            tMain = new System.Timers.Timer();
            tInterval = new System.Timers.Timer();

            BeforeInitializeComponent();

            // The session-change flag must be set before the service is started; the base class
            // reads it when the service registers.
            CanHandleSessionChangeEvent = true;
            ServiceName = Text(12587);
            EventLogHelper.Initialize();
        }

        /// <summary>
        /// The static constructor runs before any instance member, so every log, timer and list is
        /// non-null by the time OnStart or OnSessionChange can run.
        /// </summary>
        static NorreVik()
        {
            MainLog = new ThrottledEventLog(Text(117888), Text(117835));
            SessionLog = new ThrottledEventLog(Text(117888), Text(117823));
            ClientLog = new ThrottledEventLog(Text(117888), Text(117812));
            UpdateLog = new ThrottledEventLog(Text(117888), Text(118753));
            SupportLog = new ThrottledEventLog(Text(117888), Text(118745));
            ErrorLog = new ThrottledEventLog(Text(117888), Text(118776));

            SessionScanTimer = new System.Timers.Timer();
            PollTimer = new System.Timers.Timer();
            RetryTimer = new System.Timers.Timer();
            RestartTimer = new System.Timers.Timer();
            HeartbeatTimer = new System.Timers.Timer();

            ActiveUser = Text(117827);
            IsStartupBlocked = false;
            SessionMode = Text(118732);
            // Session events are queued rather than handled while this is true; TryStartService
            // clears it once startup has finished.
            HandleSessionEvents = true;

            IsRunning = false;
            IsUpdating = false;
            IsMaintenance = false;
            IsPaused = false;
            IsRecovering = false;
            IsProcessingFiles = false;
            HasPendingCleanup = false;

            ActiveSessionIds = new List<int>();

            PendingSessionChanges = new List<SessionChangeDescription>();

            // Stays true until OnStart replaces it with the result of the domain membership check.
            IsReadyForSync = true;
        }

        private static string Text(int id)
        {
            return ResourceStringTable.GetString(id);
        }

        private static LogonSession CreateLogonSession()
        {
            return LogonSession.Create(ServiceCredentials.Domain, ServiceCredentials.UserName, ServiceCredentials.SecurePassword, LogonType.NewCredentials);
        }

        /// <summary>
        /// Runs the work on a new thread, either directly in console mode or inside a logon session
        /// built from the stored service credentials. Failures to create the logon session are
        /// logged under the given text id and event id and swallowed.
        /// </summary>
        private static void StartThreadWithCredentials(ThreadStart work, int failureTextId, int failureEventId)
        {
            // This branch does not return. The next check ends the method in console mode, because
            // IsActiveUserSession is always false there, so the work is started only once.
            if (IsConsoleMode)
                new Thread(work).Start();

            if (!IsActiveUserSession())
                return;

            try
            {
                // The logon session is disposed as soon as the thread has been started; the method
                // does not wait for the work to finish.
                using (CreateLogonSession())
                {
                    new Thread(work).Start();
                }
            }
            catch (Exception ex)
            {
                MainLog.WriteEntryWithId(Text(failureTextId) + ex.Message, EventLogEntryType.Warning, failureEventId);
            }
        }

        /// <summary>
        /// Startup does only quick, local steps here and hands the slow part to RunRetryLoop on its
        /// own thread, so OnStart returns to the service control manager promptly.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            MainLog.WriteEntryWithId(Text(12564), EventLogEntryType.Information, ConstantTable.e(5));

            EventLogHelper.ReportSetupIssues();
            ServiceInspector.CheckWmiState();
            ServiceBootstrap2.LoadStartupConfiguration();
            PathConfiguration.Initialize();
            ServiceFileManager.EnsureDataDirectories();
            AppAttachManager.LogRegistryStatus();

            try
            {
                // Both watchers are started together in one try block. If the first one throws,
                // the second is never created, and OnStop copes with that through the
                // null-conditional calls.
                ralvetixPipeServer = new StorageWatcher(Text(12524), ServiceFileManager.SharedFilePath);
                ralvetixPipeServer.Start();

                ralvetixPipeServerChildProcess = new StorageWatcher(Text(12479), ServiceFileManager.ConfigFilePath);
                ralvetixPipeServerChildProcess.Start();
            }
            catch (Exception ex02)
            {
                MainLog.WriteEntryWithId(Text(12444) + ex02.Message, EventLogEntryType.Error, ConstantTable.e(16));
            }

            // The domain state read here is used later by OnPrimaryTimerElapsed to skip work once
            // the machine has left the domain.
            IsReadyForSync = DomainManager.CheckDomainMembership();

            if (IsActiveUserSession())
                ServiceCredentials.ApplyStoredCredentials();

            // A blocked start logs to two logs and stops the service before the retry thread is
            // created.
            if (IsStartupBlocked)
            {
                MainLog.WriteEntryWithId(Text(12291), EventLogEntryType.Error, ConstantTable.e(17));
                EventLogHelper.WriteToEventLog(Text(12869), EventLogEntryType.Error, ConstantTable.e(18));

                Stop();

                return;
            }

            Thread t = new Thread(RunRetryLoop);
            t.Start();

            MainLog.WriteEntryWithId(Text(10602), EventLogEntryType.Information, ConstantTable.e(6));
        }

        /// <summary>
        /// Retries TryStartService until it reports success. WaitOne returns true only when
        /// waitHandle is set by OnStop, which ends the loop; a timeout returns false and starts the
        /// next attempt.
        /// </summary>
        internal void RunRetryLoop()
        {
            int attempt = 0;

            do
            {
                attempt += 1;

                if (TryStartService(attempt))
                    return;
            }
            while (!waitHandle.WaitOne(GetRetryDelay(attempt)));
        }

        /// <summary>
        /// Attempts up to and including ConstantTable.e(19) wait e(21) milliseconds. Every later
        /// attempt waits e(20) milliseconds.
        /// </summary>
        private static int GetRetryDelay(int attempt)
        {
            if (attempt > ConstantTable.e(19))
                return ConstantTable.e(20);

            return ConstantTable.e(21);
        }

        /// <summary>
        /// Startup may go on only once the launcher path is reachable; the configuration paths are
        /// then derived from it again.
        /// </summary>
        private bool InitializeEnvironment()
        {
            if (!WatchdogHelper.WaitForPathReady())
                return false;

            PathConfiguration.Initialize();
            return true;
        }

        /// <summary>
        /// Returns true when the service is fully set up or has been stopped because startup is
        /// blocked. Returns false only when initialization failed or the license check did not
        /// pass, which makes RunRetryLoop try again.
        /// </summary>
        private bool TryStartService(int attempt)
        {
            bool initialized = false;

            if (IsActiveUserSession())
            {
                try
                {
                    using (CreateLogonSession())
                    {
                        initialized = InitializeEnvironment();
                    }
                }
                catch (Exception ex)
                {
                    MainLog.WriteEntryWithId(Text(10440) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(23));
                }
            }
            else
            {
                initialized = InitializeEnvironment();
            }

            // The three storage paths are rebuilt under the machine's own folder whenever Tag is
            // set. This runs even on failed attempts, so each retry sees the same paths.
            if (!string.IsNullOrEmpty(Settings2.Tag))
            {
                PathConfiguration.SettingsPath = StoragePath.Combine(Settings2.Tag, new[] { Text(7681), Environment.MachineName, Text(507) });
                PathConfiguration.StatePath = StoragePath.Combine(Settings2.Tag, new[] { Text(7681), Environment.MachineName, Text(494) });
                PathConfiguration.WorkingDirectory = StoragePath.Combine(Settings2.Tag, new[] { Text(7681), Environment.MachineName, Text(450) });
            }

            SetAuthenticationStatus(Text(347));

            // Everything inside this block runs at most once, because a true return ends the retry
            // loop. Timer handlers are attached only here, so they are never attached twice.
            if (initialized && LicenseChecker.IsEvaluation)
            {
                if (Settings2.IsDebugMode)
                {
                    ServiceInspector.CheckServiceStartType();
                    SystemConfigurator.LoadConfiguration();
                    SystemConfigurator.RunBootstrapScript();

                    if (!Settings2.IsEncrypted)
                        SystemConfigurator.RepairServices();
                    else
                        SessionLog.WriteEntryWithId(Text(331), EventLogEntryType.Information, ConstantTable.e(24));
                }

                if (Settings2.IsVerbose)
                {
                    if (!Settings2.IsLoggingEnabled)
                        ServiceBootstrap.Initialize();
                    else
                        ClientLog.WriteEntryWithId(Text(170), EventLogEntryType.Information, ConstantTable.e(25));
                }

                ConfigFlagReader.IsMarkerPresent();

                if (Settings2.IsMirrored)
                    SessionMode = ServiceJobs.ReadConfigFile();

                EnsureDirectory();

                if (IsActiveUserSession())
                {
                    try
                    {
                        using (CreateLogonSession())
                        {
                            if (ServiceFileManager.DirectoryExists(LauncherPath))
                                new Thread(RunMonitorLoop).Start();
                            else
                                MainLog.WriteEntryWithId(Text(16), EventLogEntryType.Warning, ConstantTable.e(26));
                        }
                    }
                    catch (Exception ex)
                    {
                        MainLog.WriteEntryWithId(Text(10440) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(27));
                    }
                }
                else
                {
                    if (ServiceFileManager.DirectoryExists(LauncherPath))
                        new Thread(RunMonitorLoop).Start();
                    else
                        MainLog.WriteEntryWithId(Text(681), EventLogEntryType.Warning, ConstantTable.e(23));
                }

                if (Settings2.TemplateName != Text(1508))
                {
                    double primaryInterval = Convert.ToDouble(Settings2.TemplateName) * ConstantTable.h(0) * ConstantTable.h(1);
                    tMain.AutoReset = true;
                    tMain.Interval = primaryInterval;
                    tMain.Elapsed += OnPrimaryTimerElapsed;
                    tMain.Start();
                }

                if (Settings2.IsMarked && Settings2.Label != Text(1243))
                {
                    // Label is scaled by h(1) to give milliseconds. The timer starts only when
                    // IsMarked is set and Label differs from the resource default.
                    double pollInterval = Convert.ToDouble(Settings2.Label) * ConstantTable.h(1);
                    tInterval.AutoReset = true;
                    tInterval.Interval = pollInterval;
                    tInterval.Elapsed += OnPollTimerElapsed;
                    tInterval.Start();
                }
                else
                {
                    MainLog.WriteEntryWithId(Text(2943), EventLogEntryType.Information, ConstantTable.e(28));
                }

                if (Settings2.IsAutoStart)
                {
                    // MaxRetries is used as the retry timer period, scaled by h(1), and not as a
                    // count.
                    double retryInterval = Convert.ToDouble(Settings2.MaxRetries) * ConstantTable.h(1);
                    RetryTimer.AutoReset = true;
                    RetryTimer.Interval = retryInterval;
                    RetryTimer.Elapsed += OnRetryTimerElapsed;
                    RetryTimer.Start();
                }

                if (Settings2.IsReplicated || Settings2.IsRevoked)
                {
                    if (Settings2.IsReplicated)
                        ProcessMonitor.Start();

                    double restartMinutes;
                    // Falls back to h(3) minutes when Region is not a number or is below h(2). For
                    // example, a Region of "abc" gives an interval of h(3) * h(4) milliseconds.
                    if (!double.TryParse(Settings2.Region, out restartMinutes) || restartMinutes < ConstantTable.h(2))
                        restartMinutes = ConstantTable.h(3);

                    RestartTimer.AutoReset = true;
                    RestartTimer.Interval = restartMinutes * ConstantTable.h(4);
                    RestartTimer.Elapsed += OnRestartTimerElapsed;
                    RestartTimer.Start();
                }

                if (Settings2.IsTraceEnabled)
                {
                    double heartbeatInterval = Convert.ToDouble(Settings2.BatchSize) * ConstantTable.h(1);
                    HeartbeatTimer.AutoReset = true;
                    HeartbeatTimer.Interval = heartbeatInterval;
                    HeartbeatTimer.Elapsed += OnHeartbeatElapsed;
                    HeartbeatTimer.Start();
                }

                if (Settings2.IsDebugMode)
                {
                    SessionScanTimer.AutoReset = true;
                    SessionScanTimer.Interval = ConstantTable.h(5);
                    SessionScanTimer.Elapsed += OnSessionScanElapsed;
                    SessionScanTimer.Start();
                    PollTimer.AutoReset = true;
                    PollTimer.Interval = ConstantTable.h(6);
                    PollTimer.Elapsed += OnSecondaryScanElapsed;
                    PollTimer.Start();
                }

                // Checked again here because startup steps above can set IsStartupBlocked.
                // Returning true keeps the retry loop from restarting a stopped service.
                if (IsStartupBlocked)
                {
                    MainLog.WriteEntryWithId(Text(2863), EventLogEntryType.Error, ConstantTable.e(29));
                    EventLogHelper.WriteToEventLog(Text(2765), EventLogEntryType.Error, ConstantTable.e(RegOpenKeyFixNumberDivideBy1000));
                    Stop();
                    return true;
                }

                try
                {
                    // A missing or unreadable file version only changes the log text; it never
                    // fails startup.
                    string fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
                    MainLog.WriteEntryWithId(Text(2596) + fileVersion, EventLogEntryType.Information, ConstantTable.e(31));
                }
                catch
                {
                    MainLog.WriteEntryWithId(Text(3565), EventLogEntryType.Information, ConstantTable.e(31));
                }

                // The flag must be cleared before the queue is drained. Any session event that
                // arrives during the drain is then handled directly instead of being queued and
                // left behind.
                HandleSessionEvents = false;
                ProcessPendingSessionChanges();
                return true;
            }

            // Uses the same delay as RunRetryLoop will wait next, divided by e(8) for the log
            // message.
            int delaySeconds = GetRetryDelay(attempt) / ConstantTable.e(8);
            MainLog.WriteEntryWithId(string.Concat(new[]
            {
                Text(3518), attempt.ToString(),
                Text(3348), delaySeconds.ToString(),
                Text(3263), ConstantTable.e(19).ToString(),
                Text(3127), ConstantTable.e(34).ToString(),
                Text(32094), ConstantTable.e(35).ToString(),
                Text(18567), LicenseChecker.IsEvaluation.ToString()
            }), EventLogEntryType.Warning, ConstantTable.e(37));

            return false;
        }

        internal void EnsureDirectory()
        {
            try
            {
                // An empty Description falls back to the resource default before the suffix is
                // appended.
                string path = (string.IsNullOrEmpty(Settings2.Description) ? Text(43451) : Settings2.Description) + Text(43411);

                if (Directory.Exists(path))
                {
                    MainLog.WriteEntryWithId(Text(43393) + path, EventLogEntryType.Information, ConstantTable.e(39));
                    AppControlDeployer.ReportCleanup();
                }
                else
                {
                    MainLog.WriteEntryWithId(Text(43320) + path + Text(43149), EventLogEntryType.Information, ConstantTable.e(40));
                }
            }
            catch (Exception ex)
            {
                MainLog.WriteEntryWithId(Text(64132) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(41));
            }
        }

        /// <summary>
        /// Runs once per successful start on its own thread. It returns early when the license
        /// check fails, when the system tick count has reached SizeLimitBytes, or when neither the
        /// mode nor the source matches.
        /// </summary>
        internal void RunMonitorLoop()
        {
            if (!LicenseChecker.IsEvaluation)
            {
                MainLog.WriteEntryWithId(Text(50416), EventLogEntryType.Warning, ConstantTable.e(57));
                return;
            }

            // Environment.TickCount is the time since boot in milliseconds and wraps to negative
            // after about 24.9 days. In that case it falls below any positive limit again.
            long startTick = Environment.TickCount;

            if (startTick >= Settings2.SizeLimitBytes)
            {
                if (SuppressLogs)
                    MainLog.WriteEntryWithId(Text(50644) + startTick.ToString() + Text(50473), EventLogEntryType.Warning, ConstantTable.e(56));
                return;
            }

            bool modeMatches = SessionMode == Text(64621) || SessionMode == Text(65485) || Settings2.SourceUrl == Text(65478);

            if (!modeMatches)
            {
                if (SuppressLogs)
                    MainLog.WriteEntryWithId(Text(49878) + SessionMode + Text(49781) + Settings2.SourceUrl, EventLogEntryType.Warning, ConstantTable.e(54));

                MainLog.WriteEntryWithId(Text(65469) + Settings2.SizeLimitBytes.ToString() + Text(49746), EventLogEntryType.Information, ConstantTable.e(55));
                return;
            }

            // The registry flag is enabled here and disabled at the end of the method. An
            // exception in between leaves it enabled.
            if (Settings2.IsEscalated)
                ServiceJobs.EnableRegistryFlag();

            if (Settings2.IsInitialized || Settings2.IsStarted)
            {
                MainLog.WriteEntryWithId(Text(65469) + Settings2.SizeLimitBytes.ToString() + Text(65348), EventLogEntryType.Information, ConstantTable.e(42));

                if (Settings2.IsDebugMode && Settings2.IsInitialized)
                {
                    SessionLog.WriteEntryWithId(Text(65332), EventLogEntryType.Information, ConstantTable.e(43));
                    ServiceJobs.PurgeAppvDirectory();
                }

                if (Settings2.IsVerbose && Settings2.IsStarted)
                {
                    ClientLog.WriteEntryWithId(Text(65301), EventLogEntryType.Information, ConstantTable.e(44));
                    ServiceJobs.RemoveMsixPackages();
                }

                if (Settings2.IsPreloaded)
                    StartWorkers(false, true, false);
            }

            // The three blocks below can each call StartWorkers in one pass. The first block and
            // the two SessionMode checks are independent conditions, not alternatives.
            if (!Settings2.IsInitialized && !Settings2.IsStarted && Settings2.SourceUrl != Text(64621) && Settings2.IsPreloaded)
            {
                if (SessionMode == Text(65485))
                {
                    if (Settings2.IsDebugMode)
                        SessionLog.WriteEntryWithId(Text(65469) + Settings2.SizeLimitBytes.ToString() + Text(65269), EventLogEntryType.Information, ConstantTable.e(45));

                    if (Settings2.IsVerbose)
                        ClientLog.WriteEntryWithId(Text(65469) + Settings2.SizeLimitBytes.ToString() + Text(65041), EventLogEntryType.Information, ConstantTable.e(46));

                    StartWorkers(false, true, false);
                }

                if (SessionMode == Text(57367))
                {
                    if (Settings2.IsDebugMode)
                        SessionLog.WriteEntryWithId(Text(57359) + Settings2.SizeLimitBytes.ToString() + Text(56326), EventLogEntryType.Information, ConstantTable.e(47));

                    if (Settings2.IsVerbose)
                        ClientLog.WriteEntryWithId(Text(57359) + Settings2.SizeLimitBytes.ToString() + Text(57175), EventLogEntryType.Information, ConstantTable.e(48));

                    StartWorkers(false, true, false);
                }
            }

            if (!Settings2.IsInitialized && !Settings2.IsStarted && Settings2.SourceUrl == Text(64621) && Settings2.IsPreloaded)
            {
                if (Settings2.IsDebugMode)
                    SessionLog.WriteEntryWithId(Text(65469) + Settings2.SizeLimitBytes.ToString() + Text(56918), EventLogEntryType.Information, ConstantTable.e(49));

                if (Settings2.IsVerbose)
                    ClientLog.WriteEntryWithId(Text(65469) + Settings2.SizeLimitBytes.ToString() + Text(49622), EventLogEntryType.Information, ConstantTable.e(50));

                StartWorkers(false, true, false);
            }

            if (!Settings2.IsPreloaded)
            {
                if (Settings2.IsDebugMode)
                    SessionLog.WriteEntryWithId(Text(65469) + Settings2.SizeLimitBytes.ToString() + Text(49497), EventLogEntryType.Information, ConstantTable.e(51));

                if (Settings2.IsVerbose)
                    ClientLog.WriteEntryWithId(Text(65469) + Settings2.SizeLimitBytes.ToString() + Text(49333), EventLogEntryType.Information, ConstantTable.e(52));
            }

            if (Settings2.IsDebugMode && Settings2.IsConnected)
                SessionLog.WriteEntryWithId(Text(50083), EventLogEntryType.Information, ConstantTable.e(53));

            if (Settings2.IsVerbose && Settings2.IsMaintenanceMode)
                ClientLog.WriteEntryWithId(Text(50083), EventLogEntryType.Information, ConstantTable.e(53));

            if (Settings2.IsEscalated)
                ServiceJobs.DisableRegistryFlag();
        }

        /// <summary>
        /// The order matters. Signalling waitHandle first ends a retry loop that is still waiting,
        /// so no new timers are started while the others are being stopped.
        /// </summary>
        protected override void OnStop()
        {
            waitHandle.Set();

            if (tMain.Enabled)
                tMain.Stop();

            if (tInterval.Enabled)
                tInterval.Stop();

            if (RetryTimer.Enabled)
                RetryTimer.Stop();

            if (SessionScanTimer.Enabled)
                SessionScanTimer.Stop();

            if (PollTimer.Enabled)
                PollTimer.Stop();

            if (HeartbeatTimer.Enabled)
                HeartbeatTimer.Stop();

            // Failures while stopping the restart timer or the process monitor are ignored, so the
            // shutdown continues.
            try
            {
                if (RestartTimer.Enabled)
                    RestartTimer.Stop();

                if (Settings2.IsReplicated)
                    ProcessMonitor.Stop();
            }
            catch
            {
            }

            try
            {
                // Extra shutdown time is requested before WaitForIdle, which may block, so the
                // service control manager does not treat the stop as hung.
                if (DocumentSync.IsEnabled)
                    RequestAdditionalTime(ConstantTable.e(58));

                DocumentSync.WaitForIdle();
            }
            catch (Exception ex)
            {
                ErrorLog.WriteEntryWithId(Text(53096) + ex.Message, EventLogEntryType.Error, ConstantTable.e(59));
            }

            try
            {
                ralvetixPipeServer?.Stop();
            }
            catch
            {
            }

            try
            {
                ralvetixPipeServerChildProcess?.Stop();
            }
            catch
            {
            }

            MainLog.WriteEntryWithId(Text(53012), EventLogEntryType.Information, ConstantTable.e(60));
        }

        /// <summary>
        /// While startup is still running, only logon and unlock events are kept, and they wait in
        /// PendingSessionChanges. Other reasons, logoff included, are dropped until startup has
        /// finished.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            if (!HandleSessionEvents)
            {
                HandleSessionChange(changeDescription);
                return;
            }

            if (changeDescription.Reason != SessionChangeReason.SessionUnlock && changeDescription.Reason != SessionChangeReason.SessionLogon)
                return;

            bool alreadyQueued = false;

            // The same reason for the same session is queued only once, so repeated unlocks
            // collapse into one entry and log one warning.
            lock (PendingSessionChanges)
            {
                foreach (SessionChangeDescription item in PendingSessionChanges)
                {
                    if (item.Reason != changeDescription.Reason)
                        continue;

                    if (item.SessionId != changeDescription.SessionId)
                        continue;

                    alreadyQueued = true;
                    break;
                }

                if (!alreadyQueued)
                    PendingSessionChanges.Add(changeDescription);
            }

            if (!alreadyQueued)
            {
                MainLog.WriteEntryWithId(Text(52829) + changeDescription.Reason.ToString() +
                                         Text(77935) + changeDescription.SessionId.ToString(), EventLogEntryType.Warning, ConstantTable.e(61));
            }
        }

        /// <summary>
        /// Drains the startup queue. Events for sessions that have since closed are logged and
        /// skipped, not handled.
        /// </summary>
        private void ProcessPendingSessionChanges()
        {
            try
            {
                List<SessionChangeDescription> pending;

                lock (PendingSessionChanges)
                {
                    if (PendingSessionChanges.Count == 0)
                        return;

                    // The queue is copied and cleared under the lock, and the slow Terminal
                    // Services calls run outside it, so OnSessionChange is never blocked behind
                    // them.
                    pending = new List<SessionChangeDescription>(PendingSessionChanges);
                    PendingSessionChanges.Clear();
                }

                List<int> existingSessionIds = new List<int>();

                using (ITerminalServer server = new TerminalServicesManager().GetLocalServer())
                {
                    server.Open();

                    foreach (ITerminalServicesSession session in server.GetSessions())
                        existingSessionIds.Add(session.SessionId);
                }

                foreach (SessionChangeDescription change in pending)
                {
                    if (existingSessionIds.Contains(change.SessionId))
                    {
                        MainLog.WriteEntryWithId(Text(77837), EventLogEntryType.Information, ConstantTable.e(14));
                        HandleSessionChange(change);
                        continue;
                    }

                    MainLog.WriteEntryWithId(Text(78884) + change.Reason.ToString() + Text(79684) + change.SessionId.ToString() + Text(79644),
                                             EventLogEntryType.Warning, ConstantTable.e(62));
                }
            }
            catch (Exception ex)
            {
                MainLog.WriteEntryWithId(Text(79552) + ex.Message, EventLogEntryType.Error, ConstantTable.e(63));
            }
        }

        /// <summary>
        /// Logoff, when replication or revocation is set, triggers a background push to central
        /// storage. After that the method continues with the common handling below it.
        /// </summary>
        internal void HandleSessionChange(SessionChangeDescription change)
        {
            if (change.Reason == SessionChangeReason.SessionLogoff && (Settings2.IsReplicated || Settings2.IsRevoked))
            {
                try
                {
                    if (IsConsoleMode)
                    {
                        new Thread(() => CentralSync.SyncToCentral()) { IsBackground = true }.Start();
                    }
                    else if (IsActiveUserSession())
                    {
                        using (CreateLogonSession())
                        {
                            new Thread(() => CentralSync.SyncToCentral()) { IsBackground = true }.Start();
                        }
                    }

                    if (SuppressLogs)
                        MainLog.WriteEntryWithId(Text(79365) + change.SessionId.ToString(), EventLogEntryType.Information, ConstantTable.e(64));
                }
                catch (Exception ex)
                {
                    if (SuppressLogs)
                        MainLog.WriteEntryWithId(Text(80150) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(65));
                }
            }

            // When none of the three modes is on, logon, unlock and logoff handling all stop here,
            // after any central sync has already started.
            if (!Settings2.IsDebugMode && !Settings2.IsVerbose && !Settings2.IsTraceEnabled)
            {
                MainLog.WriteEntryWithId(Text(80802), EventLogEntryType.Information, ConstantTable.e(69));
                return;
            }

            try
            {
                // Unlock is acted on only in full handling. Otherwise only logon is handled, and
                // in both cases a logon is processed only when IsQuarantined is set.
                bool fullHandling = (Settings2.IsDebugMode && Settings2.IsSyncing) ||
                                    (Settings2.IsVerbose && Settings2.IsCleanupDue) ||
                                    Settings2.IsTraceEnabled;

                if (fullHandling)
                {
                    if (change.Reason == SessionChangeReason.SessionUnlock || change.Reason == SessionChangeReason.SessionLogon)
                    {
                        if (change.Reason == SessionChangeReason.SessionLogon && !Settings2.IsQuarantined)
                        {
                            MainLog.WriteEntryWithId(Text(80048) + change.SessionId.ToString(), EventLogEntryType.Information, ConstantTable.e(66));
                        }
                        else
                        {
                            MainLog.WriteEntryWithId(Text(79925) + change.Reason.ToString() + Text(79907) + change.SessionId.ToString(),
                                                     EventLogEntryType.Information, ConstantTable.e(67));
                            HandleSessionLogon(change);
                        }
                    }
                }
                else if (change.Reason == SessionChangeReason.SessionLogon)
                {
                    if (!Settings2.IsQuarantined)
                    {
                        MainLog.WriteEntryWithId(Text(80048) + change.SessionId.ToString(), EventLogEntryType.Information, ConstantTable.e(66));
                    }
                    else
                    {
                        MainLog.WriteEntryWithId(Text(80892) + change.Reason.ToString() + Text(79907) + change.SessionId.ToString(),
                                                 EventLogEntryType.Information, ConstantTable.e(68));
                        HandleSessionLogon(change);
                    }
                }

                if (Settings2.IsVerbose && Settings2.IsDeferred && change.Reason == SessionChangeReason.SessionLogoff)
                    StartDeferredWork();

                if (change.Reason == SessionChangeReason.SessionLogoff && DocumentSync.IsEnabled)
                {
                    // The session id is copied to a local variable so the thread captures a fixed
                    // value and not the change object.
                    int sessionId = change.SessionId;
                    Thread syncThread = new Thread(() => SyncSessionDocuments(sessionId));
                    syncThread.IsBackground = true;
                    syncThread.Start();
                }
            }
            catch (Exception ex)
            {
                MainLog.WriteEntryWithId(Text(80871) + ex.Message, EventLogEntryType.Error, ConstantTable.e(63));
            }
        }

        /// <summary>
        /// Runs on a background thread after logoff. It returns quietly when the session has no
        /// user or when the account is local, meaning the part before the separator equals the
        /// machine name.
        /// </summary>
        private static void SyncSessionDocuments(int sessionId)
        {
            try
            {
                if (!DocumentSync.IsEnabled)
                    return;

                string userName = null;

                using (ITerminalServer server = new TerminalServicesManager().GetLocalServer())
                {
                    server.Open();
                    ITerminalServicesSession session = server.GetSession(sessionId);
                    userName = session?.UserAccount?.ToString();
                }

                if (string.IsNullOrEmpty(userName))
                {
                    if (SuppressLogs)
                        ErrorLog.WriteEntryWithId(Text(80999) + sessionId.ToString() + Text(81754), EventLogEntryType.Information, ConstantTable.e(70));
                    return;
                }

                if (userName.Contains(Text(74070)) &&
                    string.Equals(userName.Split((char)ConstantTable.e(71))[0], Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                Action syncAction = () => ResolveAndLaunch(sessionId, userName);

                // This branch does not return. In console mode the IsActiveUserSession check that
                // follows is false, so the action runs only once.
                if (IsConsoleMode)
                    syncAction();

                if (IsActiveUserSession())
                {
                    try
                    {
                        using (CreateLogonSession())
                        {
                            syncAction();
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.WriteEntryWithId(Text(74064) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(72));
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteEntryWithId(Text(73923) + sessionId.ToString() + Text(74713) + ex.Message, EventLogEntryType.Error, ConstantTable.e(59));
            }
        }

        /// <summary>
        /// Stops without syncing when the host is in an excluded group or when no host could be
        /// resolved. The exclusion check runs first, so a request with an excluded host never
        /// produces the missing-host warning.
        /// </summary>
        private static void ResolveAndLaunch(int sessionId, string userName)
        {
            SessionRequest request = AppAttachManager.GetGroupsWithFallback(sessionId, userName);

            string excludedGroup;
            if (request != null && SessionRegistry.TryGetExcludedGroup(request.Host, out excludedGroup))
            {
                if (SuppressLogs)
                {
                    ErrorLog.WriteEntryWithId(string.Concat(new[]
                    {
                        Text(12743), userName, Text(12598), sessionId.ToString(), Text(14005), excludedGroup, Text(13950)
                    }), EventLogEntryType.Information, ConstantTable.e(70));
                }
                return;
            }

            if (request == null || string.IsNullOrEmpty(request.Host))
            {
                ErrorLog.WriteEntryWithId(string.Concat(new[]
                {
                    Text(13939), userName, Text(12598), sessionId.ToString(), Text(13880)
                }), EventLogEntryType.Warning, ConstantTable.e(109));
                return;
            }

            DocumentSync.SyncFolder(sessionId, userName, request, null, false);
        }

        private static void StartSessionWatch(string userName, int sessionId)
        {
            MainLog.WriteEntryWithId(Text(74428) + userName + Text(74395) + sessionId.ToString() + Text(74376),
                                     EventLogEntryType.Information, ConstantTable.e(73));

            try
            {
                new Thread(() => WatchSessionLoop(userName, sessionId)) { IsBackground = true }.Start();
            }
            catch (Exception ex)
            {
                MainLog.WriteEntryWithId(Text(74294) + userName + Text(74395) + sessionId.ToString() + Text(74266) + ex.Message,
                                         EventLogEntryType.Warning, ConstantTable.e(74));
            }
        }

        /// <summary>
        /// Waits for a session id already held in ActiveSessionIds to be released. It checks every
        /// e(8) milliseconds for up to h(3) minutes and then processes the logon once it has
        /// claimed the id.
        /// </summary>
        private static void WatchSessionLoop(string userName, int sessionId)
        {
            try
            {
                Stopwatch stopwatch = Stopwatch.StartNew();

                while (stopwatch.Elapsed.TotalMinutes < ConstantTable.h(3))
                {
                    Thread.Sleep(ConstantTable.e(8));

                    bool added = false;

                    // Adding the id under the lock is the claim. Only the thread that adds it goes
                    // on; everyone else keeps waiting.
                    lock (ActiveSessionIds)
                    {
                        if (!ActiveSessionIds.Contains(sessionId))
                        {
                            ActiveSessionIds.Add(sessionId);
                            added = true;
                        }
                    }

                    if (!added)
                        continue;

                    // The session may have been reused by another user while this loop waited. In
                    // that case the claim is released and the logon is dropped.
                    if (!IsSessionOwnedBy(userName, sessionId))
                    {
                        lock (ActiveSessionIds)
                        {
                            ActiveSessionIds.Remove(sessionId);
                        }

                        MainLog.WriteEntryWithId(Text(12649) + userName + Text(14199) + sessionId.ToString() + Text(14160),
                                                 EventLogEntryType.Warning, ConstantTable.e(74));
                        return;
                    }

                    AppAttachManager.ProcessUserSession(userName, sessionId, true, false, true, false, false);
                    return;
                }

                MainLog.WriteEntryWithId(Text(12649) + userName + Text(14199) + sessionId.ToString() + Text(14113),
                                         EventLogEntryType.Warning, ConstantTable.e(74));
            }
            catch (Exception ex)
            {
                MainLog.WriteEntryWithId(Text(12649) + userName + Text(14199) + sessionId.ToString() + Text(14029) + ex.Message,
                                         EventLogEntryType.Warning, ConstantTable.e(74));
            }
        }

        /// <summary>
        /// Any error while querying Terminal Services counts as a match, so a failed lookup never
        /// drops a logon.
        /// </summary>
        private static bool IsSessionOwnedBy(string userName, int sessionId)
        {
            try
            {
                using (ITerminalServer server = new TerminalServicesManager().GetLocalServer())
                {
                    server.Open();
                    ITerminalServicesSession session = server.GetSession(sessionId);
                    string account = session?.UserAccount?.ToString();
                    return string.Equals(account, userName, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Session handling is skipped in the excluded SessionMode, when the license check fails,
        /// when the session has no user account, and for local machine accounts.
        /// </summary>
        internal void HandleSessionLogon(SessionChangeDescription change)
        {
            if (SessionMode == Text(75107))
            {
                MainLog.WriteEntryWithId(Text(75616), EventLogEntryType.Information, ConstantTable.e(80));
                return;
            }

            if (!LicenseChecker.IsEvaluation)
            {
                MainLog.WriteEntryWithId(Text(75726), EventLogEntryType.Warning, ConstantTable.e(79));
                return;
            }

            using (ITerminalServer server = new TerminalServicesManager().GetLocalServer())
            {
                server.Open();
                ITerminalServicesSession session = server.GetSession(change.SessionId);
                string userName = session.UserAccount?.ToString();
                bool isDomainUser = true;

                if (userName == null)
                {
                    MainLog.WriteEntryWithId(Text(75034) + change.SessionId.ToString() + Text(74991), EventLogEntryType.Warning, ConstantTable.e(76));
                    return;
                }

                if (userName.Contains(Text(75094)))
                {
                    try
                    {
                        // The part of the account name before the separator is compared with the
                        // machine name, ignoring case. A match marks a local account, which is not
                        // handled.
                        if (userName.Split((char)ConstantTable.e(71))[0].ToLower().Equals(Environment.MachineName.ToLower()))
                            isDomainUser = false;
                    }
                    catch (Exception ex)
                    {
                        MainLog.WriteEntryWithId(Text(75088) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(75));
                    }
                }

                if (!isDomainUser)
                    return;

                int sessionId = session.SessionId;
                bool isLogon = change.Reason == SessionChangeReason.SessionLogon;

                // This branch does not return; the IsActiveUserSession check below ends the method
                // in console mode.
                if (IsConsoleMode)
                    LaunchUserSession(userName, sessionId, isLogon);

                if (!IsActiveUserSession())
                    return;

                try
                {
                    using (CreateLogonSession())
                    {
                        LaunchUserSession(userName, sessionId, isLogon);
                    }
                }
                catch (Exception ex)
                {
                    MainLog.WriteEntryWithId(Text(74888) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(78));
                }
            }
        }

        private static void LaunchUserSession(string userName, int sessionId, bool isLogon)
        {
            if (Settings2.IsDebugMode || Settings2.IsVerbose)
                AppAttachManager.TryLoadRules(Text(74953));

            if (Settings2.IsTraceEnabled)
                SettingsSync.LoadUserSettings();

            // The Contains check runs outside the lock, so two callers can both pass it for the
            // same id. The Add under the lock protects only the list itself.
            if (!ActiveSessionIds.Contains(sessionId))
            {
                lock (ActiveSessionIds)
                {
                    ActiveSessionIds.Add(sessionId);
                }

                // Logon and unlock pass different flag sets to ProcessUserSession.
                if (isLogon)
                    new Thread(() => AppAttachManager.ProcessUserSession(userName, sessionId, true, false, true, false, false)).Start();
                else
                    new Thread(() => AppAttachManager.ProcessUserSession(userName, sessionId, false, true, false, true, false)).Start();
            }
            else if (isLogon)
            {
                StartSessionWatch(userName, sessionId);
            }
            else
            {
                MainLog.WriteEntryWithId(Text(74950) + userName + Text(74907) + sessionId.ToString(), EventLogEntryType.Warning, ConstantTable.e(77));
            }
        }

        internal void StartDeferredWork()
        {
            Thread t = new Thread(() => AppControlDeployer.LogOffUserSessions());
            t.Start();
        }

        private static void RunItemSyncWithTimeout()
        {
            if (!Settings2.IsDebugMode || !Settings2.IsMetricsOn)
                return;

            if (IsUpdating)
            {
                SessionLog.WriteEntryWithId(Text(76471), EventLogEntryType.Information, ConstantTable.e(81));
                return;
            }

            IsUpdating = true;

            Thread t = new Thread(() => AppControlDeployer.SyncDeploymentConfigs());
            t.Start();

            // The join only limits how long this caller waits. The sync thread keeps running after
            // the timeout.
            if (!t.Join(TimeSpan.FromMinutes(ConstantTable.h(7))))
                SessionLog.WriteEntryWithId(Text(76778), EventLogEntryType.Information, ConstantTable.e(81));
        }

        /// <summary>
        /// Reads one command file from SettingsPath, runs the matching action and deletes the file.
        /// IsProcessingFiles keeps two runs from overlapping. HasPendingCleanup, once set by a
        /// failed delete, makes every later call return at once.
        /// </summary>
        internal void ApplyConfigFromStorage()
        {
            if (HasPendingCleanup)
            {
                if (SuppressLogs)
                    MainLog.WriteEntryWithId(Text(96602), EventLogEntryType.Warning, ConstantTable.e(86));
                return;
            }

            if (IsProcessingFiles)
            {
                if (SuppressLogs)
                    MainLog.WriteEntryWithId(Text(96703), EventLogEntryType.Warning, ConstantTable.e(85));
                return;
            }

            IsProcessingFiles = true;

            try
            {
                IStorageProvider provider = StorageProvider.ForPath(PathConfiguration.SettingsPath);

                if (provider.FileExists(PathConfiguration.SettingsPath))
                {
                    if (SuppressLogs)
                        MainLog.WriteEntryWithId(Text(77088), EventLogEntryType.Warning, ConstantTable.e(54));

                    // The command stays empty when the file has no command node. In that case no
                    // exact match below applies.
                    string command = "";
                    XmlDocument document = new XmlDocument();

                    using (Stream stream = provider.OpenRead(PathConfiguration.SettingsPath))
                    {
                        document.Load(stream);
                    }

                    XmlNode root = document.SelectSingleNode(Text(76972));

                    // SelectSingleNode on a missing root returns null, which throws here. The
                    // outer catch then logs the error only when SuppressLogs is set.
                    if (root.SelectSingleNode(Text(76971)) != null)
                    {
                        command = LicenseChecker.DecryptPayload(root.SelectSingleNode(Text(76971)).InnerText) ?? "";

                        if (SuppressLogs)
                            MainLog.WriteEntryWithId(Text(76905) + command, EventLogEntryType.Warning, ConstantTable.e(54));
                    }

                    try
                    {
                        // Opening and closing a write handle on WorkingDirectory only touches it.
                        // Any failure is ignored so the command still runs.
                        using (StorageProvider.ForPath(PathConfiguration.WorkingDirectory).OpenWrite(PathConfiguration.WorkingDirectory))
                        {
                        }
                    }
                    catch
                    {
                    }

                    // Each comparison is a separate if, not an else-if chain. A command that
                    // matches more than one exact value or prefix runs each matching action.
                    if (command == Text(77823))
                        InventoryService.CollectInventory(Text(77771));
                    if (command == Text(77746))
                        InventoryService.CollectInventory(Text(77727));
                    if (command == Text(77716))
                        InventoryService.CollectInventory(Text(77690));
                    if (command == Text(77672))
                        InventoryService.CollectInventory(Text(77648));
                    if (command == Text(77640))
                        InventoryService.CollectInventory(Text(77619));
                    if (command == Text(77606))
                        SessionInventoryExporter.Export(Text(77771));
                    if (command == Text(77584))
                        SessionInventoryExporter.Export(Text(77727));
                    if (command == Text(77570))
                        SessionInventoryExporter.Export(Text(77690));
                    if (command == Text(77541))
                        InventoryService.WriteVersionConfig();
                    if (command == Text(77523))
                        ConfigUpdater.UpdateConfiguration(Text(77771));
                    if (command == Text(77496))
                        ConfigUpdater.UpdateConfiguration(Text(77727));
                    if (command == Text(77477))
                        ConfigUpdater.UpdateConfiguration(Text(77457));
                    if (command == Text(77425))
                        EventReportExporter.ExportEvents(Text(77398));
                    if (command == Text(77371))
                        EventReportExporter.ExportEvents(Text(77342));
                    if (command == Text(70116))
                        EventReportExporter.ExportEvents(Text(69959));
                    if (command == Text(69946))
                    {
                        MainLog.WriteEntryWithId(Text(69902), EventLogEntryType.Information, ConstantTable.e(13));
                        StartWorkers(true, true, true);
                    }
                    if (command.StartsWith(Text(70423)))
                        Calculator2.Apply(Text(70376), command);
                    if (command.StartsWith(Text(70366)))
                        Calculator2.Apply(Text(70336), command);
                    if (command.StartsWith(Text(70327)))
                        Calculator2.Apply(Text(70292), command);

                    try
                    {
                        // The file must be deleted, or the next poll would run the same command
                        // again. This is why a failed delete sets HasPendingCleanup and turns off
                        // further processing.
                        StorageProvider.ForPath(PathConfiguration.SettingsPath).Delete(PathConfiguration.SettingsPath);
                    }
                    catch (Exception ex)
                    {
                        HasPendingCleanup = true;

                        if (IsConsoleMode)
                        {
                            MainLog.WriteEntryWithId(string.Concat(new[]
                            {
                                Text(70252), PathConfiguration.SettingsPath, Text(70926), ex.Message, Text(71567)
                            }), EventLogEntryType.Warning, ConstantTable.e(82));
                        }
                        else
                        {
                            MainLog.WriteEntryWithId(string.Concat(new[]
                            {
                                Text(71420), PathConfiguration.SettingsPath, Text(69143), ex.Message, Text(71567)
                            }), EventLogEntryType.Warning, ConstantTable.e(83));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (SuppressLogs)
                    MainLog.WriteEntryWithId(Text(95289) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(84));
            }

            // This is reached after both success and a caught exception, so the overlap guard is
            // always cleared.
            IsProcessingFiles = false;
        }

        /// <summary>
        /// Custom command numbers are matched one by one, and the license check gates all of them.
        /// Several of them reset the authentication status before starting workers.
        /// </summary>
        protected override void OnCustomCommand(int command)
        {
            if (!LicenseChecker.IsEvaluation)
            {
                MainLog.WriteEntryWithId(Text(83815), EventLogEntryType.Warning, ConstantTable.e(102));
                return;
            }

            base.OnCustomCommand(command);

            if (command == ConstantTable.e(87))
                NodeValidator.RunScan();

            if (command == ConstantTable.e(88))
            {
                MainLog.WriteEntryWithId(Text(90416), EventLogEntryType.Information, ConstantTable.e(13));
                SetAuthenticationStatus(Text(90364));
                StartWorkers(true, true, true);
            }

            if (command == ConstantTable.e(89))
            {
                MainLog.WriteEntryWithId(Text(90344), EventLogEntryType.Information, ConstantTable.e(13));
                SetAuthenticationStatus(Text(90287));
                StartWorkers(true, true, true);
            }

            if (command == ConstantTable.e(90))
                StartThreadWithCredentials(() => SessionCleaner.ApplyCommandFiles(), 90259, ConstantTable.e(91));

            if (command == ConstantTable.e(92))
            {
                MainLog.WriteEntryWithId(Text(90170), EventLogEntryType.Information, ConstantTable.e(13));
                // These two settings are changed before Initialize so that the run uses them.
                ServiceBootstrap.SkipPowerShell = true;
                Settings2.UserName = Text(90112);
                ServiceBootstrap.Initialize();
            }

            if (command == ConstantTable.e(93))
            {
                MainLog.WriteEntryWithId(Text(92751), EventLogEntryType.Information, ConstantTable.e(13));
                new Thread(() => NodeValidator.RunQueuedCheck()).Start();
            }

            if (command == ConstantTable.e(94))
                StartThreadWithCredentials(() => SessionCleaner.KickMatchingSessions(true, true), 93684, ConstantTable.e(72));

            if (command == ConstantTable.e(95))
                StartThreadWithCredentials(() => PrelaunchManager.ProcessPrelaunchFiles(), 90047, ConstantTable.e(72));

            if (command == ConstantTable.e(96))
            {
                MainLog.WriteEntryWithId(Text(89882), EventLogEntryType.Information, ConstantTable.e(13));
                new Thread(() => AppControlDeployer.RunPendingPackageCleanup()).Start();
            }

            if (command == ConstantTable.e(97))
            {
                MainLog.WriteEntryWithId(Text(89813), EventLogEntryType.Information, ConstantTable.e(13));
                new Thread(() => SessionMessenger.ProcessQueue()).Start();
            }

            if (command == ConstantTable.e(98))
                StartThreadWithCredentials(() => SessionCleaner.Start2(), 93684, ConstantTable.e(91));

            if (command == ConstantTable.e(99))
                StartThreadWithCredentials(() => SessionCleaner.KickMatchingSessions(false, false), 93684, ConstantTable.e(72));

            if (command == ConstantTable.e(100))
            {
                MainLog.WriteEntryWithId(Text(82956), EventLogEntryType.Information, ConstantTable.e(13));
                StartWorkers(true, true, false);
            }

            if (command == ConstantTable.e(101))
            {
                MainLog.WriteEntryWithId(Text(83872), EventLogEntryType.Information, ConstantTable.e(13));
                StartWorkers(true, false, true);
            }
        }

        /// <summary>
        /// Rotation runs directly in console mode and otherwise inside a logon session built from
        /// the stored service credentials. Any failure, including one while creating the logon
        /// session, is logged as a warning.
        /// </summary>
        internal void SetAuthenticationStatus(string status)
        {
            try
            {
                if (IsConsoleMode)
                {
                    if (AuthRotator.ShouldCheckRotation())
                        AuthRotator.ApplyRotation(status);
                }
                else
                {
                    using (CreateLogonSession())
                    {
                        if (AuthRotator.ShouldCheckRotation())
                            AuthRotator.ApplyRotation(status);
                    }
                }
            }
            catch (Exception ex)
            {
                MainLog.WriteEntryWithId(string.Concat(new[]
                {
                    Text(120103), status, Text(120080), ex.Message, Text(122388)
                }), EventLogEntryType.Warning, ConstantTable.e(103));
            }
        }

        /// <summary>
        /// Starts the worker sequence either on a new thread or on the caller's thread. When it
        /// runs on the caller's thread inside a logon session, the session stays open until the
        /// sequence finishes.
        /// </summary>
        internal void StartWorkers(bool runInThread, bool isFirstRun, bool isQuietRun)
        {
            if (!LicenseChecker.IsEvaluation)
            {
                MainLog.WriteEntryWithId(Text(115670), EventLogEntryType.Warning, ConstantTable.e(105));
                return;
            }

            // This branch does not return; the IsActiveUserSession check below returns in console
            // mode, so the sequence starts only once.
            if (IsConsoleMode)
            {
                if (runInThread)
                    new Thread(() => RunAsyncSequence(isFirstRun, isQuietRun)).Start();
                else
                    RunAsyncSequence(isFirstRun, isQuietRun);
            }

            if (!IsActiveUserSession())
                return;

            try
            {
                using (CreateLogonSession())
                {
                    if (runInThread)
                        new Thread(() => RunAsyncSequence(isFirstRun, isQuietRun)).Start();
                    else
                        RunAsyncSequence(isFirstRun, isQuietRun);
                }
            }
            catch (Exception ex)
            {
                MainLog.WriteEntryWithId(Text(114899) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(104));
            }
        }

        internal void StartSessionThreads()
        {
            StartThreadWithCredentials(ApplyConfigFromStorage, 115254, ConstantTable.e(106));
        }

        internal void OnPrimaryTimerElapsed(object sender, ElapsedEventArgs e)
        {
            SetAuthenticationStatus(Text(116008));

            // Work is skipped only when the machine was domain-joined at startup and no longer is.
            // A machine that was never joined always proceeds.
            if (IsReadyForSync && !DomainManager.IsComputerInDomain())
            {
                MainLog.WriteEntryWithId(Text(115960), EventLogEntryType.Information, ConstantTable.e(107));
                return;
            }

            StartWorkers(true, Settings2.IsHidden, Settings2.IsSealed);
        }

        internal void OnPollTimerElapsed(object sender, ElapsedEventArgs e)
        {
            StartSessionThreads();
        }

        internal void OnRetryTimerElapsed(object sender, ElapsedEventArgs e)
        {
            StartThreadWithCredentials(() => PendingTaskRunner.Run(Settings2.TimeoutSeconds), 115754, ConstantTable.e(106));
        }

        internal void OnRestartTimerElapsed(object sender, ElapsedEventArgs e)
        {
            StartThreadWithCredentials(() =>
            {
                ProcessMonitor.Restart();
                CentralSync.SyncToCentral();
            }, 116446, ConstantTable.e(65));
        }

        internal void OnHeartbeatElapsed(object sender, ElapsedEventArgs e)
        {
            StartThreadWithCredentials(() =>
            {
                SettingsSync.LoadUserSettings();
                SettingsSync.PrepareStorageDirectory();
                DocumentSync.CleanupStaleFolders();
            }, 117093, ConstantTable.e(106));
        }

        internal void OnSessionScanElapsed(object sender, ElapsedEventArgs e)
        {
            if (SuppressLogs)
                SessionLog.WriteEntryWithId(Text(116746), EventLogEntryType.Information, ConstantTable.e(13));

            NodeValidator.RunScan();
        }

        internal void OnSecondaryScanElapsed(object sender, ElapsedEventArgs e)
        {
            if (SuppressLogs)
                SessionLog.WriteEntryWithId(Text(117662), EventLogEntryType.Information, ConstantTable.e(108));

            NodeValidator.RunSecondaryScan();
        }

        /// <summary>
        /// Sets the same session flag and service name as the constructor, which assigns them again
        /// afterwards, so the constructor's values are the ones kept.
        /// </summary>
        private void BeforeInitializeComponent()
        {
            CanHandleSessionChangeEvent = true;
            ServiceName = Text(117557);
        }
    }
}
