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
		/// Runs one full pass comparing installed packages with the shared configuration and
		/// registering the entries that differ. Every failure, including XML load errors and
		/// PowerShell exceptions, is caught at the end and logged as one error entry, so a single
		/// bad package aborts the rest of the pass instead of skipping just that package.
		/// </summary>
		internal static void Synchronize()
		{
			XmlNodeList xmlNodeList = null;
			XmlNodeList xmlNodeList2 = null;
			try
			{
				NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(259851), EventLogEntryType.Information, ConstantTable.e(1162));
				global::System.Globalization.CultureInfo cultureInfo = new global::System.Globalization.CultureInfo(ResourceStringTable.GetString(259734));
				if (ServiceFileManager.FileExists(PathConfiguration.ProgramDataPath))
				{
					ServiceFileManager.RefreshSharedFiles();
				}
				else
				{
					NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(259724), EventLogEntryType.Warning, ConstantTable.e(1163));
				}
				if (!File.Exists(ServiceFileManager.SharedFilePath))
				{
					NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(259613), EventLogEntryType.Warning, ConstantTable.e(1164));
				}
				else
				{
					XmlDocument xmlDocument = new XmlDocument();
					xmlDocument.Load(ServiceFileManager.SharedFilePath);
					XmlNode xmlNode = xmlDocument.SelectSingleNode(ResourceStringTable.GetString(260535));
					if (xmlNode != null)
					{
						XmlNode xmlNode2 = xmlNode.SelectSingleNode(ResourceStringTable.GetString(260509));
						XmlNode xmlNode3 = xmlNode.SelectSingleNode(ResourceStringTable.GetString(260502));
						// Both lists stay null when the shared file is missing or its root node is
						// absent, and every later loop checks for null before using them. If the
						// root exists but either child node does not, this line throws and the
						// catch below ends the pass.
						xmlNodeList = xmlNode2.SelectNodes(ResourceStringTable.GetString(260487));
						xmlNodeList2 = xmlNode3.SelectNodes(ResourceStringTable.GetString(260487));
					}
				}
				global::System.Management.Automation.PowerShell powerShell;
				using (powerShell = PowerShell.Create())
				{
					// Both queries run before any change is made, so the two collections reflect
					// the state at the start of the pass and are not refreshed after a
					// registration.
					powerShell.AddScript(ResourceStringTable.GetString(260476));
					Collection<PSObject> collection = powerShell.Invoke();
					// Commands are cleared after every Invoke because AddScript appends to the
					// same pipeline, and a leftover script would run again with the next call.
					powerShell.Commands.Clear();
					powerShell.AddScript(ResourceStringTable.GetString(260455));
					Collection<PSObject> collection9 = powerShell.Invoke();
					powerShell.Commands.Clear();
					if (collection.Count > 0)
					{
						foreach (PSObject item in collection)
						{
							if (item.Members[ResourceStringTable.GetString(260418)].Value.ToString() == ResourceStringTable.GetString(260398))
							{
								if (NorreVik.SuppressLogs)
								{
									NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(260388) + item.Members[ResourceStringTable.GetString(260269)].Value.ToString() + ResourceStringTable.GetString(260266) + item.Members[ResourceStringTable.GetString(260252)].Value.ToString(), EventLogEntryType.Warning, ConstantTable.e(1165));
								}
								powerShell.AddScript(ResourceStringTable.GetString(260244) + item.Members[ResourceStringTable.GetString(260214)].Value?.ToString());
								Collection<PSObject> collection2 = powerShell.Invoke();
								powerShell.Commands.Clear();
								bool flag = false;
								if (collection2.Count > 0)
								{
									foreach (PSObject item2 in collection2)
									{
										double num = 0.0;
										double num2 = 0.0;
										num = Convert.ToDouble(item.Members[ResourceStringTable.GetString(260252)].Value.ToString(), cultureInfo);
										num2 = Convert.ToDouble(item2.Members[ResourceStringTable.GetString(260252)].Value.ToString(), cultureInfo);
										if (NorreVik.SuppressLogs)
										{
											NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(260200) + item.Members[ResourceStringTable.GetString(260269)].Value.ToString() + ResourceStringTable.GetString(260161) + num, EventLogEntryType.Warning, ConstantTable.e(1166));
											NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(260149) + item2.Members[ResourceStringTable.GetString(260269)].Value.ToString() + ResourceStringTable.GetString(260161) + num2, EventLogEntryType.Warning, ConstantTable.e(1167));
										}
										// Only a strictly higher version found by the lookup
										// counts. Equal or lower versions leave flag false, and
										// the package is then considered for registration below.
										if (!(num2 > num))
										{
											continue;
										}
										flag = true;
										if (NorreVik.SuppressLogs)
										{
											NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(260113) + item2.Members[ResourceStringTable.GetString(260269)].Value.ToString() + ResourceStringTable.GetString(260266) + item2.Members[ResourceStringTable.GetString(260252)].Value.ToString() + ResourceStringTable.GetString(260097) + item.Members[ResourceStringTable.GetString(260269)].Value.ToString() + ResourceStringTable.GetString(260266) + item.Members[ResourceStringTable.GetString(260252)].Value.ToString(), EventLogEntryType.Warning, ConstantTable.e(1168));
										}
									}
								}
								// The configuration check below happens only when no newer version
								// was found.
								if (!flag)
								{
									bool flag2 = false;
									if (xmlNodeList != null && xmlNodeList.Count > 0)
									{
										foreach (XmlNode item3 in xmlNodeList)
										{
											bool flag3 = false;
											// An entry with no such node, or with this exact text
											// in it, counts as enabled for matching. Any other
											// text makes the entry ignored.
											if (item3.SelectSingleNode(ResourceStringTable.GetString(261106)) == null || item3.SelectSingleNode(ResourceStringTable.GetString(261106)).InnerText == ResourceStringTable.GetString(261103))
											{
												flag3 = true;
											}
											// Identifiers are matched ignoring case. Several
											// matching entries each log a line, but they still
											// lead to at most one registration.
											if (!flag3 || !item3.SelectSingleNode(ResourceStringTable.GetString(260214)).InnerText.ToString().Equals(item.Members[ResourceStringTable.GetString(260214)].Value.ToString(), StringComparison.OrdinalIgnoreCase))
											{
												continue;
											}
											flag2 = true;
											NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(261092) + item.Members[ResourceStringTable.GetString(260269)].Value.ToString() + ResourceStringTable.GetString(260161) + item.Members[ResourceStringTable.GetString(260252)].Value.ToString() + ResourceStringTable.GetString(261053), EventLogEntryType.Information, ConstantTable.e(478));
										}
									}
									else if (NorreVik.SuppressLogs)
									{
										NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(261017) + item.Members[ResourceStringTable.GetString(260269)].Value.ToString() + ResourceStringTable.GetString(260954), EventLogEntryType.Warning, ConstantTable.e(1169));
									}
									// The script runs only when no enabled configuration entry
									// names this package. A missing or empty configuration list
									// therefore registers every package in this state.
									if (!flag2)
									{
										powerShell.Commands.Clear();
										powerShell.AddScript(ResourceStringTable.GetString(260922) + item.Members[ResourceStringTable.GetString(260214)].Value?.ToString() + ResourceStringTable.GetString(260880) + item.Members[ResourceStringTable.GetString(260869)].Value?.ToString() + ResourceStringTable.GetString(260863));
										Stopwatch stopwatch = new Stopwatch();
										stopwatch.Start();
										// The stopwatch measures only the Invoke call, so the
										// logged seconds cover the script run and not the logging
										// around it.
										Collection<PSObject> collection3 = powerShell.Invoke();
										stopwatch.Stop();
										if (collection3.Count > 0)
										{
											foreach (PSObject item4 in collection3)
											{
												NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(260848) + item4.Members[ResourceStringTable.GetString(260269)].Value?.ToString() + ResourceStringTable.GetString(260161) + item4.Members[ResourceStringTable.GetString(260252)].Value?.ToString() + ResourceStringTable.GetString(260829) + stopwatch.Elapsed.TotalSeconds + ResourceStringTable.GetString(260826), EventLogEntryType.Information, ConstantTable.e(480));
											}
										}
										// HadErrors reports non-terminating errors written to the
										// stream. Terminating errors throw instead and reach the
										// outer catch.
										if (powerShell.HadErrors)
										{
											foreach (ErrorRecord item5 in powerShell.Streams.Error)
											{
												NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(260804) + item5, EventLogEntryType.Error, ConstantTable.e(1170));
											}
										}
										powerShell.Commands.Clear();
										// The error stream is cleared by hand because it keeps
										// growing across Invoke calls on the same instance, so a
										// later HadErrors check would otherwise report older
										// errors again.
										powerShell.Streams.Error.Clear();
									}
								}
							}
							// This runs even after the branch above has acted on the same item.
							// Its own state comparison decides whether it applies.
							if (item.Members[ResourceStringTable.GetString(260418)].Value.ToString() == ResourceStringTable.GetString(260774) && xmlNodeList != null && xmlNodeList.Count > 0)
							{
								foreach (XmlNode item6 in xmlNodeList)
								{
									bool flag4 = false;
									if (item6.SelectSingleNode(ResourceStringTable.GetString(261106)) == null || item6.SelectSingleNode(ResourceStringTable.GetString(261106)).InnerText == ResourceStringTable.GetString(261103))
									{
										flag4 = true;
									}
									if (!flag4 || !item6.SelectSingleNode(ResourceStringTable.GetString(260214)).InnerText.ToString().Equals(item.Members[ResourceStringTable.GetString(260214)].Value.ToString(), StringComparison.OrdinalIgnoreCase))
									{
										continue;
									}
									bool flag5 = false;
									// The script here runs only when the entry does not carry this
									// value in its second field. Each matching enabled entry
									// without that value triggers its own run, so duplicate
									// entries run it more than once.
									if (item6.SelectSingleNode(ResourceStringTable.GetString(260771)) != null && item6.SelectSingleNode(ResourceStringTable.GetString(260771)).InnerText == ResourceStringTable.GetString(260774))
									{
										flag5 = true;
									}
									if (!flag5)
									{
										NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(261092) + item.Members[ResourceStringTable.GetString(260269)].Value.ToString() + ResourceStringTable.GetString(260161) + item.Members[ResourceStringTable.GetString(260252)].Value.ToString() + ResourceStringTable.GetString(260744), EventLogEntryType.Information, ConstantTable.e(478));
										powerShell.Commands.Clear();
										powerShell.AddScript(ResourceStringTable.GetString(260701) + item.Members[ResourceStringTable.GetString(260214)].Value?.ToString() + ResourceStringTable.GetString(260880) + item.Members[ResourceStringTable.GetString(260869)].Value?.ToString() + ResourceStringTable.GetString(260863));
										Collection<PSObject> collection4 = powerShell.Invoke();
										if (collection4.Count > 0)
										{
											foreach (PSObject item7 in collection4)
											{
												NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(260661) + item7.Members[ResourceStringTable.GetString(260269)].Value?.ToString() + ResourceStringTable.GetString(260161) + item7.Members[ResourceStringTable.GetString(260252)].Value?.ToString() + ResourceStringTable.GetString(260636), EventLogEntryType.Information, ConstantTable.e(480));
											}
										}
										if (powerShell.HadErrors)
										{
											foreach (ErrorRecord item8 in powerShell.Streams.Error)
											{
												NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(260631) + item8, EventLogEntryType.Error, ConstantTable.e(1171));
											}
										}
										powerShell.Commands.Clear();
										powerShell.Streams.Error.Clear();
									}
									else if (NorreVik.SuppressLogs)
									{
										NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(261619) + item.Members[ResourceStringTable.GetString(260269)].Value.ToString() + ResourceStringTable.GetString(261563), EventLogEntryType.Warning, ConstantTable.e(1172));
									}
								}
							}
						}
					}
					// The second collection follows the same rules as the first, matched on its
					// own identifier field against the second configuration list, but it has no
					// newer-version check.
					if (collection9.Count > 0)
					{
						foreach (PSObject item9 in collection9)
						{
							if (item9.Members[ResourceStringTable.GetString(261465)].Value.ToString() == ResourceStringTable.GetString(260398))
							{
								bool flag6 = false;
								if (xmlNodeList2 != null && xmlNodeList2.Count > 0)
								{
									foreach (XmlNode item10 in xmlNodeList2)
									{
										bool flag7 = false;
										if (item10.SelectSingleNode(ResourceStringTable.GetString(261106)) == null || item10.SelectSingleNode(ResourceStringTable.GetString(261106)).InnerText == ResourceStringTable.GetString(261103))
										{
											flag7 = true;
										}
										if (flag7 && item10.SelectSingleNode(ResourceStringTable.GetString(261451)).InnerText.ToString().Equals(item9.Members[ResourceStringTable.GetString(261451)].Value.ToString(), StringComparison.OrdinalIgnoreCase))
										{
											flag6 = true;
											NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(261443) + item9.Members[ResourceStringTable.GetString(260269)].Value.ToString() + ResourceStringTable.GetString(261388), EventLogEntryType.Information, ConstantTable.e(478));
										}
									}
								}
								// Without a matching enabled entry in the second list, the script
								// runs. That includes the case where the list is null or empty.
								if (!flag6)
								{
									powerShell.Commands.Clear();
									powerShell.AddScript(ResourceStringTable.GetString(261358) + item9.Members[ResourceStringTable.GetString(261451)].Value?.ToString() + ResourceStringTable.GetString(260880) + item9.Members[ResourceStringTable.GetString(260869)].Value?.ToString() + ResourceStringTable.GetString(260863));
									Stopwatch stopwatch2 = new Stopwatch();
									stopwatch2.Start();
									Collection<PSObject> collection5 = powerShell.Invoke();
									stopwatch2.Stop();
									if (collection5.Count > 0)
									{
										foreach (PSObject item11 in collection5)
										{
											NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(261313) + item11.Members[ResourceStringTable.GetString(260269)].Value?.ToString() + ResourceStringTable.GetString(260829) + stopwatch2.Elapsed.TotalSeconds + ResourceStringTable.GetString(260826), EventLogEntryType.Information, ConstantTable.e(480));
										}
									}
									if (powerShell.HadErrors)
									{
										foreach (ErrorRecord item12 in powerShell.Streams.Error)
										{
											NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(261284) + item12, EventLogEntryType.Error, ConstantTable.e(1173));
										}
									}
									powerShell.Commands.Clear();
									powerShell.Streams.Error.Clear();
								}
							}
							// The later branch needs the second state value and a non-empty
							// configuration list. Otherwise the item is finished.
							if (item9.Members[ResourceStringTable.GetString(261465)].Value.ToString() != ResourceStringTable.GetString(260774) || xmlNodeList2 == null || xmlNodeList2.Count <= 0)
							{
								continue;
							}
							foreach (XmlNode item13 in xmlNodeList2)
							{
								bool flag9 = false;
								if (item13.SelectSingleNode(ResourceStringTable.GetString(261106)) == null || item13.SelectSingleNode(ResourceStringTable.GetString(261106)).InnerText == ResourceStringTable.GetString(261103))
								{
									flag9 = true;
								}
								if (flag9 && item13.SelectSingleNode(ResourceStringTable.GetString(261451)).InnerText.ToString().Equals(item9.Members[ResourceStringTable.GetString(261451)].Value.ToString(), StringComparison.OrdinalIgnoreCase))
								{
									bool flag10 = false;
									if (item13.SelectSingleNode(ResourceStringTable.GetString(260771)) != null && item13.SelectSingleNode(ResourceStringTable.GetString(260771)).InnerText == ResourceStringTable.GetString(260774))
									{
										flag10 = true;
									}
									if (!flag10)
									{
										NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(261443) + item9.Members[ResourceStringTable.GetString(260269)].Value.ToString() + ResourceStringTable.GetString(261244), EventLogEntryType.Information, ConstantTable.e(478));
										powerShell.Commands.Clear();
										powerShell.AddScript(ResourceStringTable.GetString(261212) + item9.Members[ResourceStringTable.GetString(261451)].Value?.ToString() + ResourceStringTable.GetString(260880) + item9.Members[ResourceStringTable.GetString(260869)].Value?.ToString() + ResourceStringTable.GetString(260863));
										Collection<PSObject> collection6 = powerShell.Invoke();
										if (collection6.Count > 0)
										{
											foreach (PSObject item14 in collection6)
											{
												NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(261168) + item14.Members[ResourceStringTable.GetString(260269)].Value?.ToString() + ResourceStringTable.GetString(260636), EventLogEntryType.Information, ConstantTable.e(480));
											}
										}
										if (powerShell.HadErrors)
										{
											foreach (ErrorRecord item15 in powerShell.Streams.Error)
											{
												NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(261140) + item15, EventLogEntryType.Error, ConstantTable.e(1174));
											}
										}
										powerShell.Commands.Clear();
										powerShell.Streams.Error.Clear();
									}
									else if (NorreVik.SuppressLogs)
									{
										NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(262125) + item9.Members[ResourceStringTable.GetString(260269)].Value.ToString() + ResourceStringTable.GetString(261563), EventLogEntryType.Warning, ConstantTable.e(1175));
									}
								}
							}
						}
					}
				}
				NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(262062), EventLogEntryType.Information, ConstantTable.e(1176));
			}
			catch (Exception ex)
			{
				NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(261944) + ex.Message, EventLogEntryType.Error, ConstantTable.e(1177));
			}
		}
	}
}
