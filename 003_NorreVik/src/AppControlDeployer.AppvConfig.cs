/*
 * Combines a base directory with fixed path segments and two normalized identifiers, checks and
 * reads attributes in XML configuration files, and looks up items in the shared AllItems list by
 * version identifier. It also runs PowerShell scripts built from an item's identifiers and writes
 * each outcome to the session log. The methods do not call each other, apart from BuildPath's use
 * of NormalizeGuid.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Xml;

namespace NorreVik
{
    internal static partial class AppControlDeployer
    {
		/// <summary>
		/// Segment order is basePath, then five fixed segments from the resource table, then the
		/// package and version identifiers, each passed through NormalizeGuid; Path.Combine throws
		/// ArgumentNullException if any element is null.
		/// </summary>
		internal static string BuildPath(string basePath, string packageId, string versionId)
		{
			return Path.Combine(new string[]
			{
				basePath,
				ResourceStringTable.GetString(70932),
				ResourceStringTable.GetString(70658),
				ResourceStringTable.GetString(71568),
				ResourceStringTable.GetString(72094),
				ResourceStringTable.GetString(72086),
				AppControlDeployer.NormalizeGuid(packageId),
				AppControlDeployer.NormalizeGuid(versionId)
			});
		}

		/// <summary>
		/// Returns false for an empty or missing path, when the node is absent, or when its
		/// attribute matches the resource value; otherwise returns true.
		/// </summary>
		internal static bool IsConfigValid(string path)
		{
			bool result;
			if (string.IsNullOrEmpty(path) || !File.Exists(path))
			{
				result = false;
			}
			else
			{
				try
				{
					XmlDocument xmlDocument = new XmlDocument();
					xmlDocument.Load(path);
					XmlNamespaceManager xmlNamespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
					xmlNamespaceManager.AddNamespace(ResourceStringTable.GetString(72079), ResourceStringTable.GetString(72068));
					// The query is resolved through the namespace manager, so any prefix it uses
					// must be the one registered just above.
					XmlNode xmlNode = xmlDocument.SelectSingleNode(ResourceStringTable.GetString(72011), xmlNamespaceManager);
					if (xmlNode == null)
					{
						result = false;
					}
					else
					{
						XmlAttribute xmlAttribute = ((xmlNode.Attributes != null) ? xmlNode.Attributes[ResourceStringTable.GetString(71978)] : null);
						if (xmlAttribute != null)
						{
							// The comparison ignores case, so values that differ only in letter
							// case still make the config invalid.
							if (string.Equals(xmlAttribute.Value, ResourceStringTable.GetString(71966), StringComparison.OrdinalIgnoreCase))
							{
								return false;
							}
						}
						result = true;
					}
					return result;
				}
				catch
				{
				}
				// This is reached only when loading or querying throws, and such a file is
				// reported as valid.
				result = true;
			}
			return result;
		}

		/// <summary>
		/// Returns the attribute's value, or null when the file fails to load, the node or
		/// attribute is missing, or any exception occurs.
		/// </summary>
		private static string ReadAttributeValue(string path)
		{
			try
			{
				XmlDocument xmlDocument = new XmlDocument();
				xmlDocument.Load(path);
				XmlNamespaceManager xmlNamespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
				xmlNamespaceManager.AddNamespace(ResourceStringTable.GetString(71950), ResourceStringTable.GetString(71947));
				XmlNode xmlNode = xmlDocument.SelectSingleNode(ResourceStringTable.GetString(71882), xmlNamespaceManager);
				if (xmlNode != null && xmlNode.Attributes != null && xmlNode.Attributes[ResourceStringTable.GetString(71849)] != null)
				{
					return xmlNode.Attributes[ResourceStringTable.GetString(71849)].Value;
				}
			}
			catch
			{
			}
			return null;
		}

		internal static bool ContainsItem(string versionId)
		{
			bool result;
			// This returns false without taking the lock when Settings2.IsMetricsOn is off or
			// versionId is empty.
			if (Settings2.IsMetricsOn && !string.IsNullOrEmpty(versionId))
			{
				lock (AppControlDeployer.AllItems)
				{
					// Holding the lock on AllItems guards this enumeration against writers that
					// take the same lock; items with a null version id are skipped, and ToLower
					// makes the match ignore case.
					result = AppControlDeployer.AllItems.Any((Item item) => item.AppvItemVersionId != null && item.AppvItemVersionId.ToLower() == versionId.ToLower());
				}
			}
			else
			{
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Returns true only if the first script runs without errors; each error is logged as a
		/// warning and the method returns false.
		/// </summary>
		internal static bool RunAppvScript(string context, string scriptArgument, Item item)
		{
			bool result = false;
			using (PowerShell powerShell = PowerShell.Create())
			{
				// The item identifiers and scriptArgument go into the script text as they are.
				powerShell.AddScript(string.Concat(new string[]
				{
					ResourceStringTable.GetString(71843),
					item.AppvItemId,
					ResourceStringTable.GetString(96781),
					item.AppvItemVersionId,
					ResourceStringTable.GetString(97732),
					scriptArgument,
					ResourceStringTable.GetString(97477)
				}), false);
				powerShell.Invoke();
				// Clearing the commands keeps the next AddScript from being appended to this
				// pipeline, so a later Invoke does not rerun this script.
				powerShell.Commands.Clear();
				if (powerShell.HadErrors)
				{
					foreach (ErrorRecord errorRecord in powerShell.Streams.Error)
					{
						NorreVik.SessionLog.WriteEntryWithId(string.Concat(new string[]
						{
							ResourceStringTable.GetString(97479),
							context,
							ResourceStringTable.GetString(97380),
							errorRecord.ToString(),
							ResourceStringTable.GetString(97373)
						}), EventLogEntryType.Warning, ConstantTable.e(431));
					}
				}
				else
				{
					result = true;
					NorreVik.SessionLog.WriteEntryWithId(string.Concat(new string[]
					{
						ResourceStringTable.GetString(97312),
						context,
						ResourceStringTable.GetString(98285),
						item.AppvItemName,
						ResourceStringTable.GetString(98268),
						item.AppvItemVersion
					}), EventLogEntryType.Information, ConstantTable.e(432));
					// This second script runs only for globally published items, after the first
					// succeeded.
					if (item.AppvPublishedGlobally)
					{
						NorreVik.SessionLog.WriteEntryWithId(string.Concat(new string[]
						{
							ResourceStringTable.GetString(98263),
							item.AppvItemName,
							ResourceStringTable.GetString(98268),
							item.AppvItemVersion,
							ResourceStringTable.GetString(98249)
						}), EventLogEntryType.Information, ConstantTable.e(432));
						powerShell.Streams.Error.Clear();
						powerShell.AddScript(string.Concat(new string[]
						{
							ResourceStringTable.GetString(98141),
							item.AppvItemId,
							ResourceStringTable.GetString(96781),
							item.AppvItemVersionId,
							ResourceStringTable.GetString(97961)
						}), false);
						powerShell.Invoke();
						powerShell.Commands.Clear();
						if (powerShell.HadErrors)
						{
							foreach (ErrorRecord errorRecord in powerShell.Streams.Error)
							{
								NorreVik.SessionLog.WriteEntryWithId(string.Concat(new string[]
								{
									ResourceStringTable.GetString(97955),
									item.AppvItemName,
									ResourceStringTable.GetString(98268),
									item.AppvItemVersion,
									ResourceStringTable.GetString(97859),
									errorRecord.ToString(),
									ResourceStringTable.GetString(97846)
								}), EventLogEntryType.Warning, ConstantTable.e(433));
							}
						}
						else
						{
							NorreVik.SessionLog.WriteEntryWithId(string.Concat(new string[]
							{
								ResourceStringTable.GetString(90517),
								item.AppvItemName,
								ResourceStringTable.GetString(98268),
								item.AppvItemVersion,
								ResourceStringTable.GetString(90486)
							}), EventLogEntryType.Information, ConstantTable.e(434));
						}
					}
				}
			}
			// The result reflects the first script alone; errors from the second script are logged
			// but leave it true.
			return result;
		}
	}
}
