/*
 * Starts a packaged application for the signed-in user, chosen by the process name given as the
 * first command-line argument. Execute drives everything. A configuration load runs in the
 * background while the agent is asked for its package XML, with retries if it is not ready, and
 * SelectPackage picks a matching entry. Entries of one kind go to LaunchVirtualPackage, which
 * polls a PowerShell state query, rewrites placeholders into an executable path and starts it;
 * other kinds go to LaunchModernPackage. Shared state is the cached configuration, the refresh
 * flag, the additional-profiles flag and ExitCode, which stays 1 unless MarkLaunched runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using DorriTra.Resources.Languages;
using Microsoft.Win32;
using Windows.ApplicationModel;
using Windows.Management.Deployment;
using Environment = System.Environment;

namespace DorriTra
{
    internal sealed partial class AgentWrapper
    {
        private const string DefaultAgentPath = @"c:\ProgramData\ValnoTix-Agent";
        /// <summary>
        /// This number is a key passed to IntegerLookup, not the event id itself. The looked-up
        /// value is the event id logged when the resolved executable never appears.
        /// </summary>
        private const int StartFailedEventKey = 30;
        /// <summary>
        /// Upper bound for how long ReportFailure waits on completedEvent after the window accepts
        /// a message. Once it passes, the wrapper goes on to shut down regardless.
        /// </summary>
        private static readonly TimeSpan StartedStateTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Never null, because the constructor substitutes an empty array. The Length check in
        /// PerformOrchestratorTasks is therefore the only guard needed before reading the first
        /// argument.
        /// </summary>
        private readonly string[] logonArguments;
        private readonly WindowHost windowHost;
        /// <summary>
        /// Started by the caller, not here. The launch-wait budget and the elapsed times in the log
        /// are measured from whenever it was started, so time spent before construction counts
        /// against the budget.
        /// </summary>
        private readonly Stopwatch logonStopwatch;

        /// <summary>
        /// Set at the start of PerformOrchestratorTasks. GetWrapperConfig treats a null task as "no
        /// configuration" and falls back to the default.
        /// </summary>
        private Task<WrapperConfig> configTask;
        /// <summary>
        /// Filled on the first GetWrapperConfig call and never reset. A default picked after a
        /// timeout therefore sticks for the rest of the run, even if the background load finishes
        /// later.
        /// </summary>
        private WrapperConfig cachedConfig;
        /// <summary>
        /// Guards RequestPackageRefreshOnce, so both wait loops in LaunchVirtualPackage share a
        /// single refresh request.
        /// </summary>
        private bool packageRefreshRequested;
        /// <summary>
        /// Rewritten by every SelectPackage call, so after retries it reflects the XML that
        /// produced the chosen package. It feeds the launch log line and the pending-operation wait
        /// before starting the application.
        /// </summary>
        private bool hasAdditionalProfiles;

        // Maps folder placeholders to the special folders that are searched for the remaining path.
        private static readonly KeyValuePair<string, Environment.SpecialFolder[]>[] specialFolderMappings =
            new[]
            {
                new KeyValuePair<string, Environment.SpecialFolder[]>(
                    "%ProgramW6432%",
                    new[] { Environment.SpecialFolder.ProgramFiles }
                ),
                new KeyValuePair<string, Environment.SpecialFolder[]>(
                    "%ProgramFiles%",
                    new[]
                    {
                        Environment.SpecialFolder.Programs,
                        Environment.SpecialFolder.CommonPrograms,
                        Environment.SpecialFolder.UserProfile,
                        Environment.SpecialFolder.ProgramFiles,
                        Environment.SpecialFolder.ProgramFilesX86,
                        Environment.SpecialFolder.ApplicationData,
                        Environment.SpecialFolder.CommonApplicationData,
                        Environment.SpecialFolder.SystemX86,
                        Environment.SpecialFolder.Windows
                    }
                ),
                new KeyValuePair<string, Environment.SpecialFolder[]>(
                    "%ProgramFiles(x86)%",
                    new[]
                    {
                        Environment.SpecialFolder.UserProfile,
                        Environment.SpecialFolder.ApplicationData,
                        Environment.SpecialFolder.CommonApplicationData,
                        Environment.SpecialFolder.ProgramFilesX86,
                        Environment.SpecialFolder.SystemX86,
                        Environment.SpecialFolder.Windows
                    }
                ),
                new KeyValuePair<string, Environment.SpecialFolder[]>(
                    "%ProgramData%",
                    new[]
                    {
                        Environment.SpecialFolder.CommonPrograms,
                        Environment.SpecialFolder.CommonStartMenu,
                        Environment.SpecialFolder.CommonApplicationData,
                        Environment.SpecialFolder.CommonStartup,
                        Environment.SpecialFolder.CommonDesktopDirectory,
                        Environment.SpecialFolder.CommonAdminTools,
                        Environment.SpecialFolder.CommonDocuments,
                        Environment.SpecialFolder.CommonMusic,
                        Environment.SpecialFolder.CommonPictures,
                        Environment.SpecialFolder.CommonVideos,
                        Environment.SpecialFolder.MyDocuments,
                        Environment.SpecialFolder.MyMusic,
                        Environment.SpecialFolder.MyPictures,
                        Environment.SpecialFolder.MyVideos,
                        Environment.SpecialFolder.ProgramFilesX86
                    }
                ),
                new KeyValuePair<string, Environment.SpecialFolder[]>(
                    "%SystemRoot%",
                    new[] { Environment.SpecialFolder.Windows }
                ),
                new KeyValuePair<string, Environment.SpecialFolder[]>(
                    "%SystemDrive%",
                    new[] { Environment.SpecialFolder.UserProfile }
                )
            };

        /// <summary>
        /// Shared event log writer from HostServices; every message in this class goes through it.
        /// </summary>
        private static EventLogWriter Log
        {
            get { return HostServices.Log; }
        }

        // Exit code of the wrapper process; starts as failure until a launch succeeds.
        internal int ExitCode { get; private set; } = 1;

        /// <summary>
        /// Only stores the collaborators; no work happens until Execute is called.
        /// </summary>
        internal AgentWrapper(string[] arguments, WindowHost windowHost, Stopwatch logonStopwatch)
        {
            logonArguments = arguments ?? new string[] { };
            this.logonStopwatch = logonStopwatch;
            this.windowHost = windowHost;
        }

        /// <summary>
        /// Runs the launch pipeline and then terminates the process.
        /// </summary>
        internal void Execute()
        {
            // Any exception escaping the pipeline is logged with the user name, message and full
            // exception text. It is then shown to the user as an unexpected error, leaving
            // ExitCode at 1.
            try
            {
                PerformOrchestratorTasks();
            }
            catch (Exception ex)
            {
                Log.LogInternal(
                    StringLookup.Get(22012)
                        + Environment.UserName
                        + StringLookup.Get(21983)
                        + ex.Message
                        + Environment.NewLine
                        + ex,
                    EventLogEntryType.Error,
                    IntegerLookup.Get(18)
                );
                ReportFailure(Strings.ErrorUnexpected);
            }
            finally
            {
                // Runs on every outcome, including early returns and exceptions. It ends the
                // process, so no caller code after Execute ever runs.
                ShutdownAndExit();
            }
        }

        // Main routine: reads the configuration from the agent, selects the package and launches it.
        private void PerformOrchestratorTasks()
        {
            // The configuration load starts on the thread pool so it overlaps the agent queries.
            // Its result is first awaited when the launch-wait budget is checked or a wait time is
            // logged.
            configTask = Task.Run<WrapperConfig>(new Func<WrapperConfig>(LoadWrapperConfig));

            try
            {
                // Sends a custom command to a service looked up by name. Any failure, such as the
                // service being absent or refusing the command, is only logged as a warning and
                // the launch continues.
                ServiceController collectorService =
                    new ServiceController(StringLookup.Get(21613));
                try
                {
                    collectorService.ExecuteCommand(IntegerLookup.Get(24));
                }
                finally { if (collectorService != null) collectorService.Dispose(); }
            }
            catch (Exception ex)
            {
                Log.LogInternal(
                    StringLookup.Get(21618) + ex.Message,
                    EventLogEntryType.Warning,
                    1
                );
            }

            Log.LogInternal(
                StringLookup.Get(20790) + Environment.UserName + StringLookup.Get(20855),
                EventLogEntryType.Information,
                1
            );

            // Done before the argument check, so it happens even when the run ends with a
            // missing-argument error.
            ConnectionHelper.Attach(windowHost);

            // Only the first argument is used; it names the package entry to look up.
            if (logonArguments.Length == 0)
            {
                Log.LogInternal(
                    StringLookup.Get(20849) + Environment.UserName + StringLookup.Get(20903),
                    EventLogEntryType.Warning,
                    2
                );
                ReportFailure(Strings.ErrorNoArguments);

                return;
            }

            // Returns null only after its own retries run out or an exception occurs. Either way
            // the user sees the service-unavailable message and ExitCode stays 1.
            string xmlData = GetAgentXmlData();

            if (xmlData == null)
            {
                ReportFailure(Strings.ErrorServiceUnavailable);

                return;
            }

            string packageName = logonArguments[0];
            string packageFullName = "";

            // The argument may carry a full name after a separator. For name, separator, full
            // name, parts[0] becomes the process name and parts[1] the full name that
            // ApplyPackageDetails uses to choose a detail node. Further parts are ignored. A
            // trailing separator gives an empty full name, which behaves like none.
            if (packageName.Contains(StringLookup.Get(20564)))
            {
                string[] parts = packageName.Split(new string[] { StringLookup.Get(20564) },
                    StringSplitOptions.None);

                packageName = parts[0];
                packageFullName = parts[1];
            }

            // The first pass passes false for logDetails, so a miss here stays quiet apart from
            // the information entry below.
            WrapperOptions selectedPackage = SelectPackage(
                xmlData,
                packageName,
                packageFullName,
                false
            );

            if (selectedPackage == null)
            {
                Log.LogInternal(
                    StringLookup.Get(20566)
                        + Environment.UserName
                        + StringLookup.Get(20711)
                        + IntegerLookup.Get(19).ToString()
                        + StringLookup.Get(20694),
                    EventLogEntryType.Information,
                    5
                );

                // The agent may still be preparing the configuration; query it again until the retry window ends.
                Stopwatch retryStopwatch = Stopwatch.StartNew();
                // The window is hidden while retrying. It is shown again only if a package turns
                // up; on failure it is not unhidden here.
                windowHost.SetHidden(true);

                // Each round sleeps, queries the agent with a different request key than
                // GetAgentXmlData uses, and parses only replies that are valid XML. An invalid
                // reply just costs one more round.
                while (selectedPackage == null
                       && retryStopwatch.Elapsed.TotalSeconds < IntegerLookup.GetDouble(1))
                {
                    Thread.Sleep(IntegerLookup.Get(21));
                    string retryXmlData =
                        HostServices.QueryAgent(StringLookup.Get(24362), IntegerLookup.Get(25));

                    if (IsValidXml(retryXmlData))
                    {
                        // True only when the window has already run out after this round's sleep
                        // and query. That is also the last round, because the loop condition then
                        // fails, so only that round logs why no entries were found.
                        bool lastAttempt =
                            retryStopwatch.Elapsed.TotalSeconds >= IntegerLookup.GetDouble(1);
                        selectedPackage = SelectPackage(
                            retryXmlData,
                            packageName,
                            packageFullName,
                            lastAttempt
                        );
                    }
                }

                if (selectedPackage != null)
                {
                    Log.LogInternal(
                        StringLookup.Get(24332)
                            + retryStopwatch.ElapsedMilliseconds.ToString()
                            + StringLookup.Get(24412),
                        EventLogEntryType.Information,
                        10
                    );
                    windowHost.SetHidden(false);
                }
            }

            if (selectedPackage == null)
            {
                Log.LogInternal(
                    StringLookup.Get(20849) + Environment.UserName + StringLookup.Get(24410),
                    EventLogEntryType.Warning,
                    5
                );
                ReportFailure(Strings.ErrorTaskNotFound);

                return;
            }

            // Both titles are handed over with their priorities, and WindowHost decides which one
            // shows. DisplayName can be null when the detail node held only whitespace.
            windowHost.SetTitle(selectedPackage.DisplayName, WindowHost.Priority.Normal);
            windowHost.SetTitle(selectedPackage.PackageTitle, WindowHost.Priority.Critical);

            Log.LogInternal(
                StringLookup.Get(24157)
                    + Environment.UserName
                    + StringLookup.Get(24204)
                    + selectedPackage.Kind
                    + StringLookup.Get(24199)
                    + selectedPackage.Command
                    + StringLookup.Get(24289)
                    + (selectedPackage.Kind == StringLookup.Get(24274)
                        ? (hasAdditionalProfiles ? StringLookup.Get(23925) : StringLookup.Get(23849))
                        : ""),
                EventLogEntryType.Information,
                10
            );

            // The same kind key drives the log suffix above and this branch. Any other kind goes
            // to the modern-package launcher.
            if (selectedPackage.Kind == StringLookup.Get(24274))
            {
                LaunchVirtualPackage(selectedPackage);
                return;
            }

            LaunchModernPackage(selectedPackage);
        }

        // Selects a package definition from the agent XML by process name.
        private WrapperOptions SelectPackage(
            string xmlData,
            string xmlProcessName,
            string xmlProcessName_full,
            bool logDetails
        )
        {
            // XmlResolver is null, so the parser does not fetch external resources referenced from
            // the agent XML. LoadXml throws on malformed text, which callers avoid by checking
            // IsValidXml first.
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(xmlData);

            // Only whether these nodes exist matters. The result is stored on the instance as a
            // side effect of selection.
            XmlNodeList xmlAdditionalProfiles = doc.SelectNodes(StringLookup.Get(24028));

            hasAdditionalProfiles = xmlAdditionalProfiles != null
                && xmlAdditionalProfiles.Count > 0;

            // The first node is searched with isStandardAgentNode false, so both kinds are
            // accepted there. The second node is consulted only on a miss and accepts the first
            // kind alone.
            WrapperOptions result
                = SelectPackageFromAgentNode(
                    doc.SelectSingleNode(StringLookup.Get(23563)),
                    xmlProcessName,
                    xmlProcessName_full,
                    false,
                    logDetails
                );

            if (result == null)
            {
                result = SelectPackageFromAgentNode(
                    doc.SelectSingleNode(StringLookup.Get(23569)),
                    xmlProcessName,
                    xmlProcessName_full,
                    true,
                    logDetails
                );
            }

            return result;
        }

        // Reads the package entries below a node; the last enabled and valid match wins.
        private WrapperOptions SelectPackageFromAgentNode(
            XmlNode agentNode,
            string xmlProcessName,
            string xmlProcessName_full,
            bool isStandardAgentNode,
            bool logDetails
        )
        {
            // A missing agent node is a plain miss and is not logged, so SelectPackage can fall
            // through to the other node.
            if (agentNode == null)
            {
                return null;
            }

            XmlNodeList packageNodeList = agentNode.SelectNodes(StringLookup.Get(23733));
            if (packageNodeList == null || packageNodeList.Count == 0)
            {
                if (logDetails)
                {
                    Log.LogInternal(
                        StringLookup.Get(23686) + Environment.UserName + StringLookup.Get(23776),
                        EventLogEntryType.Warning,
                        2
                    );
                }

                return null;
            }

            WrapperOptions selectedPackage = null;

            // Each entry with a matching name is built afresh. Later valid entries overwrite
            // earlier ones, so the result is the last entry that passes every check.
            foreach (XmlNode node in packageNodeList)
            {
                // The comparison ignores case, so entries written in any casing match the
                // argument.
                if (string.Equals(
                        FetchXmlValue(node, StringLookup.Get(23341)),
                        xmlProcessName,
                        StringComparison.OrdinalIgnoreCase
                    ) == false)
                {
                    continue;
                }

                WrapperOptions packageReq = new WrapperOptions
                {
                    ProcessName = xmlProcessName
                };

                bool isEnabled;
                // If the enabled value is absent or does not parse, IsEnabled keeps whatever
                // WrapperOptions initialises it to.
                if (bool.TryParse(
                        FetchXmlValue(node, StringLookup.Get(23342)),
                        out isEnabled
                    ))
                {
                    packageReq.IsEnabled = isEnabled;
                }

                // A missing kind node defaults to the first kind, so such entries need AppvPackageId
                // and AppvVersionId.
                packageReq.Kind = FetchXmlValue(node, StringLookup.Get(23347))
                    ?? StringLookup.Get(23310);

                // Disabled entries are skipped before any kind-specific parsing, so they never
                // produce error log entries.
                if (packageReq.IsEnabled == false)
                {
                    continue;
                }

                // Missing required fields throw inside this try. The entry is then logged as an
                // error, the loop moves on, and an earlier valid match is kept.
                try
                {
                    if (packageReq.Kind == StringLookup.Get(23310))
                    {
                        packageReq.AppvPackageId = FetchXmlValue(node, StringLookup.Get(23324));
                        packageReq.AppvVersionId = FetchXmlValue(node, StringLookup.Get(23318));
                        packageReq.PackageTitle = FetchXmlValue(node, StringLookup.Get(23400));

                        if (string.IsNullOrEmpty(packageReq.AppvPackageId)
                            || string.IsNullOrEmpty(packageReq.AppvVersionId))
                        {
                            throw new InvalidDataException(StringLookup.Get(23399));
                        }
                    }
                    else if (packageReq.Kind == StringLookup.Get(23385)
                             && isStandardAgentNode == false)
                    {
                        // Reached only outside the standard node. The same value supplies both
                        // PackageName and PackageTitle.
                        packageReq.PackageName = FetchXmlValue(node, StringLookup.Get(23400));
                        packageReq.PackageVersion = FetchXmlValue(node, StringLookup.Get(23457));
                        packageReq.PackageFullName = FetchXmlValue(node, StringLookup.Get(23377));
                        packageReq.PackageTitle = packageReq.PackageName;

                        if (string.IsNullOrEmpty(packageReq.PackageName))
                        {
                            throw new InvalidDataException(StringLookup.Get(23481));
                        }
                    }
                    else
                    {
                        // Any other kind, or the second kind under the standard node, is skipped
                        // without logging.
                        continue;
                    }

                    // Only entries whose detail lookup succeeds replace the current selection. A
                    // false result leaves the previous match in place.
                    if (ApplyPackageDetails(node, xmlProcessName_full, packageReq))
                    {
                        selectedPackage = packageReq;
                    }
                }
                catch (Exception ex)
                {
                    // The message names the second kind when it applies and a fixed label
                    // otherwise, followed by the process name and the exception message.
                    Log.LogInternal(
                        StringLookup.Get(23455)
                            + Environment.UserName
                            + StringLookup.Get(23522)
                            + (packageReq.Kind == StringLookup.Get(23385)
                                ? StringLookup.Get(23385)
                                : StringLookup.Get(23513))
                            + StringLookup.Get(23508)
                            + xmlProcessName
                            + StringLookup.Get(23046)
                            + ex.Message,
                        EventLogEntryType.Error,
                        4
                    );
                }
            }

            return selectedPackage;
        }

        // Reads the launch details of a package entry; false when none are available.
        private static bool ApplyPackageDetails(XmlNode packageNode, string fullName, WrapperOptions options)
        {
            // Detail nodes are alternative launch descriptions for one package entry; none at all
            // rejects the entry.
            XmlNodeList detailNodes = packageNode.SelectNodes(StringLookup.Get(23132));
            if (detailNodes == null || detailNodes.Count == 0)
            {
                return false;
            }

            XmlNode selectedNode = null;

            // With no full name, the first detail node is taken. With one, every detail node is
            // compared exactly and case-sensitively, and the last equal one wins because the loop
            // does not stop at a match.
            if (string.IsNullOrEmpty(fullName))
            {
                selectedNode = detailNodes[0];
            }
            else
            {
                foreach (XmlNode detailNode in detailNodes)
                {
                    if (FetchXmlValue(detailNode, StringLookup.Get(23203)) == fullName)
                    {
                        selectedNode = detailNode;
                    }
                }
            }

            if (selectedNode == null)
            {
                return false;
            }

            // Without a command there is nothing to launch. The entry is rejected and
            // SelectPackageFromAgentNode keeps any earlier selection.
            string command = FetchXmlValue(selectedNode, StringLookup.Get(23173));
            if (string.IsNullOrEmpty(command))
            {
                return false;
            }

            // For this kind the command may carry two values joined by the separator. Text after a
            // second separator is dropped. Without the separator CommandPrefix is cleared and the
            // whole command is used.
            if (options.Kind == StringLookup.Get(23275))
            {
                // Example: a command made of A, the separator and B gives CommandPrefix A and
                // Command B.
                if (command.Contains(StringLookup.Get(23270)))
                {
                    string[] separator = new string[] { StringLookup.Get(23270) };
                    options.CommandPrefix = command.Split(separator, StringSplitOptions.None)[0];
                    options.Command = command.Split(separator, StringSplitOptions.None)[1];
                }
                else
                {
                    options.CommandPrefix = null;
                    options.Command = command;
                }
            }
            else
            {
                options.Command = command;
            }

            // Empty argument text is stored as null. LaunchVirtualPackage relies on this to tell
            // whether configured arguments exist when it appends package arguments.
            string arguments = FetchXmlValue(selectedNode, StringLookup.Get(23264));
            options.Arguments = string.IsNullOrEmpty(arguments) ? null : arguments;

            bool addArguments;
            // AddPackageArguments changes only when the value parses; otherwise it keeps its
            // initial value.
            if (bool.TryParse(FetchXmlValue(selectedNode, StringLookup.Get(23236)), out addArguments))
            {
                options.AddPackageArguments = addArguments;
            }

            string displayName = FetchXmlValue(selectedNode, StringLookup.Get(22826));
            // Whitespace-only names become null; others are stored trimmed.
            options.DisplayName = string.IsNullOrWhiteSpace(displayName) ? null : displayName.Trim();

            return true;
        }

        // Reads a single XML value from a node; returns null when node or selected value is unavailable.
        private static string FetchXmlValue(XmlNode node, string xPath)
        {
            if (node == null)
            {
                return null;
            }

            XmlNode selectedNode = node.SelectSingleNode(xPath);
            if (selectedNode == null)
            {
                return null;
            }

            // InnerText concatenates the text of the node and all its descendants. An element that
            // is present but empty therefore gives an empty string rather than null, which is why
            // callers test IsNullOrEmpty.
            return selectedNode.InnerText;
        }

        // Waits until the package is published for the user, resolves the executable and starts it.
        private void LaunchVirtualPackage(WrapperOptions selectedPackage)
        {
            // Carries the path inputs to the STA-thread callback run through IconHelper.
            LaunchContext launchContext = new LaunchContext();
            // Default architecture text. It is replaced by the registry value when that can be
            // read; any registry error is swallowed and the default kept.
            string osArchitecture = StringLookup.Get(22794);
            string startArguments = null;
            string workingDirectory;

            try
            {
                RegistryKey architectureKey = Registry.LocalMachine.OpenSubKey(StringLookup.Get(22806));
                try
                {
                    object architectureValue = architectureKey != null
                        ? architectureKey.GetValue(StringLookup.Get(22857))
                        : null;

                    if (architectureValue != null)
                    {
                        osArchitecture = architectureValue.ToString();
                    }
                }
                finally
                {
                    if (architectureKey != null) architectureKey.Dispose();
                }
            }
            catch
            {
            }

            // Case-insensitive substring test on the architecture text. A hit normalises it to a
            // fixed value used when building the package root.
            if (osArchitecture.ToLower().Contains(StringLookup.Get(22865)))
            {
                osArchitecture = StringLookup.Get(22951);
            }

            // Commands containing this token are folder-placeholder paths resolved through
            // ResolvePath. They skip the placeholder rewrites and argument logic below, so
            // startArguments stays null for them.
            if (selectedPackage.Command.ToLower().Contains(StringLookup.Get(22962)))
            {
                selectedPackage.CommandPath = ResolvePath(selectedPackage.Command);
            }
            else
            {
                // Starts true; each placeholder rewrite in the first group below turns it off.
                bool addPackageArguments = true;
                // The package root is architecture, AppvPackageId and AppvVersionId joined by the same
                // separator. It replaces each placeholder below, followed by a
                // placeholder-specific suffix.
                string packageRoot = osArchitecture
                    + StringLookup.Get(22933) + selectedPackage.AppvPackageId
                    + StringLookup.Get(22933) + selectedPackage.AppvVersionId;

                // Replace rewrites every occurrence of the placeholder. If a command holds several
                // different placeholders, all are rewritten in this order and each clears
                // addPackageArguments.
                if (selectedPackage.Command.Contains(StringLookup.Get(22921)))
                {
                    addPackageArguments = false;
                    selectedPackage.Command = selectedPackage.Command.Replace(
                        StringLookup.Get(22921),
                        packageRoot + StringLookup.Get(22935)
                    );
                }

                if (selectedPackage.Command.Contains(StringLookup.Get(23021)))
                {
                    addPackageArguments = false;
                    selectedPackage.Command = selectedPackage.Command.Replace(
                        StringLookup.Get(23021),
                        packageRoot + StringLookup.Get(23033)
                    );
                }

                if (selectedPackage.Command.Contains(StringLookup.Get(22979)))
                {
                    addPackageArguments = false;
                    selectedPackage.Command = selectedPackage.Command.Replace(
                        StringLookup.Get(22979),
                        packageRoot + StringLookup.Get(22565)
                    );
                }

                if (selectedPackage.Command.Contains(StringLookup.Get(22533)))
                {
                    addPackageArguments = false;
                    selectedPackage.Command = selectedPackage.Command.Replace(
                        StringLookup.Get(22533),
                        packageRoot + StringLookup.Get(22545)
                    );
                }

                if (selectedPackage.Command.Contains(StringLookup.Get(22651)))
                {
                    addPackageArguments = false;
                    selectedPackage.Command = selectedPackage.Command.Replace(
                        StringLookup.Get(22651),
                        packageRoot + StringLookup.Get(22621)
                    );
                }

                // These later matches switch the extra arguments back on and force AddPackageArguments,
                // whatever earlier rewrites decided. The last three replace the whole command, so
                // only the last match among them takes effect.
                if (selectedPackage.Command.Contains(StringLookup.Get(22717)))
                {
                    addPackageArguments = true;
                    selectedPackage.AddPackageArguments = true;
                    selectedPackage.Command = selectedPackage.Command.Replace(
                        StringLookup.Get(22717),
                        StringLookup.Get(22710)
                    );
                }

                // Each check runs against the command as rewritten by the checks before it.
                // Whether a later token still matches therefore depends on the replacement text an
                // earlier step put in.
                if (selectedPackage.Command.Contains(StringLookup.Get(22685)))
                {
                    addPackageArguments = true;
                    selectedPackage.AddPackageArguments = true;
                    selectedPackage.Command = StringLookup.Get(22727);
                }

                if (selectedPackage.Command.Contains(StringLookup.Get(18186)))
                {
                    addPackageArguments = true;
                    selectedPackage.AddPackageArguments = true;
                    selectedPackage.Command = StringLookup.Get(18295);
                }

                if (selectedPackage.Command.Contains(StringLookup.Get(18343)))
                {
                    addPackageArguments = true;
                    selectedPackage.AddPackageArguments = true;
                    selectedPackage.Command = StringLookup.Get(18320);
                }

                // In this branch CommandPath is the rewritten command itself, not a resolved file
                // path. LaunchContext later returns it unchanged through FallbackPath.
                selectedPackage.CommandPath = selectedPackage.Command;

                if (selectedPackage.Arguments != null)
                {
                    startArguments = selectedPackage.Arguments;
                }

                // Package arguments are added only when no placeholder rewrite cleared them and
                // the entry asks for them. They are appended after any configured arguments.
                if (addPackageArguments && selectedPackage.AddPackageArguments)
                {
                    if (startArguments != null)
                    {
                        // With configured arguments A, the result is A, the first lookup text, the
                        // package id, the second lookup text and the version id. Without
                        // configured arguments, a different leading text takes the place of A and
                        // the first text.
                        startArguments = startArguments
                            + StringLookup.Get(18398) + selectedPackage.AppvPackageId
                            + StringLookup.Get(18384) + selectedPackage.AppvVersionId;
                    }
                    else
                    {
                        startArguments = StringLookup.Get(18386) + selectedPackage.AppvPackageId
                            + StringLookup.Get(18384) + selectedPackage.AppvVersionId;
                    }
                }
            }

            // Recomputed from the possibly rewritten command. It is non-null only for
            // folder-placeholder commands, and that selects the delayed-resolution branch before
            // launch.
            launchContext.CandidatePath =
                selectedPackage.Command.ToLower().Contains(StringLookup.Get(22962))
                    ? selectedPackage.Command
                    : null;
            launchContext.FallbackPath = selectedPackage.CommandPath;
            // The resolver is bound to this context, so it sees CandidatePath and FallbackPath as
            // set above.
            launchContext.PathResolver = new Func<string>(launchContext.GetPath);

            // Hands the candidate list and resolver to an STA thread. GetCandidates calls the
            // resolver there, so placeholder paths are resolved once more on that thread.
            IconHelper.RunOnStaThread(
                windowHost,
                new Func<IEnumerable<string>>(launchContext.GetCandidates),
                launchContext.PathResolver
            );

            // The script is built from the two package ids and is re-run on each poll through the
            // same pipeline.
            PowerShell powerShell = PowerShell.Create();
            try
            {
                powerShell.AddScript(
                    StringLookup.Get(17957) + selectedPackage.AppvPackageId
                        + StringLookup.Get(17927) + selectedPackage.AppvVersionId
                        + StringLookup.Get(17946)
                );

                // Null means the query returned nothing; false means results came back but none
                // reported the expected state.
                bool? packageState = QueryPackageState(powerShell);

                // Both waits share one budget measured by logonStopwatch. Example: with
                // RefreshInterval 60 and 20 seconds already gone when this point is reached, at
                // most about 40 seconds remain for both loops together.
                if (packageState.HasValue == false)
                {
                    // Requests a refresh before polling. Because of the flag, the second loop
                    // below will not request another.
                    RequestPackageRefreshOnce();
                    while (packageState.HasValue == false && WrapperLaunchWaitElapsed == false)
                    {
                        Thread.Sleep(IntegerLookup.Get(11));
                        packageState = QueryPackageState(powerShell);
                    }
                }

                if (packageState.HasValue == false)
                {
                    Log.LogInternal(
                        StringLookup.Get(17936)
                            + Environment.UserName
                            + StringLookup.Get(18039)
                            + selectedPackage.AppvPackageId
                            + StringLookup.Get(18085)
                            + selectedPackage.AppvVersionId
                            + StringLookup.Get(18100)
                            + GetWrapperLaunchWaitSeconds.ToString()
                            + StringLookup.Get(17679)
                            + selectedPackage.CommandPath,
                        EventLogEntryType.Warning,
                        6
                    );
                    ReportFailure(Strings.ErrorPackageNotAdded);

                    return;
                }

                // Reached only with a value, so false here means the package was found but is not
                // yet in the wanted state.
                if (packageState == false)
                {
                    RequestPackageRefreshOnce();
                    // GetValueOrDefault treats a later null result as false, so a query that stops
                    // returning anything keeps the loop waiting.
                    while (packageState.GetValueOrDefault() == false && WrapperLaunchWaitElapsed == false)
                    {
                        Thread.Sleep(IntegerLookup.Get(11));
                        packageState = QueryPackageState(powerShell);
                    }
                }

                if (packageState.GetValueOrDefault() == false)
                {
                    Log.LogInternal(
                        StringLookup.Get(17936)
                            + Environment.UserName
                            + StringLookup.Get(18039)
                            + selectedPackage.AppvPackageId
                            + StringLookup.Get(18085)
                            + selectedPackage.AppvVersionId
                            + StringLookup.Get(17742)
                            + GetWrapperLaunchWaitSeconds.ToString()
                            + StringLookup.Get(17796)
                            + selectedPackage.CommandPath,
                        EventLogEntryType.Warning,
                        7
                    );
                    ReportFailure(Strings.ErrorNotAvailable);

                    return;
                }
            }
            finally
            {
                // Disposed before the launch steps, which no longer need PowerShell.
                if (powerShell != null) powerShell.Dispose();
            }

            // The launch waits for a pending per-user operation to clear only when the XML had
            // additional profiles. When the budget runs out it logs a warning and carries on to
            // launch rather than failing.
            while (hasAdditionalProfiles && HostServices.IsPackageOperationPending(Environment.UserName))
            {
                if (WrapperLaunchWaitElapsed)
                {
                    Log.LogInternal(
                        StringLookup.Get(17460)
                            + Environment.UserName
                            + StringLookup.Get(17435)
                            + GetWrapperLaunchWaitSeconds.ToString()
                            + StringLookup.Get(17475),
                        EventLogEntryType.Warning,
                        7
                    );
                    break;
                }

                Thread.Sleep(IntegerLookup.Get(11));
            }

            // Signals the window that starting has begun, after all waits and before the process
            // is started.
            windowHost.MarkStarting();

            if (launchContext.CandidatePath != null)
            {
                selectedPackage.CommandPath = ResolvePath(launchContext.CandidatePath);
                Stopwatch resolveStopwatch = Stopwatch.StartNew();
                // ResolvePath returns the first candidate even when no file exists, so
                // File.Exists, not emptiness, decides whether polling continues. The limit is
                // compared in milliseconds.
                while (File.Exists(selectedPackage.CommandPath) == false
                       && resolveStopwatch.ElapsedMilliseconds < IntegerLookup.Get(25))
                {
                    Thread.Sleep(IntegerLookup.Get(21));
                    selectedPackage.CommandPath = ResolvePath(launchContext.CandidatePath);
                }

                // Fails when resolution produced nothing or the file still does not exist; the log
                // records which case applied.
                if (string.IsNullOrEmpty(selectedPackage.CommandPath)
                    || File.Exists(selectedPackage.CommandPath) == false)
                {
                    Log.LogInternal(
                        StringLookup.Get(17936)
                            + Environment.UserName
                            + StringLookup.Get(17588)
                            + launchContext.CandidatePath
                            + StringLookup.Get(17652)
                            + (string.IsNullOrEmpty(selectedPackage.CommandPath)
                                ? StringLookup.Get(17631)
                                : StringLookup.Get(17649) + selectedPackage.CommandPath + StringLookup.Get(17629)),
                        EventLogEntryType.Warning,
                        IntegerLookup.Get(StartFailedEventKey)
                    );
                    ReportFailure(Strings.ErrorStartFailed);

                    return;
                }

                Log.LogInternal(
                    StringLookup.Get(17176)
                        + Environment.UserName
                        + StringLookup.Get(17266)
                        + selectedPackage.CommandPath
                        + StringLookup.Get(17342)
                        + WrapperLaunchElapsedMilliseconds.ToString()
                        + StringLookup.Get(17303),
                    EventLogEntryType.Information,
                    11
                );

                // Placeholder commands start without arguments or a working directory;
                // startArguments is always null on this path anyway.
                LaunchVisibleApplication(selectedPackage.CommandPath, null, null);
                MarkLaunched();

                return;
            }

            // Defaults to empty, so an unusable path only drops the working directory instead of
            // stopping the launch.
            workingDirectory = "";
            try
            {
                // GetDirectoryName returns null for a root path. That becomes empty here, and
                // LaunchVisibleApplication then leaves the working directory unset.
                workingDirectory = Path.GetDirectoryName(selectedPackage.CommandPath) ?? "";
            }
            catch (Exception ex)
            {
                Log.LogInternal(
                    StringLookup.Get(17298)
                        + selectedPackage.CommandPath
                        + StringLookup.Get(17351)
                        + Environment.UserName
                        + StringLookup.Get(17366)
                        + ex.Message,
                    EventLogEntryType.Warning,
                    6
                );
            }

            // The two messages differ only in whether the arguments are listed.
            if (startArguments != null)
            {
                Log.LogInternal(
                    StringLookup.Get(17176)
                        + Environment.UserName
                        + StringLookup.Get(16901)
                        + selectedPackage.CommandPath
                        + StringLookup.Get(16965)
                        + startArguments
                        + StringLookup.Get(16983)
                        + workingDirectory
                        + StringLookup.Get(17342)
                        + WrapperLaunchElapsedMilliseconds.ToString()
                        + StringLookup.Get(17303),
                    EventLogEntryType.Information,
                    11
                );
            }
            else
            {
                Log.LogInternal(
                    StringLookup.Get(17176)
                        + Environment.UserName
                        + StringLookup.Get(16901)
                        + selectedPackage.CommandPath
                        + StringLookup.Get(16983)
                        + workingDirectory
                        + StringLookup.Get(17342)
                        + WrapperLaunchElapsedMilliseconds.ToString()
                        + StringLookup.Get(17303),
                    EventLogEntryType.Information,
                    11
                );
            }

            LaunchVisibleApplication(selectedPackage.CommandPath, startArguments, workingDirectory);
            MarkLaunched();
        }

        /// <summary>
        /// Never throws and never returns null. A null path is treated as empty, and any exception
        /// from resolution yields an empty string, which the launch code treats as "file not
        /// found".
        /// </summary>
        private static string ResolvePath(string path)
        {
            try
            {
                return ResolveSpecialFolderPath(path ?? "");
            }
            catch
            {
                return "";
            }
        }

        // Replaces a folder placeholder with the first special folder that holds the file.
        private static string ResolveSpecialFolderPath(string path)
        {
            // Mappings are checked in array order, and only the first key found anywhere in the
            // path is used. Text before the placeholder is discarded.
            KeyValuePair<string, Environment.SpecialFolder[]>[] mappings = specialFolderMappings;
            for (int i = 0; i < mappings.Length; i++)
            {
                KeyValuePair<string, Environment.SpecialFolder[]> mapping = mappings[i];

                int index = path.IndexOf(mapping.Key, StringComparison.OrdinalIgnoreCase);
                if (index < 0)
                {
                    continue;
                }

                // Example: if the part after the placeholder is App\a.exe once trimmed and the
                // folders are C:\A and C:\B, C:\A\App\a.exe is tried first. If neither file
                // exists, that first candidate is still returned.
                string relativePath = path.Substring(index + mapping.Key.Length)
                    .TrimStart((char)IntegerLookup.Get(32));
                string firstCandidate = null;
                Environment.SpecialFolder[] folders = mapping.Value;

                for (int j = 0; j < folders.Length; j++)
                {
                    string folderPath = Environment.GetFolderPath(folders[j]);
                    // A folder that resolves to an empty path on this system is skipped, so it
                    // never becomes the first candidate.
                    if (string.IsNullOrEmpty(folderPath))
                    {
                        continue;
                    }

                    string candidate = Path.Combine(folderPath, relativePath);
                    if (firstCandidate == null)
                    {
                        firstCandidate = candidate;
                    }

                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }

                return firstCandidate ?? "";
            }

            // With no placeholder, a path containing the lookup token or a relative path is
            // refused with an empty string. Only rooted paths pass through unchanged.
            if (path.Contains(StringLookup.Get(17085)) || Path.IsPathRooted(path) == false)
            {
                return "";
            }

            return path;
        }

        // Returns null when the query yields nothing, true when a result reports the expected state.
        private static bool? QueryPackageState(PowerShell powerShell)
        {
            // Invoke re-runs the script already added to this pipeline, which lets
            // LaunchVirtualPackage poll with one object.
            Collection<PSObject> results = powerShell.Invoke();
            if (results.Count == 0)
            {
                return null;
            }

            foreach (PSObject result in results)
            {
                // Each result is checked on one member and, failing that, on a second. Either one
                // equal to the expected text, ignoring case, counts. A missing member or null
                // value simply fails that check.
                PSMemberInfo firstMember = result.Members[StringLookup.Get(17086)];
                string firstValue = firstMember?.Value?.ToString();

                if (string.Equals(firstValue, StringLookup.Get(17032), StringComparison.OrdinalIgnoreCase) == false)
                {
                    PSMemberInfo secondMember = result.Members[StringLookup.Get(17031)];
                    string secondValue = secondMember?.Value?.ToString();

                    if (string.Equals(secondValue, StringLookup.Get(17032), StringComparison.OrdinalIgnoreCase) == false)
                    {
                        continue;
                    }
                }

                return true;
            }

            // Results exist, but none reported the expected state.
            return false;
        }

        // Finds the installed package of the current user by full name, or by name and optional version.
        private static Package FindInstalledPackage(PackageManager packageManager, WrapperOptions options)
        {
            // A full name takes precedence. Without one, packages are matched by name ignoring
            // case, and a version is compared only when PackageVersion is set.
            if (string.IsNullOrEmpty(options.PackageFullName) == false)
            {
                return packageManager.FindPackageForUser(string.Empty, options.PackageFullName);
            }

            foreach (Package package in packageManager.FindPackagesForUser(string.Empty))
            {
                if (string.Equals(package.Id.Name, options.PackageName, StringComparison.OrdinalIgnoreCase) == false)
                {
                    continue;
                }

                if (string.IsNullOrEmpty(options.PackageVersion))
                {
                    return package;
                }

                PackageVersion version = package.Id.Version;
                // The version is rebuilt as Major, Minor, Build and Revision joined by the
                // separator, then compared with the trimmed PackageVersion. The first package that
                // matches is returned.
                string versionText = version.Major.ToString()
                    + StringLookup.Get(19904) + version.Minor.ToString()
                    + StringLookup.Get(19904) + version.Build.ToString()
                    + StringLookup.Get(19904) + version.Revision.ToString();

                if (string.Equals(versionText, options.PackageVersion.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return package;
                }
            }

            return null;
        }

        // Returns the wrapper configuration, waiting once for the background load.
        private WrapperConfig GetWrapperConfig()
        {
            // The first caller blocks, for up to the looked-up number of milliseconds, for the
            // background load. A timeout or a faulted task gives the default, and either choice is
            // cached.
            if (cachedConfig == null)
            {
                try
                {
                    cachedConfig = (configTask == null || configTask.Wait(IntegerLookup.Get(34)) == false)
                        ? WrapperConfig.Default
                        : configTask.Result;
                }
                catch
                {
                    cachedConfig = WrapperConfig.Default;
                }
            }

            return cachedConfig;
        }

        private int GetWrapperLaunchWaitSeconds
        {
            // WrapperLaunchWaitElapsed reads RefreshInterval as a number of seconds; it also
            // appears in the timeout log messages.
            get { return GetWrapperConfig().RefreshInterval; }
        }

        private bool WrapperLaunchWaitElapsed
        {
            get
            {
                // Compares the total time since logonStopwatch started, not the time spent in the
                // current wait.
                return (logonStopwatch.Elapsed.TotalSeconds >= GetWrapperLaunchWaitSeconds) == true;
            }
        }

        private long WrapperLaunchElapsedMilliseconds
        {
            get { return logonStopwatch.ElapsedMilliseconds; }
        }

        private static void LaunchVisibleApplication(string processName, string startArguments, string workingDirectory)
        {
            // Called before every process start.
            HostServices.PrepareLaunch();

            Process process = new Process();
            try
            {
                process.StartInfo.FileName = processName;
                if (string.IsNullOrEmpty(workingDirectory) == false)
                {
                    process.StartInfo.WorkingDirectory = workingDirectory;
                }
                if (startArguments != null)
                {
                    process.StartInfo.Arguments = startArguments;
                }

                // The started process is not awaited. Disposing the Process object afterwards only
                // releases this side's resources and leaves the started application running.
                process.Start();
            }
            finally
            {
                if (process != null) process.Dispose();
            }
        }

        private void MarkLaunched()
        {
            // The only place ExitCode becomes 0.
            ExitCode = 0;
        }

        // Sets the failure exit code and shows the message to the user.
        private void ReportFailure(string message)
        {
            // The message is shown only if the window accepts the request, and the wait is then
            // bounded by StartedStateTimeout. Exceptions are swallowed so a failure report cannot
            // throw out of Execute's catch block.
            ExitCode = 1;
            try
            {
                if (windowHost.RequestCommand(message))
                {
                    windowHost.completedEvent.Wait(StartedStateTimeout);
                }
            }
            catch { }
        }

        private void ShutdownAndExit()
        {
            try
            {
                // Asks the window to stop and waits a bounded time for its stopped signal. Errors
                // are ignored because the process exits next regardless.
                windowHost.RequestStop();
                windowHost.stoppedEvent.Wait(IntegerLookup.Get(11));
            }
            catch { }

            // Ends the process with the recorded code, which is 0 only when MarkLaunched ran.
            Environment.Exit(ExitCode);
        }

        private void RequestPackageRefreshOnce()
        {
            // The flag is per instance, so one wrapper run sends at most one refresh request.
            if (packageRefreshRequested == false)
            {
                RequestPackageRefresh();
                packageRefreshRequested = true;
            }
        }

        private static void RequestPackageRefresh()
        {
            Log.LogInternal(
                StringLookup.Get(19906) + Environment.UserName + StringLookup.Get(19512),
                EventLogEntryType.Information,
                10
            );

            try
            {
                // Per-user marker file whose path is a lookup prefix plus the user name. It is
                // created empty if absent and left as it is otherwise.
                string markerPath = StringLookup.Get(19556) + Environment.UserName;
                if (File.Exists(markerPath) == false)
                {
                    File.Create(markerPath).Close();
                }
            }
            catch (Exception ex)
            {
                Log.LogInternal(StringLookup.Get(19548) + ex.Message, EventLogEntryType.Warning, 1);
            }

            // The service command runs even if the marker step failed; each step logs its own
            // warning.
            try
            {
                ServiceController agentService = new ServiceController(StringLookup.Get(19615));
                try
                {
                    agentService.ExecuteCommand(IntegerLookup.Get(35));
                }
                finally { if (agentService != null) agentService.Dispose(); }
            }
            catch (Exception ex)
            {
                Log.LogInternal(StringLookup.Get(19694) + ex.Message, EventLogEntryType.Warning, 1);
            }
        }

        private static void RegisterPackageRequest(WrapperOptions options)
        {
            try
            {
                // Gathers the account name, session id and the entry's process name to record with
                // the request.
                string currentUser = WindowsIdentity.GetCurrent().Name;
                int sessionId = Process.GetCurrentProcess().SessionId;
                string requestPath = StringLookup.Get(19246) + Environment.UserName;

                // The request file is written only when it does not exist yet, so an earlier
                // request under the same user name is left untouched. The three values are joined
                // by a separator.
                if (File.Exists(requestPath) == false)
                {
                    File.Create(requestPath).Close();
                    File.AppendAllText(
                        requestPath,
                        currentUser + StringLookup.Get(19205) + sessionId.ToString()
                            + StringLookup.Get(19205) + options.ProcessName
                    );
                }

                // The service is notified on every call, whether or not the file was new. A
                // failure here is logged separately from one in the file step.
                try
                {
                    ServiceController agentService = new ServiceController(StringLookup.Get(19207));
                    try
                    {
                        agentService.ExecuteCommand(IntegerLookup.Get(36));
                    }
                    finally { if (agentService != null) agentService.Dispose(); }
                }
                catch (Exception ex)
                {
                    Log.LogInternal(StringLookup.Get(19222) + ex.Message, EventLogEntryType.Warning, 1);
                }
            }
            catch (Exception ex)
            {
                Log.LogInternal(StringLookup.Get(19265) + ex.Message, EventLogEntryType.Warning, 1);
            }
        }

        // Queries the agent for its configuration XML and retries for a limited time.
        private static string GetAgentXmlData()
        {
            try
            {
                // The first attempt happens at once. The warning and the retry loop follow only
                // when the reply is empty or not parseable XML.
                string agentResponse = HostServices.QueryAgent(StringLookup.Get(19379), IntegerLookup.Get(25));

                if (IsValidXml(agentResponse))
                {
                    return agentResponse;
                }

                Log.LogInternal(
                    StringLookup.Get(19349) + Environment.UserName + StringLookup.Get(19448),
                    EventLogEntryType.Warning,
                    5
                );

                Stopwatch retryStopwatch = Stopwatch.StartNew();
                // Retries until the looked-up number of seconds has passed, sleeping before each
                // query. The bound is inclusive, so a round can still start exactly at the limit.
                while (retryStopwatch.Elapsed.TotalSeconds <= IntegerLookup.GetDouble(2))
                {
                    Thread.Sleep(IntegerLookup.Get(11));
                    agentResponse = HostServices.QueryAgent(StringLookup.Get(19379), IntegerLookup.Get(25));

                    if (IsValidXml(agentResponse))
                    {
                        return agentResponse;
                    }
                }

                Log.LogInternal(
                    StringLookup.Get(19349) + Environment.UserName + StringLookup.Get(18968),
                    EventLogEntryType.Error,
                    6
                );
            }
            catch (Exception ex)
            {
                Log.LogInternal(
                    StringLookup.Get(19349) + Environment.UserName + StringLookup.Get(19176) + ex.Message,
                    EventLogEntryType.Error,
                    7
                );
            }

            // Null tells PerformOrchestratorTasks that no usable reply was obtained.
            return null;
        }

        private static bool IsValidXml(string xmlData)
        {
            if (string.IsNullOrEmpty(xmlData))
            {
                return false;
            }

            try
            {
                // The document is parsed only as a test and then discarded; SelectPackage parses
                // the same text again.
                XmlDocument doc = new XmlDocument { XmlResolver = null };
                doc.LoadXml(xmlData);
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Loads the wrapper configuration and applies its branding to the window.
        private WrapperConfig LoadWrapperConfig()
        {
            // Starts at the default, so any exception from FromAgent still leaves a usable
            // configuration.
            WrapperConfig config = WrapperConfig.Default;
            try
            {
                config = WrapperConfig.FromAgent(IntegerLookup.Get(34));
            }
            catch
            {
            }
            finally
            {
                // Branding is applied in finally, so the window gets either the agent's branding
                // or the default one. This runs on the thread-pool thread started by
                // PerformOrchestratorTasks.
                windowHost.ApplyBranding(config.Branding);
            }

            return config;
        }

        /// <summary>
        /// Holds the paths for the STA callback: CandidatePath for placeholder commands still to be
        /// resolved, FallbackPath for a command that is already final.
        /// </summary>
        private sealed class LaunchContext
        {
            public string CandidatePath;
            public string FallbackPath;
            public Func<string> PathResolver;

            internal string GetPath()
            {
                if (CandidatePath == null)
                {
                    // Used in the non-special-folder branch, where CommandPath is already final.
                    return FallbackPath;
                }

                // Resolved afresh on every call, so a file that appears later can still be picked
                // up.
                return ResolvePath(CandidatePath);
            }

            internal IEnumerable<string> GetCandidates()
            {
                // Always a single candidate, produced by PathResolver at the moment of the call.
                return new string[] { PathResolver() };
            }
        }
    }
}
