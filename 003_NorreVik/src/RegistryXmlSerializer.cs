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
		private const int ERROR_SUCCESS = 0;

		private const int ERROR_MORE_DATA = 234;

		private const int ERROR_NO_MORE_ITEMS = 259;

		private const int REG_LINK = 6;

		private const int MAX_VALUE_NAME_LENGTH = 16384;

		private const string DEFAULT_NO_EXPORT_PATHS = "Software\\Classes";

		private static readonly string[] EXCLUDED_PATHS;

		[DllImport("advapi32.dll", EntryPoint = "RegEnumValueW", ExactSpelling = true, CharSet = CharSet.Unicode)]
		private static extern int RegEnumValue(SafeRegistryHandle hKey, int index, StringBuilder valueName, ref int valueNameLength, IntPtr reserved, out int type, byte[] data, ref int dataLength);

		[DllImport("advapi32.dll", EntryPoint = "RegQueryValueExW", ExactSpelling = true, CharSet = CharSet.Unicode)]
		private static extern int RegQueryValueEx(SafeRegistryHandle hKey, string valueName, IntPtr reserved, out int type, byte[] data, ref int dataLength);

		[DllImport("advapi32.dll", EntryPoint = "RegSetValueExW", ExactSpelling = true, CharSet = CharSet.Unicode)]
		private static extern int RegSetValueEx(SafeRegistryHandle hKey, string valueName, int reserved, int type, byte[] data, int dataLength);

		[DllImport("advapi32.dll", EntryPoint = "RegQueryInfoKeyW", ExactSpelling = true, CharSet = CharSet.Unicode)]
		private static extern int RegQueryInfoKey(SafeRegistryHandle hKey, StringBuilder className, IntPtr classNameLength, IntPtr reserved, out int subKeyCount, out int maxSubKeyLength, out int maxClassLength, out int valueCount, out int maxValueNameLength, out int maxValueLength, out int securityDescriptorLength, out System.Runtime.InteropServices.ComTypes.FILETIME lastWriteTime);

		internal static XmlDocument ExportKeyToXml(string rootPath, CaptureRule rule, ExportSettings options, ResultEntry stats)
		{
			XmlDocument xmlDocument = null;
			XmlElement xmlElement = null;
			string name = rule.Pattern.Substring("[HKEY_CLASSES_ROOT]".Length);
			xmlDocument = new XmlDocument();
			xmlElement = xmlDocument.CreateElement(ResourceStringTable.GetString(149020));
			xmlElement.SetAttribute(ResourceStringTable.GetString(149224), ResourceStringTable.GetString(149031));
			xmlElement.SetAttribute(ResourceStringTable.GetString(149473), name);
			xmlDocument.AppendChild(xmlElement);
			RegistryKey registryKey = OpenRootKey();
			try
			{
				List<string>.Enumerator enumerator = ExpandKeyPaths(registryKey, rootPath, name).GetEnumerator();
				try
				{
					while (enumerator.MoveNext())
					{
						string current = enumerator.Current;
						ExportKey(registryKey, rootPath, current, rule.IsEnabled, xmlDocument, xmlElement, options, stats);
						// A set cancel flag returns null rather than a partial document, so
						// callers never see half an export.
						if (options.Cancelled)
						{
							return null;
						}
					}
				}
				finally
				{
					((IDisposable)enumerator).Dispose();
				}
				// A rule that matched no readable key produces null, not an empty document.
				if (xmlElement.ChildNodes.Count == 0)
				{
					return null;
				}
				return xmlDocument;
			}
			finally
			{
				if (registryKey != null)
				{
					((IDisposable)registryKey).Dispose();
				}
			}
		}

		private static void ExportKey(RegistryKey rootKey, string rootPath, string keyPath, bool recurse, XmlDocument document, XmlElement parent, ExportSettings options, ResultEntry stats)
		{
			if (options.Cancelled || IsExcluded(keyPath))
			{
				return;
			}
			// Key and value names that contain characters XML cannot hold are skipped and logged,
			// because they could not be written to the document.
			if (!IsValidXml(keyPath))
			{
				stats.Warnings.Add("[HKEY_CLASSES_ROOT]" + keyPath + " contains invalid XML characters, skipping");
				return;
			}
			RegistryKey registryKey = null;
			try
			{
				registryKey = OpenKey(rootKey, rootPath, keyPath, false);
			}
			catch (Exception ex)
			{
				stats.Warnings.Add("[HKEY_CLASSES_ROOT]" + keyPath + " cannot be opened by ValnoTix, skipping. Reason: " + ex.Message + ResourceStringTable.GetString(149657));
				return;
			}
			if (registryKey == null)
			{
				return;
			}
			RegistryKey registryKey2 = registryKey;
			try
			{
				XmlElement xmlElement = document.CreateElement("Key");
				xmlElement.SetAttribute("Path", keyPath);
				xmlElement.SetAttribute("LastModified", GetLastWriteTime(registryKey2).ToString("o"));
				parent.AppendChild(xmlElement);
				// The same counter is bumped for keys here and for values in ExportValues, so it
				// holds a combined total of both.
				stats.ItemCount++;
				if (!ExportValues(registryKey2, keyPath, document, xmlElement, options, stats))
				{
					return;
				}
				if (recurse)
				{
					string[] subKeyNames;
					try
					{
						subKeyNames = registryKey2.GetSubKeyNames();
					}
					catch (Exception ex)
					{
						stats.Warnings.Add("[HKEY_CLASSES_ROOT]" + keyPath + ResourceStringTable.GetString(177264) + ex.Message + ResourceStringTable.GetString(149657));
						return;
					}
					for (int i = 0; i < subKeyNames.Length; i++)
					{
						string text = subKeyNames[i];
						// The "UseDefaultIcon" subkey is skipped only when the key path is exactly
						// "DefaultIcon", which means at the top level. It is not skipped under any
						// deeper DefaultIcon key.
						if (keyPath.Equals("DefaultIcon", StringComparison.OrdinalIgnoreCase) && text.Equals("UseDefaultIcon", StringComparison.OrdinalIgnoreCase))
						{
							continue;
						}
						// Subkeys are appended to the same parent as this key, so the XML stays
						// flat. Each Key element carries its full relative path instead of being
						// nested.
						ExportKey(rootKey, rootPath, keyPath + "\\" + text, true, document, parent, options, stats);
						if (options.Cancelled)
						{
							return;
						}
					}
				}
			}
			finally
			{
				if (registryKey2 != null)
				{
					((IDisposable)registryKey2).Dispose();
				}
			}
		}

		private static bool ExportValues(RegistryKey key, string keyPath, XmlDocument document, XmlElement keyElement, ExportSettings options, ResultEntry stats)
		{
			int valueType = 0;
			int dataSize = 0;
			int status = 0;
			StringBuilder stringBuilder = new StringBuilder(MAX_VALUE_NAME_LENGTH);
			int index = 0;
			while (true)
			{
				int nameLength = stringBuilder.Capacity;
				dataSize = 0;
				stringBuilder.Length = 0;
				// The first call passes a null data buffer, which only reports the value's type
				// and size. Because the name buffer is reset to full capacity on each pass, a
				// shorter earlier name does not cap the next one.
				status = RegEnumValue(key.Handle, index, stringBuilder, ref nameLength, IntPtr.Zero, out valueType, null, ref dataSize);
				if (status == ERROR_NO_MORE_ITEMS)
				{
					break;
				}
				// The index is advanced before the status check, so a value that fails to
				// enumerate is logged under index - 1 and then passed over rather than retried
				// forever.
				index++;
				if (status != ERROR_SUCCESS && status != ERROR_MORE_DATA)
				{
					stats.Warnings.Add("[HKEY_CLASSES_ROOT]" + keyPath + ResourceStringTable.GetString(178339) + (index - 1).ToString() + ResourceStringTable.GetString(179055) + status.ToString() + ResourceStringTable.GetString(179038));
					continue;
				}
				string text = stringBuilder.ToString();
				if (valueType != REG_LINK)
				{
					if (IsValidXml(text))
					{
						// The size from enumeration is only a hint. The value can grow before the
						// query, and QueryValue handles that case. The type is read again here
						// because the value may have changed since it was enumerated.
						byte[] array = QueryValue(key.Handle, text, dataSize, out valueType);
						if (array == null)
						{
							stats.Warnings.Add("[HKEY_CLASSES_ROOT]" + keyPath + "\\" + text + " cannot be queried, skipping");
						}
						else if (valueType != REG_LINK)
						{
							// The size check runs before the value is added. A false result aborts
							// the whole key, including its subkeys, and not only this one value.
							if (!options.Reserve(array.Length, "[HKEY_CLASSES_ROOT]" + keyPath + "\\" + text + " exceeds the size limit, skipping"))
							{
								return false;
							}
							XmlElement xmlElement = document.CreateElement("Value");
							xmlElement.SetAttribute("Name", text);
							xmlElement.SetAttribute("Type", valueType.ToString());
							xmlElement.InnerText = Convert.ToBase64String(array);
							keyElement.AppendChild(xmlElement);
							stats.ItemCount++;
							stats.ByteCount += array.Length;
						}
					}
				}
			}
			return true;
		}

		private static byte[] QueryValue(SafeRegistryHandle handle, string valueName, int sizeHint, out int valueType)
		{
			valueType = 0;
			int bufferSize = Math.Max(sizeHint, 0);
			// The query is tried at most four times. Each ERROR_MORE_DATA grows the buffer to the
			// size the API reports. A value that keeps growing past four tries yields null and is
			// logged as not queryable.
			for (int attempt = 0; attempt < 4; attempt++)
			{
				byte[] buffer = new byte[bufferSize];
				int dataSize = buffer.Length;
				int status = RegQueryValueEx(handle, valueName, IntPtr.Zero, out valueType, buffer, ref dataSize);
				if (status == ERROR_SUCCESS)
				{
					if (dataSize != buffer.Length)
					{
						// The buffer is trimmed to the size actually returned, so a value that
						// shrank is not padded with trailing zeros.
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

		internal static void ImportKeysFromXml(string rootPath, CaptureRule rule, XmlDocument document, ImportOptions stats)
		{
			XmlNodeList xmlNodeList = document.SelectNodes(".//Key");
			// The rule pattern is split into segments once, and each segment is matched against
			// the same position of every imported path.
			string[] array = rule.Pattern.Substring("[HKEY_CLASSES_ROOT]".Length).Split(new char[1] { '\\' });
			if (xmlNodeList == null)
			{
				return;
			}
			RegistryKey registryKey = OpenRootKey();
			try
			{
				IEnumerator enumerator = xmlNodeList.GetEnumerator();
				try
				{
					while (enumerator.MoveNext())
					{
						XmlNode xmlNode = (XmlNode)enumerator.Current;
						XmlAttributeCollection attributes = xmlNode.Attributes;
						string text;
						if (attributes == null)
						{
							text = null;
						}
						else
						{
							XmlAttribute xmlAttribute = attributes["Path"];
							text = ((xmlAttribute != null) ? xmlAttribute.Value : null);
						}
						string text2 = text;
						// Keys are re-checked against the rule and the exclusions on import. A
						// document whose paths lie outside the rule cannot write those keys; they
						// are counted as skipped.
						if (!MatchesRulePath(text2, array, rule.IsEnabled) || IsExcluded(text2))
						{
							stats.SkippedCount++;
							continue;
						}
						try
						{
							RegistryKey key = OpenKey(registryKey, rootPath, text2, true);
							try
							{
								if (key == null)
								{
									stats.Errors.Add("[HKEY_CLASSES_ROOT]" + text2 + " cannot be created or opened, skipping");
									continue;
								}
								stats.KeyCount++;
								XmlNodeList xmlNodeList2 = xmlNode.SelectNodes("Value");
								if (xmlNodeList2 == null)
								{
									continue;
								}
								IEnumerator enumerator2 = xmlNodeList2.GetEnumerator();
								try
								{
									while (enumerator2.MoveNext())
									{
										XmlNode xmlNode2 = (XmlNode)enumerator2.Current;
										XmlAttributeCollection attributes2 = xmlNode2.Attributes;
										string text3;
										if (attributes2 == null)
										{
											text3 = null;
										}
										else
										{
											XmlAttribute xmlAttribute2 = attributes2["Name"];
											text3 = ((xmlAttribute2 != null) ? xmlAttribute2.Value : null);
										}
										if (text3 == null)
										{
											text3 = "";
										}
										string text4 = text3;
										XmlAttributeCollection attributes3 = xmlNode2.Attributes;
										string text5;
										if (attributes3 == null)
										{
											text5 = null;
										}
										else
										{
											XmlAttribute xmlAttribute3 = attributes3["Type"];
											text5 = ((xmlAttribute3 != null) ? xmlAttribute3.Value : null);
										}
										// An unparsable type or a REG_LINK type is counted as
										// skipped. Links are never written back, just as they are
										// never exported.
										if (!int.TryParse(text5, out var result) || result == REG_LINK)
										{
											stats.SkippedCount++;
											continue;
										}
										byte[] array2;
										try
										{
											string innerText = xmlNode2.InnerText;
											if (innerText == null)
											{
												innerText = "";
											}
											// Missing inner text decodes to zero bytes, so the
											// value is written as empty rather than skipped.
											array2 = Convert.FromBase64String(innerText);
										}
										catch
										{
											stats.SkippedCount++;
											continue;
										}
										int num = RegSetValueEx(key.Handle, text4, 0, result, array2, array2.Length);
										if (num == ERROR_SUCCESS)
										{
											stats.ValueCount++;
											continue;
										}
										stats.Errors.Add("RegSetValueExW returned =>\r\n>\t" + text4 + "\r\n>\t" + text2 + "\r\n>\tRetVal => " + num);
									}
								}
								finally
								{
									if (enumerator2 is IDisposable disposable)
									{
										disposable.Dispose();
									}
								}
							}
							finally
							{
								if (key != null)
								{
									((IDisposable)key).Dispose();
								}
							}
						}
						catch (Exception ex)
						{
							stats.Errors.Add("[HKEY_CLASSES_ROOT]" + text2 + " cannot be created or opened, skipping. Reason: " + ex.Message);
						}
					}
				}
				finally
				{
					if (enumerator is IDisposable disposable2)
					{
						disposable2.Dispose();
					}
				}
			}
			finally
			{
				if (registryKey != null)
				{
					((IDisposable)registryKey).Dispose();
				}
			}
		}

		private static List<string> ExpandKeyPaths(RegistryKey rootKey, string rootPath, string keyPath)
		{
			List<string> list = new List<string>();
			// Each pattern segment widens or narrows the set of matched paths, level by level.
			// Segments containing wildcard characters are expanded against the actual subkey
			// names. Literal segments are kept only if the key exists.
			string[] array = keyPath.Split(new char[1] { '\\' });
			List<string> list2 = new List<string>(1) { "" };
			for (int num = 0; num < array.Length; num++)
			{
				string fragment = array[num];
				List<string> list3 = new List<string>();
				foreach (string item4 in list2)
				{
					string item;
					if (PathUtil.HasInvalidPathChars(fragment))
					{
						RegistryKey registryKey2 = null;
						try
						{
							if (item4.Length == 0)
							{
								registryKey2 = OpenKey(rootKey, rootPath, "", false);
							}
							else
							{
								registryKey2 = OpenKey(rootKey, rootPath, item4, false);
							}
							if (registryKey2 != null)
							{
								string[] subKeyNames = registryKey2.GetSubKeyNames();
								foreach (string text in subKeyNames)
								{
									if (PathUtil.MatchesPattern(text, fragment))
									{
										if (item4.Length == 0)
										{
											item = text;
										}
										else
										{
											item = item4 + "\\" + text;
										}
										list3.Add(item);
									}
								}
							}
						}
						catch
						{
						}
						finally
						{
							registryKey2?.Dispose();
						}
						continue;
					}
					if (item4.Length == 0)
					{
						item = fragment;
					}
					else
					{
						item = item4 + "\\" + fragment;
					}
					string text2 = item;
					try
					{
						RegistryKey registryKey = OpenKey(rootKey, rootPath, text2, false);
						try
						{
							if (registryKey != null)
							{
								list3.Add(text2);
							}
						}
						finally
						{
							registryKey?.Dispose();
						}
					}
					catch
					{
					}
				}
				list2 = list3;
				// Once no path matches, the deeper segments cannot match either, so the expansion
				// stops early and returns an empty list.
				if (list2.Count == 0)
				{
					break;
				}
			}
			list.AddRange(list2);
			return list;
		}

		private static RegistryKey OpenRootKey()
		{
			// Every key is opened under HKEY_USERS in the 64-bit view, with rootPath serving as
			// the per-user prefix.
			return RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
		}

		private static RegistryKey OpenKey(RegistryKey rootKey, string rootPath, string keyPath, bool create)
		{
			string text = rootPath;
			if (keyPath == null)
			{
				keyPath = "";
			}
			string text2 = keyPath;
			// CLSID paths are redirected to the CLSID subkey under rootPath. Paths that do not
			// start with CLSID are appended to rootPath directly.
			if (text2.Equals("HKEY_CLASSES_ROOT\\CLSID", StringComparison.OrdinalIgnoreCase))
			{
				text = rootPath + "\\CLSID";
				text2 = "";
			}
			else if (text2.StartsWith("CLSID\\", StringComparison.OrdinalIgnoreCase))
			{
				text = rootPath + "\\CLSID";
				// The slice skips exactly the "CLSID\" prefix that was matched.
				text2 = text2.Substring("CLSID\\".Length);
			}
			string name = ((text2.Length == 0) ? text : (text + "\\" + text2));
			if (!create)
			{
				return rootKey.OpenSubKey(name, false);
			}
			// When creating, any missing intermediate keys are created as well, and the handle is
			// opened for writing across the subtree.
			return rootKey.CreateSubKey(name, RegistryKeyPermissionCheck.ReadWriteSubTree);
		}

		private static bool IsExcluded(string keyPath)
		{
			// An empty or null path is treated as excluded, so neither export nor import ever
			// touches rootPath itself.
			if (string.IsNullOrEmpty(keyPath))
			{
				return true;
			}
			string[] excludedPaths = EXCLUDED_PATHS;
			for (int i = 0; i < excludedPaths.Length; i++)
			{
				string text = excludedPaths[i];
				// Matching is done per segment, so an exclusion "A" covers "A" and "A\x" but not
				// "AB".
				if (keyPath.Equals(text, StringComparison.OrdinalIgnoreCase) || keyPath.StartsWith(text + "\\", StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}
			return false;
		}

		private static bool MatchesRulePath(string keyPath, string[] patternParts, bool includeSubKeys)
		{
			if (string.IsNullOrEmpty(keyPath))
			{
				return false;
			}
			string[] array = keyPath.Split(new char[1] { '\\' });
			// Without subkeys, the path depth must equal the pattern depth. With subkeys, it may
			// be deeper, and only the leading segments are compared.
			if (array.Length < patternParts.Length || (!includeSubKeys && array.Length != patternParts.Length))
			{
				return false;
			}
			string[] array2 = array;
			foreach (string text in array2)
			{
				switch (text)
				{
				// Paths with empty or wildcard segments are rejected, so an imported path can
				// never be used as a pattern.
				case "":
				case "*":
				case "**":
					return false;
				}
			}
			for (int j = 0; j < patternParts.Length; j++)
			{
				if (!PathUtil.MatchesPattern(array[j], patternParts[j]))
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
					// The FILETIME halves are joined into one 64-bit tick count. The low half is
					// cast through uint so that a low word with its top bit set is not
					// sign-extended over the high word.
					return DateTime.FromFileTimeUtc(((long)lastWriteTime.dwHighDateTime << 32) | (uint)lastWriteTime.dwLowDateTime);
				}
			}
			catch
			{
			}
			// If the write time cannot be read, the current time is recorded instead of failing
			// the export.
			return DateTime.UtcNow;
		}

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

		static RegistryXmlSerializer()
		{
			string[] excludedPaths = new string[2] { ResourceStringTable.GetString(172150), ResourceStringTable.GetString(172114) };
			EXCLUDED_PATHS = excludedPaths;
		}
	}
}
