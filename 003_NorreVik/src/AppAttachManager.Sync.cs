/*
 * Checks two sets of packages reported by PowerShell scripts against two lists of entries in a
 * shared XML file, and runs further scripts for the packages that need action. Synchronize first
 * refreshes the shared file when the program data path exists, then takes the entries of two child
 * lists under the root node. It then runs two query scripts in one PowerShell instance. Each set
 * is handled on two separate paths keyed on a chosen member value, and only the first set also
 * gets a version lookup. Any exception ends the run with a single error log entry.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Management.Automation;
using System.Xml;

namespace NorreVik
{
	internal static partial class AppAttachManager
	{

		/// <summary>
		/// Keeps no state between calls: the config entries and the PowerShell instance are local,
		/// so each call reloads the shared file and queries the packages again.
		/// </summary>
		internal static void Synchronize()
		{
			// These stay null when the shared file or its root node is missing, and every later
			// config check then treats the list as empty.
			XmlNodeList firstConfigEntries = null;
			XmlNodeList secondConfigEntries = null;
			try
			{
				NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(259851), EventLogEntryType.Information, ConstantTable.e(1162));
				// Versions are parsed with this fixed culture, so the decimal separator does not
				// depend on the culture of the machine running the service.
				global::System.Globalization.CultureInfo cultureInfo = new global::System.Globalization.CultureInfo(ResourceStringTable.GetString(259734));
				// The refresh runs only when the program data path exists; otherwise a warning is
				// logged and the run continues with whatever shared file is already there.
				if (ServiceFileManager.FileExists(PathConfiguration.ProgramDataPath))
				{
					ServiceFileManager.RefreshSharedFiles();
				}
				else
				{
					NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(259724), EventLogEntryType.Warning, ConstantTable.e(1163));
				}
				// A missing shared file is only a warning. Packages are still processed with no
				// config entries, so first-path packages without a newer version all reach the
				// registration script and the second path is skipped.
				if (!File.Exists(ServiceFileManager.SharedFilePath))
				{
					NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(259613), EventLogEntryType.Warning, ConstantTable.e(1164));
				}
				else
				{
					XmlDocument xmlDocument = new XmlDocument();
					xmlDocument.Load(ServiceFileManager.SharedFilePath);
					// A null root leaves both entry lists null and has the same effect as a
					// missing file.
					XmlNode rootNode = xmlDocument.SelectSingleNode(ResourceStringTable.GetString(260535));
					if (rootNode != null)
					{
						XmlNode firstListNode = rootNode.SelectSingleNode(ResourceStringTable.GetString(260509));
						XmlNode secondListNode = rootNode.SelectSingleNode(ResourceStringTable.GetString(260502));
						// Both lists use the same selector, each applied relative to its own list
						// node.
						firstConfigEntries = firstListNode.SelectNodes(ResourceStringTable.GetString(260487));
						secondConfigEntries = secondListNode.SelectNodes(ResourceStringTable.GetString(260487));
					}
				}
				global::System.Management.Automation.PowerShell powerShell;
				// One instance runs every script below. Commands.Clear after each Invoke keeps the
				// next Invoke to just the newly added script instead of rerunning earlier ones.
				using (powerShell = PowerShell.Create())
				{
					powerShell.AddScript(ResourceStringTable.GetString(260476));
					// The first query feeds the version-checked loop below and the second feeds
					// the loop that matches on a different member.
					Collection<PSObject> firstPackages = powerShell.Invoke();
					powerShell.Commands.Clear();
					powerShell.AddScript(ResourceStringTable.GetString(260455));
					Collection<PSObject> secondPackages = powerShell.Invoke();
					powerShell.Commands.Clear();
					if (firstPackages.Count > 0)
					{
						foreach (PSObject package in firstPackages)
						{
							// Only packages whose member value equals this string enter the
							// version check and the registration path. The branch at the end of
							// the loop body is tested separately, not as an else.
							if (package.Members[ResourceStringTable.GetString(260418)].Value.ToString() == ResourceStringTable.GetString(260398))
							{
								if (NorreVik.SuppressLogs)
								{
									NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(260388) + package.Members[ResourceStringTable.GetString(260269)].Value.ToString() + ResourceStringTable.GetString(260266) + package.Members[ResourceStringTable.GetString(260252)].Value.ToString(), EventLogEntryType.Warning, ConstantTable.e(1165));
								}
								// The lookup script is a fixed prefix followed by this package's
								// member value. Each returned object is then treated as a
								// candidate version of the same package.
								powerShell.AddScript(ResourceStringTable.GetString(260244) + package.Members[ResourceStringTable.GetString(260214)].Value?.ToString());
								Collection<PSObject> lookupResults = powerShell.Invoke();
								powerShell.Commands.Clear();
								bool newerVersionFound = false;
								if (lookupResults.Count > 0)
								{
									foreach (PSObject candidate in lookupResults)
									{
										// Both values are parsed again for every candidate. For
										// example, a package at "2.0" and a candidate at "2.5"
										// give 2.0 and 2.5, which sets newerVersionFound. Text
										// that does not parse as a number throws, and the outer
										// catch then ends the whole run.
										double packageVersion = 0.0;
										double candidateVersion = 0.0;
										packageVersion = Convert.ToDouble(package.Members[ResourceStringTable.GetString(260252)].Value.ToString(), cultureInfo);
										candidateVersion = Convert.ToDouble(candidate.Members[ResourceStringTable.GetString(260252)].Value.ToString(), cultureInfo);
										if (NorreVik.SuppressLogs)
										{
											NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(260200) + package.Members[ResourceStringTable.GetString(260269)].Value.ToString() + ResourceStringTable.GetString(260161) + packageVersion, EventLogEntryType.Warning, ConstantTable.e(1166));
											NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(260149) + candidate.Members[ResourceStringTable.GetString(260269)].Value.ToString() + ResourceStringTable.GetString(260161) + candidateVersion, EventLogEntryType.Warning, ConstantTable.e(1167));
										}
										// Only a strictly higher version found by the lookup
										// counts. Equal or lower versions leave newerVersionFound false, and
										// the package is then considered for registration below.
										if (!(candidateVersion > packageVersion))
										{
											continue;
										}
										// Once set, the flag stays true. The loop still goes on,
										// so every remaining candidate is logged when logging is
										// enabled.
										newerVersionFound = true;
										if (NorreVik.SuppressLogs)
										{
											NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(260113) + candidate.Members[ResourceStringTable.GetString(260269)].Value.ToString() + ResourceStringTable.GetString(260266) + candidate.Members[ResourceStringTable.GetString(260252)].Value.ToString() + ResourceStringTable.GetString(260097) + package.Members[ResourceStringTable.GetString(260269)].Value.ToString() + ResourceStringTable.GetString(260266) + package.Members[ResourceStringTable.GetString(260252)].Value.ToString(), EventLogEntryType.Warning, ConstantTable.e(1168));
										}
									}
								}
								if (!newerVersionFound)
								{
									// This becomes true when at least one enabled config entry
									// names this package. Such packages are only logged and skip
									// the script.
									bool namedInConfig = false;
									if (firstConfigEntries != null && firstConfigEntries.Count > 0)
									{
										foreach (XmlNode configEntry in firstConfigEntries)
										{
											bool entryEnabled = false;
											// An entry with no child of this name counts as
											// enabled, and so does one whose child text equals the
											// given string. Any other text disables it.
											if (configEntry.SelectSingleNode(ResourceStringTable.GetString(261106)) == null || configEntry.SelectSingleNode(ResourceStringTable.GetString(261106)).InnerText == ResourceStringTable.GetString(261103))
											{
												entryEnabled = true;
											}
											// The names are compared by ordinal rules, ignoring
											// case, so "Abc" and "ABC" match. An entry without the
											// name child throws here and ends the run.
											if (!entryEnabled || !configEntry.SelectSingleNode(ResourceStringTable.GetString(260214)).InnerText.ToString().Equals(package.Members[ResourceStringTable.GetString(260214)].Value.ToString(), StringComparison.OrdinalIgnoreCase))
											{
												continue;
											}
											// The loop does not break, so each matching enabled
											// entry writes its own log line.
											namedInConfig = true;
											NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(261092) + package.Members[ResourceStringTable.GetString(260269)].Value.ToString() + ResourceStringTable.GetString(260161) + package.Members[ResourceStringTable.GetString(260252)].Value.ToString() + ResourceStringTable.GetString(261053), EventLogEntryType.Information, ConstantTable.e(478));
										}
									}
									else if (NorreVik.SuppressLogs)
									{
										// This is reached only when there are no config entries at
										// all, and only when SuppressLogs is true.
										NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(261017) + package.Members[ResourceStringTable.GetString(260269)].Value.ToString() + ResourceStringTable.GetString(260954), EventLogEntryType.Warning, ConstantTable.e(1169));
									}
									// Only packages that no enabled entry names are passed to the
									// script.
									if (!namedInConfig)
									{
										powerShell.Commands.Clear();
										// The script text is a prefix, the package's name member,
										// a separator, a second member value and a suffix, in that
										// order.
										powerShell.AddScript(ResourceStringTable.GetString(260922) + package.Members[ResourceStringTable.GetString(260214)].Value?.ToString() + ResourceStringTable.GetString(260880) + package.Members[ResourceStringTable.GetString(260869)].Value?.ToString() + ResourceStringTable.GetString(260863));
										// The stopwatch times only the Invoke call, and the
										// elapsed seconds are appended to each output log line.
										Stopwatch stopwatch = new Stopwatch();
										stopwatch.Start();
										Collection<PSObject> scriptOutput = powerShell.Invoke();
										stopwatch.Stop();
										if (scriptOutput.Count > 0)
										{
											foreach (PSObject result in scriptOutput)
											{
												NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(260848) + result.Members[ResourceStringTable.GetString(260269)].Value?.ToString() + ResourceStringTable.GetString(260161) + result.Members[ResourceStringTable.GetString(260252)].Value?.ToString() + ResourceStringTable.GetString(260829) + stopwatch.Elapsed.TotalSeconds + ResourceStringTable.GetString(260826), EventLogEntryType.Information, ConstantTable.e(480));
											}
										}
										// HadErrors reflects the last Invoke, and each error
										// record is logged as a separate entry.
										if (powerShell.HadErrors)
										{
											foreach (ErrorRecord error in powerShell.Streams.Error)
											{
												NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(260804) + error, EventLogEntryType.Error, ConstantTable.e(1170));
											}
										}
										// Streams.Error keeps its records across Invoke calls.
										// Clearing it stops earlier errors from being logged again
										// after a later script.
										powerShell.Commands.Clear();
										powerShell.Streams.Error.Clear();
									}
								}
							}
							// This path needs a different member value and at least one config
							// entry. Without a shared file it does nothing.
							if (package.Members[ResourceStringTable.GetString(260418)].Value.ToString() == ResourceStringTable.GetString(260774) && firstConfigEntries != null && firstConfigEntries.Count > 0)
							{
								foreach (XmlNode configEntry in firstConfigEntries)
								{
									bool entryEnabled = false;
									if (configEntry.SelectSingleNode(ResourceStringTable.GetString(261106)) == null || configEntry.SelectSingleNode(ResourceStringTable.GetString(261106)).InnerText == ResourceStringTable.GetString(261103))
									{
										entryEnabled = true;
									}
									if (!entryEnabled || !configEntry.SelectSingleNode(ResourceStringTable.GetString(260214)).InnerText.ToString().Equals(package.Members[ResourceStringTable.GetString(260214)].Value.ToString(), StringComparison.OrdinalIgnoreCase))
									{
										continue;
									}
									bool entryHasState = false;
									// An entry has the state only when the child exists and holds
									// the same string used to select the package above.
									if (configEntry.SelectSingleNode(ResourceStringTable.GetString(260771)) != null && configEntry.SelectSingleNode(ResourceStringTable.GetString(260771)).InnerText == ResourceStringTable.GetString(260774))
									{
										entryHasState = true;
									}
									// The script runs once for each enabled matching entry that
									// lacks the state. Two such entries for one package run it
									// twice.
									if (!entryHasState)
									{
										NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(261092) + package.Members[ResourceStringTable.GetString(260269)].Value.ToString() + ResourceStringTable.GetString(260161) + package.Members[ResourceStringTable.GetString(260252)].Value.ToString() + ResourceStringTable.GetString(260744), EventLogEntryType.Information, ConstantTable.e(478));
										powerShell.Commands.Clear();
										powerShell.AddScript(ResourceStringTable.GetString(260701) + package.Members[ResourceStringTable.GetString(260214)].Value?.ToString() + ResourceStringTable.GetString(260880) + package.Members[ResourceStringTable.GetString(260869)].Value?.ToString() + ResourceStringTable.GetString(260863));
										// Unlike the first path, this invocation is not timed.
										Collection<PSObject> scriptOutput = powerShell.Invoke();
										if (scriptOutput.Count > 0)
										{
											foreach (PSObject result in scriptOutput)
											{
												NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(260661) + result.Members[ResourceStringTable.GetString(260269)].Value?.ToString() + ResourceStringTable.GetString(260161) + result.Members[ResourceStringTable.GetString(260252)].Value?.ToString() + ResourceStringTable.GetString(260636), EventLogEntryType.Information, ConstantTable.e(480));
											}
										}
										if (powerShell.HadErrors)
										{
											foreach (ErrorRecord error in powerShell.Streams.Error)
											{
												NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(260631) + error, EventLogEntryType.Error, ConstantTable.e(1171));
											}
										}
										powerShell.Commands.Clear();
										powerShell.Streams.Error.Clear();
									}
									else if (NorreVik.SuppressLogs)
									{
										// An entry that already has the state is only logged, and
										// only when SuppressLogs is true.
										NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(261619) + package.Members[ResourceStringTable.GetString(260269)].Value.ToString() + ResourceStringTable.GetString(261563), EventLogEntryType.Warning, ConstantTable.e(1172));
									}
								}
							}
						}
					}
					// The second set follows the same two paths without a version lookup, reading
					// the package and entry names from a different member.
					if (secondPackages.Count > 0)
					{
						foreach (PSObject package in secondPackages)
						{
							// The selection uses another member name but compares against the same
							// value as the first set.
							if (package.Members[ResourceStringTable.GetString(261465)].Value.ToString() == ResourceStringTable.GetString(260398))
							{
								bool namedInConfig = false;
								if (secondConfigEntries != null && secondConfigEntries.Count > 0)
								{
									foreach (XmlNode configEntry in secondConfigEntries)
									{
										bool entryEnabled = false;
										if (configEntry.SelectSingleNode(ResourceStringTable.GetString(261106)) == null || configEntry.SelectSingleNode(ResourceStringTable.GetString(261106)).InnerText == ResourceStringTable.GetString(261103))
										{
											entryEnabled = true;
										}
										// The match condition is written positively here, but it
										// has the same effect as the continue-based check in the
										// first loop.
										if (entryEnabled && configEntry.SelectSingleNode(ResourceStringTable.GetString(261451)).InnerText.ToString().Equals(package.Members[ResourceStringTable.GetString(261451)].Value.ToString(), StringComparison.OrdinalIgnoreCase))
										{
											namedInConfig = true;
											// The loop does not break, so multiple matching
											// entries each log a line.
											NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(261443) + package.Members[ResourceStringTable.GetString(260269)].Value.ToString() + ResourceStringTable.GetString(261388), EventLogEntryType.Information, ConstantTable.e(478));
										}
									}
								}
								// Without config entries, every selected package in this set
								// reaches the script.
								if (!namedInConfig)
								{
									powerShell.Commands.Clear();
									// The script text is built like the first set's registration
									// call, using this set's name member.
									powerShell.AddScript(ResourceStringTable.GetString(261358) + package.Members[ResourceStringTable.GetString(261451)].Value?.ToString() + ResourceStringTable.GetString(260880) + package.Members[ResourceStringTable.GetString(260869)].Value?.ToString() + ResourceStringTable.GetString(260863));
									Stopwatch stopwatch = new Stopwatch();
									stopwatch.Start();
									Collection<PSObject> scriptOutput = powerShell.Invoke();
									stopwatch.Stop();
									if (scriptOutput.Count > 0)
									{
										foreach (PSObject result in scriptOutput)
										{
											// The log line includes only the name and elapsed
											// seconds; unlike the first set, it has no version.
											NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(261313) + result.Members[ResourceStringTable.GetString(260269)].Value?.ToString() + ResourceStringTable.GetString(260829) + stopwatch.Elapsed.TotalSeconds + ResourceStringTable.GetString(260826), EventLogEntryType.Information, ConstantTable.e(480));
										}
									}
									if (powerShell.HadErrors)
									{
										foreach (ErrorRecord error in powerShell.Streams.Error)
										{
											NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(261284) + error, EventLogEntryType.Error, ConstantTable.e(1173));
										}
									}
									powerShell.Commands.Clear();
									// This clears the error records so that later scripts in the
									// loop do not log them again.
									powerShell.Streams.Error.Clear();
								}
							}
							// The check is inverted so that packages with another value, or a run
							// with no entries, skip to the next package.
							if (package.Members[ResourceStringTable.GetString(261465)].Value.ToString() != ResourceStringTable.GetString(260774) || secondConfigEntries == null || secondConfigEntries.Count <= 0)
							{
								continue;
							}
							foreach (XmlNode configEntry in secondConfigEntries)
							{
								bool entryEnabled = false;
								if (configEntry.SelectSingleNode(ResourceStringTable.GetString(261106)) == null || configEntry.SelectSingleNode(ResourceStringTable.GetString(261106)).InnerText == ResourceStringTable.GetString(261103))
								{
									entryEnabled = true;
								}
								if (entryEnabled && configEntry.SelectSingleNode(ResourceStringTable.GetString(261451)).InnerText.ToString().Equals(package.Members[ResourceStringTable.GetString(261451)].Value.ToString(), StringComparison.OrdinalIgnoreCase))
								{
									bool entryHasState = false;
									// As in the first set, the state counts only when the child
									// exists and its text equals the package selection value.
									if (configEntry.SelectSingleNode(ResourceStringTable.GetString(260771)) != null && configEntry.SelectSingleNode(ResourceStringTable.GetString(260771)).InnerText == ResourceStringTable.GetString(260774))
									{
										entryHasState = true;
									}
									if (!entryHasState)
									{
										// A script run and a log line are produced for each
										// enabled matching entry that lacks the state.
										NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(261443) + package.Members[ResourceStringTable.GetString(260269)].Value.ToString() + ResourceStringTable.GetString(261244), EventLogEntryType.Information, ConstantTable.e(478));
										powerShell.Commands.Clear();
										powerShell.AddScript(ResourceStringTable.GetString(261212) + package.Members[ResourceStringTable.GetString(261451)].Value?.ToString() + ResourceStringTable.GetString(260880) + package.Members[ResourceStringTable.GetString(260869)].Value?.ToString() + ResourceStringTable.GetString(260863));
										Collection<PSObject> scriptOutput = powerShell.Invoke();
										if (scriptOutput.Count > 0)
										{
											foreach (PSObject result in scriptOutput)
											{
												NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(261168) + result.Members[ResourceStringTable.GetString(260269)].Value?.ToString() + ResourceStringTable.GetString(260636), EventLogEntryType.Information, ConstantTable.e(480));
											}
										}
										if (powerShell.HadErrors)
										{
											foreach (ErrorRecord error in powerShell.Streams.Error)
											{
												NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(261140) + error, EventLogEntryType.Error, ConstantTable.e(1174));
											}
										}
										powerShell.Commands.Clear();
										// This resets the shared instance before the next entry or
										// package uses it.
										powerShell.Streams.Error.Clear();
									}
									else if (NorreVik.SuppressLogs)
									{
										// This is written only when SuppressLogs is true.
										NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(262125) + package.Members[ResourceStringTable.GetString(260269)].Value.ToString() + ResourceStringTable.GetString(261563), EventLogEntryType.Warning, ConstantTable.e(1175));
									}
								}
							}
						}
					}
				}
				// The completion entry is written only when no exception occurred before it.
				NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(262062), EventLogEntryType.Information, ConstantTable.e(1176));
			}
			catch (Exception ex)
			{
				// Only the exception message is logged, so anything already done in the loop stays
				// in effect and the remaining packages are not processed.
				NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(261944) + ex.Message, EventLogEntryType.Error, ConstantTable.e(1177));
			}
		}
	}
}
