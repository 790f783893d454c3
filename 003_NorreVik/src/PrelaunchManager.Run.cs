using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Xml;

namespace NorreVik
{
	internal static partial class PrelaunchManager
	{
		/// <summary>
		/// The thread body of one claimed prelaunch file: loads the command document of commandId,
		/// checks that the file was written by the machine (not the user), applies the HKCU
		/// descriptors of each customization for user modes and runs the entries in action order.
		/// The ".running" file is removed at the end whatever happened.
		/// </summary>
		private static void RunPrelaunch(string sessionUser, int sessionId, string tag, Guid commandId, AccessKind mode, string runningFile)
		{
			object gate = launchLocks.GetOrAdd(sessionUser, key => new object());
			lock (gate)
			{
				LogWriter trace = new LogWriter(Path.Combine(ServiceFileManager.DataDirectory, PrelaunchNamePrefix + commandId.ToString() + ".log"));
				try
				{
					EnsureUserSettingsLoaded();
					string userSid = new NTAccount(sessionUser).Translate(typeof(SecurityIdentifier)).Value;
					if (!IsSessionRegistered(userSid, commandId))
						AppendTrace(trace, "Command " + commandId.ToString() + " is not registered for " + sessionUser);
					string documentPath;
					if (!SettingsSync.TryResolveFile(Path.GetFileNameWithoutExtension(tag), commandId, sessionUser, out documentPath))
					{
						NorreVik.ErrorLog.WriteEntryWithId("Prelaunch " + tag + ": no command document for " + commandId.ToString(), EventLogEntryType.Warning, 1368);
						return;
					}
					string owner;
					if (!IsFileOwnedBy(documentPath, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null).Value, out owner) &&
						!IsFileOwnedBy(documentPath, new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Value, out owner))
					{
						NorreVik.ErrorLog.WriteEntryWithId("Prelaunch " + tag + ": " + documentPath + " is not owned by the machine (" + owner + "), skipped", EventLogEntryType.Warning, 1369);
						return;
					}
					XmlDocument document = new XmlDocument();
					document.Load(documentPath);
					List<ServiceSettings2> entries = new List<ServiceSettings2>();
					foreach (XmlElement component in document.SelectNodes("Components/Component").OfType<XmlElement>()
						.OrderBy(c => GetActionLevel(c.GetAttribute("Action"))))
					{
						ServiceSettings2 entry = new ServiceSettings2
						{
							DatabaseName = component.GetAttribute("Name"),
							ServerName = component.GetAttribute("Id"),
							UserName = component.GetAttribute("Action"),
							Options = component.Attributes.Cast<XmlAttribute>().ToDictionary(a => a.Name, a => a.Value),
							Enabled = true
						};
						if (mode != AccessKind.Machine)
						{
							XmlDocument single = new XmlDocument();
							single.AppendChild(single.CreateElement("Components")).AppendChild(single.ImportNode(component, true));
							ApplyHkcuDescriptors(single, entry, tag, new SessionRequest { Host = userSid, User = sessionUser });
						}
						entries.Add(entry);
					}
					FlushQueuedEntries(entries, sessionId, tag, trace);
				}
				catch (Exception ex)
				{
					NorreVik.ErrorLog.WriteEntryWithId("Prelaunch " + tag + " for " + sessionUser + " failed: " + ex.Message, EventLogEntryType.Error, 1367);
				}
				finally
				{
					try
					{
						File.Delete(runningFile);
					}
					catch
					{
					}
				}
			}
		}
	}
}
