/*
 * Scans the service data directory for "prelaunch_*.cmd" command files and starts one background
 * thread per valid file to run its prelaunch in the named user's terminal-services session. Each
 * file is claimed by renaming it with a ".running" suffix. Claimed files older than the timeout,
 * malformed files and files whose user has no session are deleted. Helpers check a session GUID in
 * the user's registry hive, apply HKCU descriptors from XML, check file ownership by SID, flush
 * queued entries to the script runner and write timestamped trace lines. Most methods log or
 * swallow their exceptions instead of throwing.
 */
using Cassia;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Xml;

namespace NorreVik
{
	internal static partial class PrelaunchManager
	{
		/// <summary>
		/// Maps a string key to a lock object; ConcurrentDictionary allows several threads to add
		/// and read entries at once.
		/// </summary>
		private static readonly ConcurrentDictionary<string, object> launchLocks = new ConcurrentDictionary<string, object>();

		/// <summary>
		/// Stripped from file names before parsing. For example, "prelaunch_user1_Setup.cmd" leaves
		/// "user1_Setup.cmd", which splits at its last underscore into user "user1" and tag
		/// "Setup.cmd".
		/// </summary>
		private const string PrelaunchFilePrefix = "prelaunch_";

		/// <summary>
		/// Marks a claimed command file. Such files are skipped by the scan and deleted once their
		/// last write is older than the timeout.
		/// </summary>
		private const string RunningFileSuffix = ".running";

		private const string PrelaunchNamePrefix = "ValnoTix_Prelaunch_";

		private const int PrelaunchTimeoutMinutes = 10;

		/// <summary>
		/// Mutable bag of per-launch data. Only IsActive gets a non-default value on construction.
		/// </summary>
		private class LaunchContext
		{
			public ServiceRecord Session;

			public ServiceSettings2 Entry;

			public XmlDocument Document;

			public int SortKey;

			public bool IsActive;

			public string Label;

			public string Title;

			public bool IsLocked;

			public bool IsRemoved;

			public string Tag;

			public LaunchContext()
			{
				IsActive = true;
			}
		}

		/// <summary>
		/// Returns true only if a value name under the user's hive subkey parses as a GUID equal to
		/// sessionGuid. Non-GUID names are ignored, and a missing key or any exception gives false,
		/// with the exception logged as a warning.
		/// </summary>
		internal static bool IsSessionRegistered(string userSid, Guid sessionGuid)
		{
			try
			{
				using (RegistryKey registryKey = Registry.Users.OpenSubKey(userSid + "\\Software\\SpoonFarm\\SpoonOnDemand", false))
				{
					if (registryKey == null)
						return false;
					return registryKey.GetValueNames().Any(valueName =>
					{
						Guid parsed;
						if (Guid.TryParse(valueName, out parsed))
							return parsed == sessionGuid;
						return false;
					});
				}
			}
			catch (Exception ex)
			{
				NorreVik.ErrorLog.WriteEntryWithId("EnsureEmptyUserSysKey() - Failed updating HKEY_USERS registry sub key on user hive " + userSid + ": " + ex.Message, EventLogEntryType.Warning, 1362);
			}
			return false;
		}

		private static void EnsureUserSettingsLoaded()
		{
			try
			{
				// Loads settings only while the cache is null or empty. Any failure is swallowed,
				// so callers go on with whatever the cache holds.
				if (UserSettingsCache.Assignments == null || UserSettingsCache.Assignments.Count == 0)
					SettingsSync.LoadUserSettings();
			}
			catch
			{
			}
		}

		internal static void ProcessPrelaunchFiles()
		{
			try
			{
				DirectoryInfo directoryInfo = new DirectoryInfo(ServiceFileManager.DataDirectory);
				if (!directoryInfo.Exists)
					return;
				FileInfo[] files = directoryInfo.GetFiles("prelaunch_*.cmd", SearchOption.TopDirectoryOnly);
				if (files == null || files.Length == 0)
				{
					NorreVik.ErrorLog.WriteEntryWithId("No prelaunch command files found", EventLogEntryType.Information, 1363);
					return;
				}
				// Oldest files first, so threads are started in creation order. They may still
				// finish in a different order.
				foreach (FileInfo item in from file in files
					orderby file.CreationTimeUtc
					select file)
				{
					try
					{
						if (item.Name.EndsWith(RunningFileSuffix, StringComparison.OrdinalIgnoreCase))
						{
							// Stale claimed files are removed. Younger ones are left untouched and
							// skipped.
							if (item.LastWriteTimeUtc < DateTime.UtcNow.AddMinutes(-PrelaunchTimeoutMinutes))
							{
								try
								{
									item.Delete();
								}
								catch
								{
								}
							}
							continue;
						}
						string nameRest = item.Name.Substring(PrelaunchFilePrefix.Length);
						int separatorIndex = nameRest.LastIndexOf('_');
						// Rejects names with no underscore, an empty user part (index 0) or an
						// empty tag (underscore last).
						if (separatorIndex <= 0 || separatorIndex == nameRest.Length - 1)
						{
							NorreVik.ErrorLog.WriteEntryWithId("Invalid/unknown session running file found: " + item.Name + " - deleted", EventLogEntryType.Warning, 1364);
							try
							{
								item.Delete();
							}
							catch
							{
							}
							continue;
						}
						string userName = nameRest.Substring(0, separatorIndex);
						string tag = nameRest.Substring(separatorIndex + 1);
						string firstLine = null;
						try
						{
							firstLine = File.ReadLines(item.FullName).FirstOrDefault();
						}
						catch
						{
						}
						// The first line is "commandId|customization|mode". An empty or unreadable
						// file gives a single empty field, which fails the GUID parse and is
						// deleted.
						string[] fields = (firstLine ?? "").Split('|');
						Guid commandId;
						if (fields.Length == 0 || !Guid.TryParse(fields[0].Trim(), out commandId))
						{
							NorreVik.ErrorLog.WriteEntryWithId("Invalid/unknown session running file found: " + item.Name + " - no valid command id, deleted", EventLogEntryType.Warning, 1364);
							try
							{
								item.Delete();
							}
							catch
							{
							}
							continue;
						}
						string customization = fields.Length > 1 ? fields[1].Trim() : "Unknown";
						string modeText = fields.Length > 2 ? fields[2].Trim() : "";
						// Only the exact texts DEPLOY-USER and DEPLOY-MACHINE, in any case, map to
						// User and Machine. Anything else, including a missing field, becomes
						// UserMachine.
						AccessKind mode = string.Equals(modeText, "DEPLOY-USER", StringComparison.OrdinalIgnoreCase) ? AccessKind.User : (string.Equals(modeText, "DEPLOY-MACHINE", StringComparison.OrdinalIgnoreCase) ? AccessKind.Machine : AccessKind.UserMachine);
						string runningFile = item.FullName + RunningFileSuffix;
						try
						{
							// The rename claims the file before any session work. If the move
							// fails, the file is left as it is and skipped.
							File.Move(item.FullName, runningFile);
						}
						catch
						{
							continue;
						}
						string sessionUser = null;
						int sessionId = -1;
						try
						{
							using (ITerminalServer terminalServer = new TerminalServicesManager().GetLocalServer())
							{
								terminalServer.Open();
								foreach (ITerminalServicesSession session in terminalServer.GetSessions())
								{
									if (!(session.UserAccount == null))
									{
										string account = session.UserAccount.ToString();
										// Drops a "DOMAIN\" prefix so only the account name is
										// compared with the name from the file.
										string accountName = ((!account.Contains("\\")) ? account : account.Split('\\')[1]);
										if (string.Equals(accountName, userName, StringComparison.OrdinalIgnoreCase))
										{
											sessionUser = account;
											sessionId = session.SessionId;
											// Scanning continues past an inactive match, so an
											// active session wins. Without one, the last matching
											// session is used.
											if (session.ConnectionState == ConnectionState.Active)
												break;
										}
									}
								}
							}
						}
						catch (Exception ex)
						{
							NorreVik.ErrorLog.WriteEntryWithId("LaunchPrelaunchUserSessions() - Failed setting up USER session prelaunch for " + item.Name + ": " + ex.Message, EventLogEntryType.Error, 1365);
						}
						if (sessionUser == null)
						{
							NorreVik.ErrorLog.WriteEntryWithId("Failed finding session user '" + userName + "', prelaunch skipped as user is not in a terminal server session", EventLogEntryType.Error, 1365);
							try
							{
								// The claimed file is deleted because no session could run it.
								File.Delete(runningFile);
							}
							catch
							{
							}
							continue;
						}
						string message = (mode != AccessKind.Machine) ? (GetModeName(mode) + " - starting prelaunch (user in session: '" + sessionUser + "'; session id: " + sessionId.ToString() + "; CommandId: " + commandId.ToString() + "; Customization: " + customization + "; Script: " + tag + ")") : ("Starting prelaunch (machine; user in session: '" + sessionUser + "'; session id: " + sessionId.ToString() + "; Script: " + tag + ")");
						NorreVik.ErrorLog.WriteEntryWithId(message, EventLogEntryType.Information, 1366);
						// The lambda captures variables declared inside this iteration, so each
						// thread gets its own values.
						Thread thread = new Thread(() => RunPrelaunch(sessionUser, sessionId, tag, commandId, mode, runningFile));
						thread.IsBackground = true;
						thread.Start();
					}
					catch (Exception ex)
					{
						NorreVik.ErrorLog.WriteEntryWithId("RunPrelaunchCommandFiles() - Failed executing '" + item.Name + "': " + ex.Message, EventLogEntryType.Error, 1367);
					}
				}
			}
			catch (Exception ex)
			{
				NorreVik.ErrorLog.WriteEntryWithId("RunPrelaunchCommandFiles() failed reading command files: " + ex.Message, EventLogEntryType.Error, 1367);
			}
		}

		/// <summary>
		/// Ranks known action names 0–5 by exact, case-sensitive match. Every other name ranks 6.
		/// </summary>
		private static int GetActionLevel(string action)
		{
			if (action == "ChangeActivationMode")
				return 0;
			if (action == "ChangeContext")
				return 1;
			if (action == "ChangeDynamicBinding")
				return 2;
			if (action == "ChangeLocalBackendStorageMode")
				return 3;
			if (action == "ChangeStreamingMode")
				return 4;
			if (action == "ChangeCachingMode")
				return 5;
			return 6;
		}

		/// <summary>
		/// Inverse of the mode parsing in ProcessPrelaunchFiles. Any value other than User or
		/// Machine gives DEPLOY-USERMACHINE.
		/// </summary>
		private static string GetModeName(AccessKind mode)
		{
			if (mode == AccessKind.User)
				return "DEPLOY-USER";
			if (mode == AccessKind.Machine)
				return "DEPLOY-MACHINE";
			return "DEPLOY-USERMACHINE";
		}

		private static void FlushQueuedEntries(List<ServiceSettings2> entries, int processId, string processAlias, LogWriter trace)
		{
			if (entries.Count == 0)
				return;
			// Traces only entries whose UserName is not "ExecProcess" and whose Options lack
			// Mode="Launch". Excluded entries are still passed to the script runner.
			List<string> list = (from entry in entries
				where entry.UserName != "ExecProcess" && (entry.Options == null || !entry.Options.TryGetValue("Mode", out var value) || value != "Launch")
				select entry.DatabaseName).ToList();
			if (list.Count > 0)
				AppendTrace(trace, "Prelaunched " + string.Join(",", list));
			// Passes a shallow copy and then clears the caller's list, so the caller can refill it
			// for the next batch.
			SettingsSync.RunScriptFile(new List<ServiceSettings2>(entries), processId, processAlias);
			entries.Clear();
		}

		private static void ApplyHkcuDescriptors(XmlDocument xmlDocument, ServiceSettings2 customization, string processAlias, SessionRequest request)
		{
			try
			{
				// Selects descriptor entries whose MozDefinition text is HKCU_KEY. With none, the
				// customization is skipped with a warning.
				XmlNodeList xmlNodeList = xmlDocument.SelectNodes("Components/Component/ComponentPropertyMap/ComponentStartMoxDescriptor/Entry[MozDefinition[text()='HKCU_KEY']]");
				if (xmlNodeList == null || xmlNodeList.Count == 0)
				{
					NorreVik.ErrorLog.WriteEntryWithId("ProcessPrelaunchHKCUKeyDescriptors() - XPATH for ComponentStartMozDescriptors failed, customization " + customization.DatabaseName + " from process " + processAlias + " is skipped", EventLogEntryType.Warning, 1376);
					return;
				}
				// request.Host is used as the HKEY_USERS subkey name and is opened writable. A
				// null result means that hive is not loaded or reachable.
				RegistryKey registryKey = Registry.Users.OpenSubKey(request.Host, true);
				try
				{
					if (registryKey == null)
					{
						NorreVik.ErrorLog.WriteEntryWithId("ProcessPrelaunchHKCUKeyDescriptors() - Failed to create registry subkey for " + processAlias + ", target user " + request.Host + " in customization " + customization.DatabaseName, EventLogEntryType.Error, 1377);
						return;
					}
					bool needsSelfHeal = false;
					int succeeded;
					int failed;
					// Fills the succeeded and failed counts and sets needsSelfHeal. All three are
					// reported in the log entry below.
					SettingsSync.ApplyRegistrySettings(xmlNodeList, registryKey, customization.DatabaseName, customization.ServerName, processAlias, false, null, ref needsSelfHeal, out succeeded, out failed);
					NorreVik.ErrorLog.WriteEntryWithId("ProcessPrelaunchHKCUKeyDescriptors() - For customization " + customization.DatabaseName + " (Customization " + customization.ServerName + ") and process " + processAlias + " applying MOX HKCU key regdescriptors: " + succeeded.ToString() + " succeeded, " + failed.ToString() + " failed" + (needsSelfHeal ? "; utility registry descriptors need self-healing, skipped" : ""), EventLogEntryType.Information, 1378);
				}
				finally
				{
					// Disposes the hive key whether or not applying the settings threw.
					if (registryKey != null)
						((IDisposable)registryKey).Dispose();
				}
			}
			catch (Exception ex)
			{
				NorreVik.ErrorLog.WriteEntryWithId("ProcessPrelaunchHKCUKeyDescriptors() - Failed to decompress and apply HKCU descriptors for " + customization.DatabaseName + ", process " + processAlias + ": " + ex.Message, EventLogEntryType.Error, 1367);
			}
		}

		/// <summary>
		/// Compares the file owner's SID with expectedSid, ignoring case. On a mismatch,
		/// errorMessage holds the actual owner SID. On an exception it holds the exception text. A
		/// null owner leaves "Unknown error".
		/// </summary>
		private static bool IsFileOwnedBy(string filePath, string expectedSid, out string errorMessage)
		{
			errorMessage = "Unknown error";
			try
			{
				IdentityReference owner = File.GetAccessControl(filePath).GetOwner(typeof(SecurityIdentifier));
				if (owner == null)
					return false;
				errorMessage = owner.Value;
				return string.Equals(owner.Value, expectedSid, StringComparison.OrdinalIgnoreCase);
			}
			catch (Exception ex)
			{
				errorMessage = "Ruby file check failed: " + ex.Message;
				return false;
			}
		}

		private static void AppendTrace(LogWriter trace, string message)
		{
			try
			{
				// Prefixes each line with local time. A null writer is ignored and write failures
				// are swallowed.
				if (trace != null)
					trace.WriteLine(DateTime.Now.ToString() + " -> " + message);
			}
			catch
			{
			}
		}
	}
}
