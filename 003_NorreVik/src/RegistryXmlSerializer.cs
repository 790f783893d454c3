/*
 * Converts registry keys under a per-user root in HKEY_USERS (64-bit view) to an XmlDocument and
 * writes such documents back. Export turns the rule's pattern into existing key paths. It then
 * walks each key, adding a Key element with its path and last-write time, and Value elements
 * holding the type code and Base64 data. Subkeys go in as siblings under one root element, not
 * nested. Import selects every Key element, keeps those that match the rule pattern and are not
 * excluded, then creates or opens each key and sets its values with RegSetValueExW. Both
 * directions use OpenKey to map paths and IsExcluded to skip paths, and record most per-key
 * problems in the statistics objects passed in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace NorreVik
{
	internal static class RegistryXmlSerializer
	{
		/// <summary>
		/// Win32 status codes from the advapi32 registry calls below. ERROR_MORE_DATA means the
		/// buffer was too small, and ERROR_NO_MORE_ITEMS ends value enumeration.
		/// </summary>
		private const int ERROR_SUCCESS = 0;

		private const int ERROR_MORE_DATA = 234;

		private const int ERROR_NO_MORE_ITEMS = 259;

		/// <summary>
		/// Registry type code for symbolic-link values. These are left out on export and skipped on
		/// import.
		/// </summary>
		private const int REG_LINK = 6;

		/// <summary>
		/// Starting capacity, in characters, of the value-name buffer handed to RegEnumValueW.
		/// </summary>
		private const int MAX_VALUE_NAME_LENGTH = 16384;

		private const string DEFAULT_NO_EXPORT_PATHS = "Software\\Classes";

		/// <summary>
		/// Filled by the static constructor from the resource table. Any key equal to one of these
		/// paths, or below one, is skipped in both directions.
		/// </summary>
		private static readonly string[] EXCLUDED_PATHS;

		/// <summary>
		/// Called with a null data buffer so that it only reports each value's name, type and size.
		/// QueryValue then reads the data.
		/// </summary>
		[DllImport("advapi32.dll", EntryPoint = "RegEnumValueW", ExactSpelling = true, CharSet = CharSet.Unicode)]
		private static extern int RegEnumValue(SafeRegistryHandle hKey, int index, StringBuilder valueName, ref int valueNameLength, IntPtr reserved, out int type, byte[] data, ref int dataLength);

		[DllImport("advapi32.dll", EntryPoint = "RegQueryValueExW", ExactSpelling = true, CharSet = CharSet.Unicode)]
		private static extern int RegQueryValueEx(SafeRegistryHandle hKey, string valueName, IntPtr reserved, out int type, byte[] data, ref int dataLength);

		[DllImport("advapi32.dll", EntryPoint = "RegSetValueExW", ExactSpelling = true, CharSet = CharSet.Unicode)]
		private static extern int RegSetValueEx(SafeRegistryHandle hKey, string valueName, int reserved, int type, byte[] data, int dataLength);

		/// <summary>
		/// Used only to read the key's last-write FILETIME. Every other output is discarded.
		/// </summary>
		[DllImport("advapi32.dll", EntryPoint = "RegQueryInfoKeyW", ExactSpelling = true, CharSet = CharSet.Unicode)]
		private static extern int RegQueryInfoKey(SafeRegistryHandle hKey, StringBuilder className, IntPtr classNameLength, IntPtr reserved, out int subKeyCount, out int maxSubKeyLength, out int maxClassLength, out int valueCount, out int maxValueNameLength, out int maxValueLength, out int securityDescriptorLength, out System.Runtime.InteropServices.ComTypes.FILETIME lastWriteTime);

		/// <summary>
		/// Returns null when the export is cancelled or when no key could be exported, so callers
		/// must expect null as well as a document.
		/// </summary>
		internal static XmlDocument ExportKeyToXml(string rootPath, CaptureRule rule, ExportSettings options, ResultEntry stats)
		{
			XmlDocument document = null;
			XmlElement rootElement = null;
			// Strips the "[HKEY_CLASSES_ROOT]" prefix, so the pattern must start with it. A
			// shorter pattern makes Substring throw.
			string keyPattern = rule.Pattern.Substring("[HKEY_CLASSES_ROOT]".Length);
			document = new XmlDocument();
			rootElement = document.CreateElement(ResourceStringTable.GetString(149020));
			rootElement.SetAttribute(ResourceStringTable.GetString(149224), ResourceStringTable.GetString(149031));
			rootElement.SetAttribute(ResourceStringTable.GetString(149473), keyPattern);
			document.AppendChild(rootElement);
			RegistryKey rootKey = OpenRootKey();
			try
			{
				// Each expanded path is exported with rule.IsEnabled as the recurse flag.
				// Cancellation is checked after every top-level key.
				List<string>.Enumerator enumerator = ExpandKeyPaths(rootKey, rootPath, keyPattern).GetEnumerator();
				try
				{
					while (enumerator.MoveNext())
					{
						string keyPath = enumerator.Current;
						ExportKey(rootKey, rootPath, keyPath, rule.IsEnabled, document, rootElement, options, stats);
						if (options.Cancelled)
						{
							return null;
						}
					}
				}
				finally
				{
					enumerator.Dispose();
				}
				// An empty root element means every path was excluded, unreadable or missing, so
				// no document is returned.
				if (rootElement.ChildNodes.Count == 0)
				{
					return null;
				}
				return document;
			}
			finally
			{
				if (rootKey != null)
				{
					rootKey.Dispose();
				}
			}
		}

		/// <summary>
		/// Writes one Key element, then its values, then, when recurse is set, each subkey
		/// depth-first. Every element is appended to the same parent, so the XML stays flat. A
		/// failure on one key becomes a warning and never stops its siblings.
		/// </summary>
		private static void ExportKey(RegistryKey rootKey, string rootPath, string keyPath, bool recurse, XmlDocument document, XmlElement parent, ExportSettings options, ResultEntry stats)
		{
			if (options.Cancelled || IsExcluded(keyPath))
			{
				return;
			}
			// The path becomes an XML attribute, so characters XML cannot hold would make the
			// document unwritable.
			if (!IsValidXml(keyPath))
			{
				stats.Warnings.Add("[HKEY_CLASSES_ROOT]" + keyPath + " contains invalid XML characters, skipping");
				return;
			}
			RegistryKey openedKey = null;
			try
			{
				openedKey = OpenKey(rootKey, rootPath, keyPath, false);
			}
			catch (Exception ex)
			{
				stats.Warnings.Add("[HKEY_CLASSES_ROOT]" + keyPath + " cannot be opened by ValnoTix, skipping. Reason: " + ex.Message + ResourceStringTable.GetString(149657));
				return;
			}
			if (openedKey == null)
			{
				return;
			}
			RegistryKey key = openedKey;
			try
			{
				XmlElement keyElement = document.CreateElement("Key");
				keyElement.SetAttribute("Path", keyPath);
				// Round-trip "o" format of a UTC time. If the query fails, the time used is the
				// current time.
				keyElement.SetAttribute("LastModified", GetLastWriteTime(key).ToString("o"));
				parent.AppendChild(keyElement);
				stats.ItemCount++;
				// False means the size budget ran out. Subkeys are then skipped too, but the key
				// element already appended stays.
				if (!ExportValues(key, keyPath, document, keyElement, options, stats))
				{
					return;
				}
				if (recurse)
				{
					string[] subKeyNames;
					try
					{
						subKeyNames = key.GetSubKeyNames();
					}
					catch (Exception ex)
					{
						stats.Warnings.Add("[HKEY_CLASSES_ROOT]" + keyPath + ResourceStringTable.GetString(177264) + ex.Message + ResourceStringTable.GetString(149657));
						return;
					}
					for (int i = 0; i < subKeyNames.Length; i++)
					{
						string subKeyName = subKeyNames[i];
						// Compares the full keyPath, so this skips UseDefaultIcon only when the
						// key is exactly a top-level DefaultIcon.
						if (keyPath.Equals("DefaultIcon", StringComparison.OrdinalIgnoreCase) && subKeyName.Equals("UseDefaultIcon", StringComparison.OrdinalIgnoreCase))
						{
							continue;
						}
						// The child path is built by string concatenation and reopened from the
						// root, not from the already-open key.
						ExportKey(rootKey, rootPath, keyPath + "\\" + subKeyName, true, document, parent, options, stats);
						if (options.Cancelled)
						{
							return;
						}
					}
				}
			}
			finally
			{
				if (key != null)
				{
					key.Dispose();
				}
			}
		}

		/// <summary>
		/// Enumerates values by index until ERROR_NO_MORE_ITEMS. It returns false only when
		/// options.Reserve refuses a value's size. Values with other errors, link types, non-XML
		/// names or failed queries are skipped.
		/// </summary>
		private static bool ExportValues(RegistryKey key, string keyPath, XmlDocument document, XmlElement keyElement, ExportSettings options, ResultEntry stats)
		{
			int valueType = 0;
			int dataSize = 0;
			int status = 0;
			StringBuilder nameBuffer = new StringBuilder(MAX_VALUE_NAME_LENGTH);
			int index = 0;
			while (true)
			{
				// Both the name length and the data size are in-out. They must be reset before
				// every call, because the previous call overwrote them.
				int nameLength = nameBuffer.Capacity;
				dataSize = 0;
				nameBuffer.Length = 0;
				status = RegEnumValue(key.Handle, index, nameBuffer, ref nameLength, IntPtr.Zero, out valueType, null, ref dataSize);
				if (status == ERROR_NO_MORE_ITEMS)
				{
					break;
				}
				// Incremented before the error check so that a failing index is not retried
				// forever. That is why the warning prints index - 1.
				index++;
				if (status != ERROR_SUCCESS && status != ERROR_MORE_DATA)
				{
					stats.Warnings.Add("[HKEY_CLASSES_ROOT]" + keyPath + ResourceStringTable.GetString(178339) + (index - 1).ToString() + ResourceStringTable.GetString(179055) + status.ToString() + ResourceStringTable.GetString(179038));
					continue;
				}
				string valueName = nameBuffer.ToString();
				if (valueType != REG_LINK)
				{
					if (IsValidXml(valueName))
					{
						// The type is read again here because the value may have changed since
						// enumeration, so the link check is repeated on the fresh type.
						byte[] data = QueryValue(key.Handle, valueName, dataSize, out valueType);
						if (data == null)
						{
							stats.Warnings.Add("[HKEY_CLASSES_ROOT]" + keyPath + "\\" + valueName + " cannot be queried, skipping");
						}
						else if (valueType != REG_LINK)
						{
							// Reserve is consulted before the element is created. Refusal ends the
							// whole key, not just this value.
							if (!options.Reserve(data.Length, "[HKEY_CLASSES_ROOT]" + keyPath + "\\" + valueName + " exceeds the size limit, skipping"))
							{
								return false;
							}
							XmlElement valueElement = document.CreateElement("Value");
							valueElement.SetAttribute("Name", valueName);
							valueElement.SetAttribute("Type", valueType.ToString());
							// Base64 keeps every registry type, including binary and multi-string
							// data, byte-for-byte in text form.
							valueElement.InnerText = Convert.ToBase64String(data);
							keyElement.AppendChild(valueElement);
							stats.ItemCount++;
							stats.ByteCount += data.Length;
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Starts with the size from enumeration and, on ERROR_MORE_DATA, retries with the size the
		/// API reports, up to four attempts. Example: hint 10, value grown to 40 bytes, so attempt
		/// 0 gets ERROR_MORE_DATA and 40, and attempt 1 succeeds. Other errors, or four too-small
		/// results in a row, give null.
		/// </summary>
		private static byte[] QueryValue(SafeRegistryHandle handle, string valueName, int sizeHint, out int valueType)
		{
			valueType = 0;
			int bufferSize = Math.Max(sizeHint, 0);
			for (int attempt = 0; attempt < 4; attempt++)
			{
				byte[] buffer = new byte[bufferSize];
				int dataSize = buffer.Length;
				int status = RegQueryValueEx(handle, valueName, IntPtr.Zero, out valueType, buffer, ref dataSize);
				if (status == ERROR_SUCCESS)
				{
					// The API may write fewer bytes than the buffer holds, so the array is trimmed
					// to the real length.
					if (dataSize != buffer.Length)
					{
						Array.Resize(ref buffer, dataSize);
					}
					return buffer;
				}
				if (status == ERROR_MORE_DATA)
				{
					bufferSize = dataSize;
				}
				else
				{
					return null;
				}
			}
			return null;
		}

		/// <summary>
		/// Applies every matching Key element to the registry. Skipped keys and values raise
		/// stats.SkippedCount. Open or create failures and RegSetValueExW failures go to
		/// stats.Errors. Processing continues after each one.
		/// </summary>
		internal static void ImportKeysFromXml(string rootPath, CaptureRule rule, XmlDocument document, ImportOptions stats)
		{
			// ".//Key" matches Key elements at any depth, fitting the flat layout the export
			// writes.
			XmlNodeList keyNodes = document.SelectNodes(".//Key");
			string[] patternParts = rule.Pattern.Substring("[HKEY_CLASSES_ROOT]".Length).Split(new char[1] { '\\' });
			if (keyNodes == null)
			{
				return;
			}
			RegistryKey rootKey = OpenRootKey();
			try
			{
				IEnumerator keyEnumerator = keyNodes.GetEnumerator();
				try
				{
					while (keyEnumerator.MoveNext())
					{
						XmlNode keyNode = (XmlNode)keyEnumerator.Current;
						XmlAttributeCollection attributes = keyNode.Attributes;
						string path;
						if (attributes == null)
						{
							path = null;
						}
						else
						{
							XmlAttribute pathAttribute = attributes["Path"];
							path = ((pathAttribute != null) ? pathAttribute.Value : null);
						}
						string keyPath = path;
						// The pattern check runs on the XML's path, so a document made for a
						// different rule cannot write keys outside this rule.
						if (!MatchesRulePath(keyPath, patternParts, rule.IsEnabled) || IsExcluded(keyPath))
						{
							stats.SkippedCount++;
							continue;
						}
						try
						{
							RegistryKey key = OpenKey(rootKey, rootPath, keyPath, true);
							try
							{
								if (key == null)
								{
									stats.Errors.Add("[HKEY_CLASSES_ROOT]" + keyPath + " cannot be created or opened, skipping");
									// This continue still runs the finally below. The disposal
									// there is guarded against null.
									continue;
								}
								stats.KeyCount++;
								XmlNodeList valueNodes = keyNode.SelectNodes("Value");
								if (valueNodes == null)
								{
									continue;
								}
								IEnumerator valueEnumerator = valueNodes.GetEnumerator();
								try
								{
									while (valueEnumerator.MoveNext())
									{
										XmlNode valueNode = (XmlNode)valueEnumerator.Current;
										XmlAttributeCollection nameAttributes = valueNode.Attributes;
										string name;
										if (nameAttributes == null)
										{
											name = null;
										}
										else
										{
											XmlAttribute nameAttribute = nameAttributes["Name"];
											name = ((nameAttribute != null) ? nameAttribute.Value : null);
										}
										// A missing Name attribute means the key's default value,
										// whose name is the empty string.
										if (name == null)
										{
											name = "";
										}
										string valueName = name;
										XmlAttributeCollection typeAttributes = valueNode.Attributes;
										string typeText;
										if (typeAttributes == null)
										{
											typeText = null;
										}
										else
										{
											XmlAttribute typeAttribute = typeAttributes["Type"];
											typeText = ((typeAttribute != null) ? typeAttribute.Value : null);
										}
										// A missing or non-numeric type, or a link type, skips the
										// value and does not guess a type.
										if (!int.TryParse(typeText, out var valueType) || valueType == REG_LINK)
										{
											stats.SkippedCount++;
											continue;
										}
										byte[] data;
										try
										{
											string innerText = valueNode.InnerText;
											if (innerText == null)
											{
												innerText = "";
											}
											// Empty inner text decodes to an empty byte array, so
											// the value is written with zero-length data. Invalid
											// Base64 is skipped.
											data = Convert.FromBase64String(innerText);
										}
										catch
										{
											stats.SkippedCount++;
											continue;
										}
										// The type from the XML is passed straight through, so the
										// data is restored with its original registry type.
										int status = RegSetValueEx(key.Handle, valueName, 0, valueType, data, data.Length);
										if (status == ERROR_SUCCESS)
										{
											stats.ValueCount++;
											continue;
										}
										stats.Errors.Add("RegSetValueExW returned =>\r\n>\t" + valueName + "\r\n>\t" + keyPath + "\r\n>\tRetVal => " + status);
									}
								}
								finally
								{
									if (valueEnumerator is IDisposable disposable)
									{
										disposable.Dispose();
									}
								}
							}
							finally
							{
								if (key != null)
								{
									key.Dispose();
								}
							}
						}
						catch (Exception ex)
						{
							stats.Errors.Add("[HKEY_CLASSES_ROOT]" + keyPath + " cannot be created or opened, skipping. Reason: " + ex.Message);
						}
					}
				}
				finally
				{
					if (keyEnumerator is IDisposable disposable)
					{
						disposable.Dispose();
					}
				}
			}
			finally
			{
				if (rootKey != null)
				{
					rootKey.Dispose();
				}
			}
		}

		/// <summary>
		/// Resolves the pattern level by level. Starting from [""], each fragment turns every
		/// matched parent into its matching children. Example: "A\\B" gives [""], then ["A"] if A
		/// opens, then ["A\\B"] if that opens. Any level with no matches ends the walk with an
		/// empty list.
		/// </summary>
		private static List<string> ExpandKeyPaths(RegistryKey rootKey, string rootPath, string keyPath)
		{
			List<string> expandedPaths = new List<string>();
			string[] fragments = keyPath.Split(new char[1] { '\\' });
			List<string> matchedPaths = new List<string>(1) { "" };
			for (int i = 0; i < fragments.Length; i++)
			{
				string fragment = fragments[i];
				List<string> nextPaths = new List<string>();
				foreach (string parentPath in matchedPaths)
				{
					string childPath;
					// Fragments that PathUtil flags are matched against the parent's subkey names
					// with PathUtil.MatchesPattern. Other fragments are tested by opening the
					// exact child.
					if (PathUtil.HasInvalidPathChars(fragment))
					{
						RegistryKey parentKey = null;
						try
						{
							if (parentPath.Length == 0)
							{
								parentKey = OpenKey(rootKey, rootPath, "", false);
							}
							else
							{
								parentKey = OpenKey(rootKey, rootPath, parentPath, false);
							}
							if (parentKey != null)
							{
								string[] subKeyNames = parentKey.GetSubKeyNames();
								foreach (string subKeyName in subKeyNames)
								{
									if (PathUtil.MatchesPattern(subKeyName, fragment))
									{
										if (parentPath.Length == 0)
										{
											childPath = subKeyName;
										}
										else
										{
											childPath = parentPath + "\\" + subKeyName;
										}
										nextPaths.Add(childPath);
									}
								}
							}
						}
						catch
						{
						}
						finally
						{
							parentKey?.Dispose();
						}
						continue;
					}
					if (parentPath.Length == 0)
					{
						childPath = fragment;
					}
					else
					{
						childPath = parentPath + "\\" + fragment;
					}
					string candidatePath = childPath;
					try
					{
						RegistryKey childKey = OpenKey(rootKey, rootPath, candidatePath, false);
						try
						{
							if (childKey != null)
							{
								nextPaths.Add(candidatePath);
							}
						}
						finally
						{
							childKey?.Dispose();
						}
					}
					catch
					{
					}
				}
				matchedPaths = nextPaths;
				// Once nothing matches, deeper fragments cannot match either, so the loop stops
				// and the empty list is returned.
				if (matchedPaths.Count == 0)
				{
					break;
				}
			}
			expandedPaths.AddRange(matchedPaths);
			return expandedPaths;
		}

		/// <summary>
		/// HKEY_USERS in the 64-bit view. Each rootPath is taken relative to this key.
		/// </summary>
		private static RegistryKey OpenRootKey()
		{
			return RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
		}

		/// <summary>
		/// Maps a key path to rootPath plus that path. An empty or null keyPath opens rootPath
		/// itself. A "CLSID\\X" path becomes rootPath\CLSID\X. With create set, missing keys are
		/// created with read-write access to the subtree.
		/// </summary>
		private static RegistryKey OpenKey(RegistryKey rootKey, string rootPath, string keyPath, bool create)
		{
			string basePath = rootPath;
			if (keyPath == null)
			{
				keyPath = "";
			}
			string subPath = keyPath;
			// Only the exact text "HKEY_CLASSES_ROOT\\CLSID" is mapped to rootPath\CLSID. Other
			// paths with that prefix are appended as they are.
			if (subPath.Equals("HKEY_CLASSES_ROOT\\CLSID", StringComparison.OrdinalIgnoreCase))
			{
				basePath = rootPath + "\\CLSID";
				subPath = "";
			}
			else if (subPath.StartsWith("CLSID\\", StringComparison.OrdinalIgnoreCase))
			{
				basePath = rootPath + "\\CLSID";
				// The slice skips exactly the "CLSID\" prefix that was matched.
				subPath = subPath.Substring("CLSID\\".Length);
			}
			string name = ((subPath.Length == 0) ? basePath : (basePath + "\\" + subPath));
			if (!create)
			{
				return rootKey.OpenSubKey(name, false);
			}
			return rootKey.CreateSubKey(name, RegistryKeyPermissionCheck.ReadWriteSubTree);
		}

		/// <summary>
		/// Null or empty paths count as excluded, so neither direction ever touches rootPath
		/// itself. Matches are case-insensitive, on a whole path or a backslash-bounded prefix.
		/// </summary>
		private static bool IsExcluded(string keyPath)
		{
			if (string.IsNullOrEmpty(keyPath))
			{
				return true;
			}
			string[] excludedPaths = EXCLUDED_PATHS;
			for (int i = 0; i < excludedPaths.Length; i++)
			{
				string excludedPath = excludedPaths[i];
				if (keyPath.Equals(excludedPath, StringComparison.OrdinalIgnoreCase) || keyPath.StartsWith(excludedPath + "\\", StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The path needs at least as many segments as the pattern, and exactly as many when
		/// includeSubKeys is false. Only the leading segments are compared. Example: with 2 pattern
		/// parts, "A\\B\\C" passes the count check only when includeSubKeys is true.
		/// </summary>
		private static bool MatchesRulePath(string keyPath, string[] patternParts, bool includeSubKeys)
		{
			if (string.IsNullOrEmpty(keyPath))
			{
				return false;
			}
			string[] pathParts = keyPath.Split(new char[1] { '\\' });
			if (pathParts.Length < patternParts.Length || (!includeSubKeys && pathParts.Length != patternParts.Length))
			{
				return false;
			}
			// Empty or wildcard-only segments are refused, so a literal "*" in the XML cannot act
			// as a pattern.
			foreach (string pathPart in pathParts)
			{
				switch (pathPart)
				{
				case "":
				case "*":
				case "**":
					return false;
				}
			}
			for (int j = 0; j < patternParts.Length; j++)
			{
				if (!PathUtil.MatchesPattern(pathParts[j], patternParts[j]))
				{
					return false;
				}
			}
			return true;
		}

		private static DateTime GetLastWriteTime(RegistryKey key)
		{
			try
			{
				System.Runtime.InteropServices.ComTypes.FILETIME lastWriteTime;
				if (RegQueryInfoKey(key.Handle, null, IntPtr.Zero, IntPtr.Zero, out _, out _, out _, out _, out _, out _, out _, out lastWriteTime) == ERROR_SUCCESS)
				{
					// The low word is cast to uint so it is not sign-extended. As an int, a low
					// word of -1 would set all 64 bits and corrupt the high part.
					return DateTime.FromFileTimeUtc(((long)lastWriteTime.dwHighDateTime << 32) | (uint)lastWriteTime.dwLowDateTime);
				}
			}
			catch
			{
			}
			return DateTime.UtcNow;
		}

		/// <summary>
		/// Returns false for null or for any character XmlConvert.VerifyXmlChars rejects, instead
		/// of throwing.
		/// </summary>
		private static bool IsValidXml(string text)
		{
			if (text == null)
			{
				return false;
			}
			try
			{
				XmlConvert.VerifyXmlChars(text);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Resolves the excluded paths once, on first use of the class.
		/// </summary>
		static RegistryXmlSerializer()
		{
			EXCLUDED_PATHS = new string[2] { ResourceStringTable.GetString(172150), ResourceStringTable.GetString(172114) };
		}
	}
}
