using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace EvdeZa
{
    /// <summary>
    /// The service mode ("--service:&lt;payload&gt;"): the per-user work, without a window.
    /// </summary>
    internal static class ServiceMode
    {
        /// <summary>
        /// The payload is the Base64 form of a UTF-8 JSON list of UserSettingExecutionData, so it
        /// passes as one command-line argument like the launcher's. Items run by ExecutionOrder
        /// and Type: "NetworkDrive" (NetworkDriveMapper), "EnvironmentVariable" (Data "Name",
        /// "Value", "Append") and "Execution" (WorkspaceRefresher); a failed item is logged and
        /// the next one runs. Afterwards the changed environment is taken into this process and
        /// the shell and policy are refreshed.
        /// </summary>
        internal static void Run(string payload)
        {
            List<UserSettingExecutionData> items;
            try
            {
                items = JsonConvert.DeserializeObject<List<UserSettingExecutionData>>(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            }
            catch (Exception ex)
            {
                EventlogWriter.WriteEventLog("Service mode: invalid payload: " + ex.Message, EventLogEntryType.Error);
                return;
            }

            var backup = EnvironmentSync.ReadRegistryEnvironment();
            foreach (UserSettingExecutionData item in (items ?? new List<UserSettingExecutionData>()).Where(x => x != null && x.Data != null).OrderBy(x => x.ExecutionOrder))
            {
                try
                {
                    if (string.Equals(item.Type, "NetworkDrive", StringComparison.OrdinalIgnoreCase))
                        NetworkDriveMapper.ApplyDriveSettings(item);
                    else if (string.Equals(item.Type, "EnvironmentVariable", StringComparison.OrdinalIgnoreCase))
                        EnvironmentChangeLogger.ApplyVariable(item.Data["Name"], item.Data.TryGetValue("Value", out var value) ? value : "",
                            item.Data.TryGetValue("Append", out var append) && Convert.ToBoolean(append));
                    else if (string.Equals(item.Type, "Execution", StringComparison.OrdinalIgnoreCase))
                        WorkspaceRefresher.ProcessExecution(item);
                    else
                        EventlogWriter.WriteEventLog($"Service mode: unknown type '{item.Type}' of {item.FriendlyName} {item.Id}", EventLogEntryType.Warning);
                }
                catch (Exception ex)
                {
                    EventlogWriter.WriteEventLog($"Service mode: {item.FriendlyName} {item.Id} failed. Error: {ex.Message}", EventLogEntryType.Warning);
                }
            }

            EnvironmentSync.ApplyEnvironmentChanges(backup, "service mode");
            ShellRefresher.RefreshAll();
        }
    }
}
