using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Management.Automation;
using System.Threading;
using Microsoft.Win32;

namespace NorreVik
{
    internal static partial class AppAttachManager
    {
        private static bool ProcessAppvItem(SessionRecord item, string logPath, string scriptArgument, int processId, bool impersonate, bool verbose)
        {
            ImpersonationContext context = new ImpersonationContext();
            context.Impersonate = impersonate;
            context.ProcessId = processId;
            bool scriptRan = false;

            if (item.Title == ResourceStringTable.GetString(175662))
            {
                if (verbose)
                {
                    WriteLog(logPath, string.Concat(DateTime.Now.ToString(), ResourceStringTable.GetString(168214), item.Status, ResourceStringTable.GetString(168174), item.Schedule, ResourceStringTable.GetString(168093), item.Source, ResourceStringTable.GetString(168088), item.Target));
                }

                if (item.Schedule == ResourceStringTable.GetString(168083))
                {
                    if (item.Owner == ResourceStringTable.GetString(168053))
                    {
                        try
                        {
                            bool skipInvoke = false;
                            NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(168050), item.Category, ResourceStringTable.GetString(168678), logPath, ResourceStringTable.GetString(168663), item.Status, ResourceStringTable.GetString(168651), item.Source, ResourceStringTable.GetString(168637), item.Target), EventLogEntryType.Information, ConstantTable.e(973));
                            if (verbose)
                            {
                                WriteLog(logPath, string.Concat(DateTime.Now.ToString(), ResourceStringTable.GetString(168214), item.Status, ResourceStringTable.GetString(168631), item.Source, ResourceStringTable.GetString(168637), item.Target));
                            }

                            string localCopy = null;
                            string installPath = null;
                            try
                            {
                                ImpersonatedInvoker invoker = new ImpersonatedInvoker();
                                invoker.Shell = PowerShell.Create();
                                try
                                {
                                    bool hasLocation = false;
                                    if (item.Status == ResourceStringTable.GetString(168582) && item.Location != null && item.Location != ResourceStringTable.GetString(168508) && item.Location != "")
                                    {
                                        hasLocation = true;
                                        installPath = ResolveInstallPath(item.Location, item.Location);
                                        NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(168505), item.Category, ResourceStringTable.GetString(168488), logPath, ResourceStringTable.GetString(168480), installPath, ResourceStringTable.GetString(169434)), EventLogEntryType.Information, ConstantTable.e(974));
                                    }

                                    if (item.Status == ResourceStringTable.GetString(168582))
                                    {
                                        bool skipDeploy = false;
                                        bool fileAlreadyPresent = false;

                                        // Check whether the package is already known
                                        invoker.Shell.AddScript(string.Concat(ResourceStringTable.GetString(169240), item.Mode, ResourceStringTable.GetString(169210), item.Path, ResourceStringTable.GetString(169199)));
                                        Collection<PSObject> existing = invoker.Shell.Invoke();

                                        if (existing.Count == 0 && item.Reason != null)
                                        {
                                            if (item.Reason == ResourceStringTable.GetString(169189))
                                            {
                                                string scriptPath = ResolveInstallPath(item.Detail, item.Summary);
                                                if (ServiceFileManager.FileExists(scriptPath))
                                                {
                                                    NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(169185), logPath, ResourceStringTable.GetString(169088), item.Source, ResourceStringTable.GetString(169085), item.Target, ResourceStringTable.GetString(169073), scriptPath), EventLogEntryType.Information, ConstantTable.e(975));
                                                    AppControlDeployer.RunScriptFile(scriptPath);
                                                    scriptRan = true;
                                                }
                                                else
                                                {
                                                    NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(169066), scriptPath, ResourceStringTable.GetString(169042), logPath, ResourceStringTable.GetString(168991)), EventLogEntryType.Warning, ConstantTable.e(976));
                                                    skipDeploy = true;
                                                }
                                            }

                                            if (item.Reason == ResourceStringTable.GetString(169896))
                                            {
                                                NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(169893), item.Source, ResourceStringTable.GetString(169085), item.Target, ResourceStringTable.GetString(169073), item.Summary), EventLogEntryType.Information, ConstantTable.e(977));
                                                skipDeploy = true;
                                            }
                                        }
                                        invoker.Shell.Commands.Clear();

                                        if (!skipDeploy && existing.Count > 0)
                                        {
                                            try
                                            {
                                                Item existingItem = AppControlDeployer.FindItemById(item.Path);
                                                if (existingItem != null)
                                                {
                                                    bool deployFlag;
                                                    if (AppControlDeployer.IsUpdateNeeded(existingItem, item.Mode, item.Path, out deployFlag))
                                                    {
                                                        PSMemberInfo stateMember = existing[0].Members[ResourceStringTable.GetString(169813)];
                                                        string stateValue = stateMember?.Value?.ToString();
                                                        if (stateValue != ResourceStringTable.GetString(169793))
                                                        {
                                                            Item newItem = new Item()
                                                            {
                                                                AppvItemId = item.Mode,
                                                                AppvItemVersionId = item.Path,
                                                                AppvItemName = item.Source,
                                                                AppvItemVersion = item.Target,
                                                                AppvPublishedGlobally = false
                                                            };
                                                            AppControlDeployer.DeployItem(existingItem, newItem, deployFlag);
                                                        }
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(169746), item.Source, ResourceStringTable.GetString(168088), item.Target, ResourceStringTable.GetString(169590), logPath, ResourceStringTable.GetString(169559), ex.Message, ResourceStringTable.GetString(169547)), EventLogEntryType.Warning, ConstantTable.e(422));
                                            }
                                        }

                                        if (!skipDeploy && AppControlDeployer.ContainsItem(item.Path))
                                        {
                                            bool isKnown, isCurrent, isCached;
                                            CheckFileState(context.ProcessId, item.Mode, item.Path, out isKnown, out isCurrent, out isCached);
                                            if (isKnown)
                                            {
                                                if (isCached)
                                                {
                                                    if (isCurrent)
                                                    {
                                                        skipDeploy = true;
                                                        if (verbose)
                                                        {
                                                            WriteLog(logPath, string.Concat(DateTime.Now.ToString(), ResourceStringTable.GetString(169481), item.Source, ResourceStringTable.GetString(168637), item.Target));
                                                        }
                                                        NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(170487), item.Source, ResourceStringTable.GetString(168637), item.Target, ResourceStringTable.GetString(170472), logPath, ResourceStringTable.GetString(170393)), EventLogEntryType.Information, ConstantTable.e(978));
                                                    }
                                                    else
                                                    {
                                                        fileAlreadyPresent = true;
                                                        NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(170487), item.Source, ResourceStringTable.GetString(168637), item.Target, ResourceStringTable.GetString(170280), logPath, ResourceStringTable.GetString(170200)), EventLogEntryType.Information, ConstantTable.e(979));
                                                    }
                                                }
                                                else
                                                {
                                                    skipDeploy = true;
                                                }
                                            }
                                        }

                                        if (!skipDeploy)
                                        {
                                            if (!hasLocation)
                                            {
                                                if (!context.Impersonate)
                                                {
                                                    invoker.Shell.AddScript(string.Concat(ResourceStringTable.GetString(170146), item.Mode, ResourceStringTable.GetString(169210), item.Path, ResourceStringTable.GetString(170104), scriptArgument));
                                                }
                                                if (context.Impersonate)
                                                {
                                                    invoker.Shell.AddScript(string.Concat(ResourceStringTable.GetString(170146), item.Mode, ResourceStringTable.GetString(169210), item.Path));
                                                }
                                            }

                                            if (hasLocation)
                                            {
                                                if (ServiceFileManager.FileExists(installPath))
                                                {
                                                    localCopy = ServiceFileManager.ResolveLocalCopy(installPath);
                                                    string quotedCopy = string.Concat(ResourceStringTable.GetString(170099), localCopy, ResourceStringTable.GetString(170099));

                                                    if (CopyFileWithState(item.Category, item.Mode, item.Path, installPath, context.ProcessId) || item.IsRequired || fileAlreadyPresent)
                                                    {
                                                        if (!context.Impersonate)
                                                        {
                                                            invoker.Shell.AddScript(string.Concat(ResourceStringTable.GetString(170146), item.Mode, ResourceStringTable.GetString(169210), item.Path, ResourceStringTable.GetString(170988), quotedCopy, ResourceStringTable.GetString(170104), scriptArgument));
                                                        }
                                                        if (context.Impersonate)
                                                        {
                                                            invoker.Shell.AddScript(string.Concat(ResourceStringTable.GetString(170146), item.Mode, ResourceStringTable.GetString(169210), item.Path, ResourceStringTable.GetString(170988), quotedCopy));
                                                        }
                                                    }
                                                    else
                                                    {
                                                        skipInvoke = true;
                                                        NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(168050), item.Category, ResourceStringTable.GetString(168488), logPath, ResourceStringTable.GetString(170821)), EventLogEntryType.Information, ConstantTable.e(980));
                                                    }
                                                }
                                                else
                                                {
                                                    skipInvoke = true;
                                                    NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(168050), item.Category, ResourceStringTable.GetString(168488), logPath, ResourceStringTable.GetString(170579)), EventLogEntryType.Information, ConstantTable.e(981));
                                                }
                                            }
                                        }
                                    }

                                    if (item.Status == ResourceStringTable.GetString(171427))
                                    {
                                        if (!context.Impersonate)
                                        {
                                            invoker.Shell.AddScript(string.Concat(ResourceStringTable.GetString(171282), item.Mode, ResourceStringTable.GetString(169210), item.Path, ResourceStringTable.GetString(170104), scriptArgument));
                                        }
                                        if (context.Impersonate)
                                        {
                                            invoker.Shell.AddScript(string.Concat(ResourceStringTable.GetString(171282), item.Mode, ResourceStringTable.GetString(169210), item.Path));
                                        }
                                    }

                                    if (!skipInvoke)
                                    {
                                        if (invoker.Shell.Commands.Commands.Count > 0)
                                        {
                                            invoker.Output = new Collection<PSObject>();
                                            Stopwatch stopwatch = new Stopwatch();
                                            stopwatch.Start();
                                            invoker.RunImpersonated(ref context);
                                            stopwatch.Stop();

                                            if (invoker.Output.Count > 0)
                                            {
                                                foreach (PSObject result in invoker.Output)
                                                {
                                                    if (verbose)
                                                    {
                                                        WriteLog(logPath, string.Concat(DateTime.Now.ToString(), ResourceStringTable.GetString(171204), item.Status, ResourceStringTable.GetString(171185), result.Members?[ResourceStringTable.GetString(171182)]?.Value?.ToString(), ResourceStringTable.GetString(169085), result.Members?[ResourceStringTable.GetString(171168)]?.Value?.ToString()));
                                                    }
                                                    NorreVik.SessionLog.WriteEntryWithId(string.Concat(item.Status, ResourceStringTable.GetString(171098), result.Members?[ResourceStringTable.GetString(171182)]?.Value?.ToString(), ResourceStringTable.GetString(169085), result.Members?[ResourceStringTable.GetString(171168)]?.Value?.ToString(), ResourceStringTable.GetString(171939), stopwatch.Elapsed.TotalSeconds.ToString(), ResourceStringTable.GetString(164619), logPath, ResourceStringTable.GetString(164599)), EventLogEntryType.Information, ConstantTable.e(982));
                                                }
                                            }
                                        }

                                        if (invoker.Shell.HadErrors)
                                        {
                                            foreach (ErrorRecord error in invoker.Shell.Streams.Error)
                                            {
                                                if (verbose)
                                                {
                                                    WriteLog(logPath, string.Concat(DateTime.Now.ToString(), ResourceStringTable.GetString(164593), error.ToString()));
                                                }

                                                if (error.ToString().Contains(ResourceStringTable.GetString(164566)))
                                                {
                                                    if (NorreVik.SuppressLogs)
                                                    {
                                                        NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(164429), logPath, ResourceStringTable.GetString(164390), item.Source, ResourceStringTable.GetString(169085), item.Target), EventLogEntryType.Warning, ConstantTable.e(983));
                                                    }
                                                }
                                                else
                                                {
                                                    if (NorreVik.SuppressLogs)
                                                    {
                                                        NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(165349), error.ToString(), ResourceStringTable.GetString(165190)), EventLogEntryType.Warning, ConstantTable.e(984));
                                                    }

                                                    // Retry until the configured timeout has passed
                                                    Stopwatch retryWatch = new Stopwatch();
                                                    retryWatch.Start();
                                                    int timeoutSeconds = 10;
                                                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ResourceStringTable.GetString(165107)))
                                                    {
                                                        if (key != null)
                                                        {
                                                            try
                                                            {
                                                                timeoutSeconds = int.Parse(key.GetValue(ResourceStringTable.GetString(165013)).ToString());
                                                                if (NorreVik.SuppressLogs)
                                                                {
                                                                    NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(164993), timeoutSeconds.ToString(), ResourceStringTable.GetString(164937)), EventLogEntryType.Warning, ConstantTable.e(985));
                                                                }
                                                            }
                                                            catch
                                                            {
                                                            }
                                                        }
                                                    }

                                                    bool succeeded = false;
                                                    do
                                                    {
                                                        if (NorreVik.SuppressLogs)
                                                        {
                                                            NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(164917), item.Status, ResourceStringTable.GetString(165831), item.Source, ResourceStringTable.GetString(169085), item.Target, ResourceStringTable.GetString(165806), logPath, ResourceStringTable.GetString(165704), scriptArgument), EventLogEntryType.Warning, ConstantTable.e(986));
                                                        }

                                                        Collection<PSObject> retryResults = invoker.Shell.Invoke();
                                                        if (retryResults.Count > 0)
                                                        {
                                                            succeeded = true;
                                                            foreach (PSObject retryResult in retryResults)
                                                            {
                                                                if (verbose)
                                                                {
                                                                    WriteLog(logPath, string.Concat(DateTime.Now.ToString(), ResourceStringTable.GetString(171204), item.Status, ResourceStringTable.GetString(171185), retryResult.Members?[ResourceStringTable.GetString(171182)]?.Value?.ToString(), ResourceStringTable.GetString(169085), retryResult.Members?[ResourceStringTable.GetString(171168)]?.Value?.ToString(), ResourceStringTable.GetString(165561)));
                                                                }
                                                                NorreVik.SessionLog.WriteEntryWithId(string.Concat(item.Status, ResourceStringTable.GetString(165514), retryResult.Members[ResourceStringTable.GetString(171182)].Value?.ToString(), ResourceStringTable.GetString(169085), retryResult.Members[ResourceStringTable.GetString(171168)].Value?.ToString(), ResourceStringTable.GetString(165496), logPath, ResourceStringTable.GetString(164599)), EventLogEntryType.Information, ConstantTable.e(987));
                                                            }
                                                        }

                                                        if (!succeeded)
                                                        {
                                                            Thread.Sleep(ConstantTable.e(8));
                                                            invoker.Shell.Streams.Error.Clear();
                                                        }
                                                    }
                                                    while (!succeeded && retryWatch.Elapsed.TotalSeconds <= timeoutSeconds);

                                                    retryWatch.Stop();
                                                    if (!succeeded)
                                                    {
                                                        NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(165456), item.Source, ResourceStringTable.GetString(169085), item.Target, ResourceStringTable.GetString(165806), logPath, ResourceStringTable.GetString(165704), scriptArgument, ResourceStringTable.GetString(166179), error.ToString()), EventLogEntryType.Warning, ConstantTable.e(988));
                                                    }
                                                    invoker.Shell.Streams.Error.Clear();
                                                }
                                            }
                                        }
                                    }

                                    invoker.Shell.Commands.Clear();
                                    invoker.Shell.Streams.Error.Clear();
                                }
                                finally
                                {
                                    if (invoker.Shell != null)
                                    {
                                        invoker.Shell.Dispose();
                                    }
                                }
                            }
                            finally
                            {
                                ServiceFileManager.DeleteIfDifferent(installPath, localCopy);
                            }
                        }
                        catch (Exception ex)
                        {
                            NorreVik.MainLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(166116), logPath, ResourceStringTable.GetString(166083), ex.Message), EventLogEntryType.Error, ConstantTable.e(989));
                        }
                    }

                    if (item.Owner == ResourceStringTable.GetString(166057))
                    {
                        try
                        {
                            if (!item.IsHidden)
                            {
                                NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(168050), item.Category, ResourceStringTable.GetString(165991), item.Status, ResourceStringTable.GetString(168651), item.Source, ResourceStringTable.GetString(168637), item.Target, ResourceStringTable.GetString(166780)), EventLogEntryType.Information, ConstantTable.e(990));
                            }
                            if (item.IsHidden)
                            {
                                NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(168050), item.Category, ResourceStringTable.GetString(166756), item.Status, ResourceStringTable.GetString(168651), item.Source, ResourceStringTable.GetString(168637), item.Target, ResourceStringTable.GetString(166780)), EventLogEntryType.Information, ConstantTable.e(991));
                            }

                            using (PowerShell shell = PowerShell.Create())
                            {
                                if (item.Status == ResourceStringTable.GetString(168582))
                                {
                                    bool skipDeploy = false;
                                    shell.AddScript(string.Concat(ResourceStringTable.GetString(169240), item.Mode, ResourceStringTable.GetString(169210), item.Path, ResourceStringTable.GetString(169199)));
                                    if (shell.Invoke().Count == 0 && item.Reason != null)
                                    {
                                        if (item.Reason == ResourceStringTable.GetString(169189))
                                        {
                                            string scriptPath = ResolveInstallPath(item.Detail, item.Summary);
                                            if (ServiceFileManager.FileExists(scriptPath))
                                            {
                                                NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(166695), item.Source, ResourceStringTable.GetString(169085), item.Target, ResourceStringTable.GetString(169073), scriptPath), EventLogEntryType.Information, ConstantTable.e(992));
                                                AppControlDeployer.RunScriptFile(scriptPath);
                                                scriptRan = true;
                                            }
                                            else
                                            {
                                                NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(169066), scriptPath, ResourceStringTable.GetString(166513)), EventLogEntryType.Warning, ConstantTable.e(993));
                                                skipDeploy = true;
                                            }
                                        }

                                        if (item.Reason == ResourceStringTable.GetString(169896))
                                        {
                                            NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(167349), item.Source, ResourceStringTable.GetString(169085), item.Target, ResourceStringTable.GetString(169073), item.Summary), EventLogEntryType.Information, ConstantTable.e(994));
                                            skipDeploy = true;
                                        }
                                    }
                                    shell.Commands.Clear();

                                    if (!skipDeploy)
                                    {
                                        shell.AddScript(string.Concat(ResourceStringTable.GetString(170146), item.Mode, ResourceStringTable.GetString(169210), item.Path, ResourceStringTable.GetString(167053)));
                                    }
                                }

                                if (item.Status == ResourceStringTable.GetString(171427))
                                {
                                    shell.AddScript(string.Concat(ResourceStringTable.GetString(171282), item.Mode, ResourceStringTable.GetString(169210), item.Path, ResourceStringTable.GetString(167053)));
                                }

                                if (shell.Commands.Commands.Count > 0)
                                {
                                    Stopwatch stopwatch = new Stopwatch();
                                    stopwatch.Start();
                                    Collection<PSObject> results = shell.Invoke();
                                    stopwatch.Stop();

                                    if (results.Count > 0)
                                    {
                                        foreach (PSObject result in results)
                                        {
                                            NorreVik.SessionLog.WriteEntryWithId(string.Concat(item.Status, ResourceStringTable.GetString(171098), result.Members[ResourceStringTable.GetString(171182)].Value?.ToString(), ResourceStringTable.GetString(169085), result.Members[ResourceStringTable.GetString(171168)].Value?.ToString(), ResourceStringTable.GetString(171939), stopwatch.Elapsed.TotalSeconds.ToString(), ResourceStringTable.GetString(167736)), EventLogEntryType.Information, ConstantTable.e(995));
                                        }
                                    }
                                }

                                if (shell.HadErrors)
                                {
                                    foreach (ErrorRecord error in shell.Streams.Error)
                                    {
                                        NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(167713), error.ToString()), EventLogEntryType.Warning, ConstantTable.e(996));
                                    }
                                }

                                shell.Commands.Clear();
                                shell.Streams.Error.Clear();
                            }
                        }
                        catch (Exception ex)
                        {
                            NorreVik.MainLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(167647), ex.Message), EventLogEntryType.Error, ConstantTable.e(997));
                        }
                    }
                }

                if (item.Schedule == ResourceStringTable.GetString(167577))
                {
                    if (item.Owner == ResourceStringTable.GetString(168053))
                    {
                        try
                        {
                            NorreVik.MainLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(168505), item.Category, ResourceStringTable.GetString(168678), logPath, ResourceStringTable.GetString(168663), item.Status, ResourceStringTable.GetString(192962), item.Source), EventLogEntryType.Information, ConstantTable.e(998));

                            using (PowerShell shell = PowerShell.Create())
                            {
                                if (item.Status == ResourceStringTable.GetString(168582))
                                {
                                    bool skipDeploy = false;
                                    shell.AddScript(string.Concat(ResourceStringTable.GetString(189782), item.Mode, ResourceStringTable.GetString(169210), item.Path, ResourceStringTable.GetString(169199)));
                                    if (shell.Invoke().Count == 0 && item.Reason != null)
                                    {
                                        if (item.Reason == ResourceStringTable.GetString(169189))
                                        {
                                            string scriptPath = ResolveInstallPath(item.Detail, item.Summary);
                                            if (ServiceFileManager.FileExists(scriptPath))
                                            {
                                                NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(186125), logPath, ResourceStringTable.GetString(169088), item.Source, ResourceStringTable.GetString(169073), scriptPath), EventLogEntryType.Information, ConstantTable.e(999));
                                                AppControlDeployer.RunPowerShellScript(scriptPath);
                                            }
                                            else
                                            {
                                                NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(186748), scriptPath, ResourceStringTable.GetString(186716), logPath, ResourceStringTable.GetString(186613)), EventLogEntryType.Warning, ConstantTable.e(1000));
                                                skipDeploy = true;
                                            }
                                        }

                                        if (item.Reason == ResourceStringTable.GetString(169896))
                                        {
                                            NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(186476), item.Source, ResourceStringTable.GetString(169073), item.Summary), EventLogEntryType.Information, ConstantTable.e(1001));
                                            skipDeploy = true;
                                        }
                                    }
                                    shell.Commands.Clear();

                                    if (!skipDeploy)
                                    {
                                        shell.AddScript(string.Concat(ResourceStringTable.GetString(186391), item.Mode, ResourceStringTable.GetString(169210), item.Path, ResourceStringTable.GetString(170104), scriptArgument));
                                    }
                                }

                                if (item.Status == ResourceStringTable.GetString(171427))
                                {
                                    shell.AddScript(string.Concat(ResourceStringTable.GetString(187345), item.Mode, ResourceStringTable.GetString(169210), item.Path, ResourceStringTable.GetString(170104), scriptArgument));
                                }

                                if (shell.Commands.Commands.Count > 0)
                                {
                                    Collection<PSObject> results = shell.Invoke();
                                    if (results.Count > 0)
                                    {
                                        foreach (PSObject result in results)
                                        {
                                            if (verbose)
                                            {
                                                WriteLog(logPath, string.Concat(DateTime.Now.ToString(), ResourceStringTable.GetString(171204), item.Status, ResourceStringTable.GetString(187177), result.Members?[ResourceStringTable.GetString(171182)]?.Value?.ToString()));
                                            }
                                            NorreVik.SessionLog.WriteEntryWithId(string.Concat(item.Status, ResourceStringTable.GetString(187147), result.Members?[ResourceStringTable.GetString(171182)]?.Value?.ToString(), ResourceStringTable.GetString(165496), logPath, ResourceStringTable.GetString(164599)), EventLogEntryType.Information, ConstantTable.e(1002));
                                        }
                                    }
                                }

                                if (shell.HadErrors)
                                {
                                    foreach (ErrorRecord error in shell.Streams.Error)
                                    {
                                        if (verbose)
                                        {
                                            WriteLog(logPath, string.Concat(DateTime.Now.ToString(), ResourceStringTable.GetString(164593), error.ToString()));
                                        }

                                        if (error.ToString().Contains(ResourceStringTable.GetString(187057)))
                                        {
                                            if (error.ToString().Contains(ResourceStringTable.GetString(187051)))
                                            {
                                                if (NorreVik.SuppressLogs)
                                                {
                                                    NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(187705), logPath, ResourceStringTable.GetString(165704), scriptArgument, ResourceStringTable.GetString(165190)), EventLogEntryType.Warning, ConstantTable.e(1003));
                                                }

                                                // Retry until the configured timeout has passed
                                                Stopwatch retryWatch = new Stopwatch();
                                                retryWatch.Start();
                                                int timeoutSeconds = 10;
                                                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ResourceStringTable.GetString(165107)))
                                                {
                                                    if (key != null)
                                                    {
                                                        try
                                                        {
                                                            timeoutSeconds = int.Parse(key.GetValue(ResourceStringTable.GetString(165013)).ToString());
                                                            if (NorreVik.SuppressLogs)
                                                            {
                                                                NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(164993), timeoutSeconds.ToString(), ResourceStringTable.GetString(164937)), EventLogEntryType.Warning, ConstantTable.e(1004));
                                                            }
                                                        }
                                                        catch
                                                        {
                                                        }
                                                    }
                                                }

                                                bool succeeded = false;
                                                do
                                                {
                                                    if (NorreVik.SuppressLogs)
                                                    {
                                                        NorreVik.MainLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(164917), item.Status, ResourceStringTable.GetString(188409), item.Mode, ResourceStringTable.GetString(165806), logPath, ResourceStringTable.GetString(165704), scriptArgument), EventLogEntryType.Warning, ConstantTable.e(1005));
                                                    }

                                                    Collection<PSObject> retryResults = shell.Invoke();
                                                    if (retryResults.Count > 0)
                                                    {
                                                        succeeded = true;
                                                        foreach (PSObject retryResult in retryResults)
                                                        {
                                                            if (verbose)
                                                            {
                                                                WriteLog(logPath, string.Concat(DateTime.Now.ToString(), ResourceStringTable.GetString(171204), item.Status, ResourceStringTable.GetString(187177), retryResult.Members?[ResourceStringTable.GetString(171182)]?.Value?.ToString(), ResourceStringTable.GetString(165561)));
                                                            }
                                                            NorreVik.SessionLog.WriteEntryWithId(string.Concat(item.Status, ResourceStringTable.GetString(187147), retryResult.Members?[ResourceStringTable.GetString(171182)]?.Value?.ToString(), ResourceStringTable.GetString(165496), logPath, ResourceStringTable.GetString(164599)), EventLogEntryType.Information, ConstantTable.e(1006));
                                                        }
                                                    }

                                                    if (!succeeded)
                                                    {
                                                        Thread.Sleep(ConstantTable.e(8));
                                                        shell.Streams.Error.Clear();
                                                    }
                                                }
                                                while (!succeeded && retryWatch.Elapsed.TotalSeconds <= timeoutSeconds);

                                                retryWatch.Stop();
                                                shell.Streams.Error.Clear();
                                                if (!succeeded)
                                                {
                                                    NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(188219), item.Mode, ResourceStringTable.GetString(165806), logPath, ResourceStringTable.GetString(165704), scriptArgument), EventLogEntryType.Error, ConstantTable.e(1007));
                                                }
                                            }
                                        }
                                        else
                                        {
                                            NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(180630), error.ToString()), EventLogEntryType.Warning, ConstantTable.e(1008));
                                        }
                                    }
                                }

                                shell.Commands.Clear();
                                shell.Streams.Error.Clear();
                            }
                        }
                        catch (Exception ex)
                        {
                            NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(180513), logPath, ResourceStringTable.GetString(166083), ex.Message), EventLogEntryType.Error, ConstantTable.e(1009));
                        }
                    }

                    if (item.Owner == ResourceStringTable.GetString(166057))
                    {
                        try
                        {
                            if (!item.IsHidden)
                            {
                                NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(168050), item.Category, ResourceStringTable.GetString(180235), item.Status, ResourceStringTable.GetString(192962), item.Source, ResourceStringTable.GetString(166780)), EventLogEntryType.Information, ConstantTable.e(1010));
                            }
                            if (item.IsHidden)
                            {
                                NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(168050), item.Category, ResourceStringTable.GetString(181125), item.Status, ResourceStringTable.GetString(192962), item.Source, ResourceStringTable.GetString(166780)), EventLogEntryType.Information, ConstantTable.e(1011));
                            }

                            using (PowerShell shell = PowerShell.Create())
                            {
                                if (item.Status == ResourceStringTable.GetString(168582))
                                {
                                    bool skipDeploy = false;
                                    shell.AddScript(string.Concat(ResourceStringTable.GetString(189782), item.Mode, ResourceStringTable.GetString(169210), item.Path, ResourceStringTable.GetString(169199)));
                                    if (shell.Invoke().Count == 0 && item.Reason != null)
                                    {
                                        if (item.Reason == ResourceStringTable.GetString(169189))
                                        {
                                            string scriptPath = ResolveInstallPath(item.Detail, item.Summary);
                                            if (ServiceFileManager.FileExists(scriptPath))
                                            {
                                                NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(181011), item.Source, ResourceStringTable.GetString(169073), scriptPath), EventLogEntryType.Information, ConstantTable.e(1012));
                                                AppControlDeployer.RunPowerShellScript(scriptPath);
                                            }
                                            else
                                            {
                                                NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(186748), scriptPath, ResourceStringTable.GetString(180822)), EventLogEntryType.Warning, ConstantTable.e(1013));
                                                skipDeploy = true;
                                            }
                                        }

                                        if (item.Reason == ResourceStringTable.GetString(169896))
                                        {
                                            NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(181663), item.Source, ResourceStringTable.GetString(169073), item.Summary), EventLogEntryType.Information, ConstantTable.e(1014));
                                            skipDeploy = true;
                                        }
                                    }
                                    shell.Commands.Clear();

                                    if (!skipDeploy)
                                    {
                                        shell.AddScript(string.Concat(ResourceStringTable.GetString(186391), item.Mode, ResourceStringTable.GetString(169210), item.Path, ResourceStringTable.GetString(167053)));
                                    }
                                }

                                if (item.Status == ResourceStringTable.GetString(171427))
                                {
                                    shell.AddScript(string.Concat(ResourceStringTable.GetString(187345), item.Mode, ResourceStringTable.GetString(169210), item.Path, ResourceStringTable.GetString(167053)));
                                }

                                if (shell.Commands.Commands.Count > 0)
                                {
                                    Collection<PSObject> results = shell.Invoke();
                                    if (results.Count > 0)
                                    {
                                        foreach (PSObject result in results)
                                        {
                                            NorreVik.SessionLog.WriteEntryWithId(string.Concat(item.Status, ResourceStringTable.GetString(187147), result.Members[ResourceStringTable.GetString(171182)].Value?.ToString(), ResourceStringTable.GetString(181437)), EventLogEntryType.Information, ConstantTable.e(1015));
                                        }
                                    }
                                }

                                if (shell.HadErrors)
                                {
                                    foreach (ErrorRecord error in shell.Streams.Error)
                                    {
                                        NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(181396), error.ToString()), EventLogEntryType.Warning, ConstantTable.e(1016));
                                    }
                                }

                                shell.Commands.Clear();
                                shell.Streams.Error.Clear();
                            }
                        }
                        catch (Exception ex)
                        {
                            NorreVik.SessionLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(182773), ex.Message), EventLogEntryType.Error, ConstantTable.e(1017));
                        }
                    }
                }
            }

            return scriptRan;
        }
    }
}
