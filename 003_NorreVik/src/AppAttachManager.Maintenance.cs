using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Threading;
using Windows.Management.Deployment;

namespace NorreVik
{
	internal static partial class AppAttachManager
	{
		/// <summary>
		/// Collects the full names of packages at the matching target location that pass the
		/// staging check and are not registered to the resolved account, then passes them to
		/// RunLocked. Errors on one item are logged and skipped, so a single bad package does not
		/// stop the scan.
		/// </summary>
		internal static void RemoveUnusedPackages()
		{
			try
			{
				if (!Settings2.IsResumable)
					return;

				// This stays null when the account name can't be translated to a SID. The loop
				// below then treats every matching package as unused.
				string accountSid = null;

				try
				{
					accountSid = new NTAccount(Environment.MachineName + ResourceStringTable.GetString(213204)).Translate(typeof(SecurityIdentifier)).Value;
				}
				catch
				{
				}

				List<string> packages = new List<string>();

				PackageManager pm = new PackageManager();

				List<Item> items = global::NorreVik.AppControlDeployer.ScanDirectories(ResourceStringTable.GetString(213186), false);

				global::NorreVik.RuntimeInstaller.InstallPendingItems(items, ResourceStringTable.GetString(213186));

				foreach (var itm in items)
				{
					try
					{
						if (itm.MsixItemTargetLocation != ResourceStringTable.GetString(213154))
						{
							continue;
						}

						string fpn = itm.MsixItemFullPackageName;

						// Only packages for which the staging check's flag is set can be removal
						// candidates.
						if (!global::NorreVik.StagingStateManager.GetHealth(fpn, true, false, false).NeedsAttention)
						{
							continue;
						}

						var debVal = false;

						if (accountSid != null)
						{
							// Checks whether the account resolved above is among the users that
							// have this package registered. The comparison is ordinal, so the SID
							// strings must match exactly. Without a resolved SID, no package is
							// treated as in use.
							IEnumerator<PackageUserInformation> enumerator = pm.FindUsers(fpn).GetEnumerator();
							try
							{
								while (enumerator.MoveNext())
								{
									if (string.Equals(enumerator.Current.UserSecurityId, accountSid, StringComparison.Ordinal))
									{
										debVal = true;
										break;
									}
								}
							}
							finally
							{
								if (enumerator != null)
								{
									enumerator.Dispose();
								}
							}
						}

						if (debVal)
						{
							continue;
						}

						packages.Add(fpn);
					}
					catch (Exception ex)
					{
						NorreVik.ClientLog.WriteEntryWithId($"{ResourceStringTable.GetString(213146)}{itm.MsixItemFullPackageName}{ResourceStringTable.GetString(213048)}{ex.Message}", EventLogEntryType.Warning, 1054);
					}
				}

				if (packages.Count > 0)
				{
					var val = packages.Count;
					NorreVik.ClientLog.WriteEntryWithId(
						val.ToString()
						+ ResourceStringTable.GetString(213041)
						+ string.Join(ResourceStringTable.GetString(213921), packages)
						, EventLogEntryType.Information, 1055
					);

					// The method returns right after handing off, so the log entry below is
					// written only when nothing was found.
					RunLocked(packages, false);

					return;
				}

				if (NorreVik.SuppressLogs)
				{
					NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(213916), EventLogEntryType.Warning, 1056);
				}
			}
			catch (Exception ex)
			{
				NorreVik.ClientLog.WriteEntryWithId($"{ResourceStringTable.GetString(213772)}{ex.Message}", EventLogEntryType.Warning, 1057);
			}
		}

		/// <summary>
		/// Launches a helper in the given session and waits for it to exit. Returns the output
		/// field of the launch result. It returns an empty string on any failure or bad result, and
		/// also when the wait times out after the output was read.
		/// </summary>
		internal static string RunAndAwaitOutput(int sessionId, string label)
		{
			string output = "";

			try
			{
				NorreVik.MainLog.WriteEntryWithId($"{ResourceStringTable.GetString(213642)}{label}", EventLogEntryType.Information, 1058);

				string result = global::NorreVik.Uimp.ProcessLauncher.CreateProcessAsUser(sessionId, ResourceStringTable.GetString(213591), null, null, true);

				if (result != null)
				{
					if (result.StartsWith(ResourceStringTable.GetString(213515)))
					{
						NorreVik.MainLog.WriteEntryWithId($"{ResourceStringTable.GetString(213507)}{label}{ResourceStringTable.GetString(214463)}{result}", EventLogEntryType.Information, 1059);

						char separator = (char)ConstantTable.e(217);

						string[] parts = result.Split(new char[] { separator });

						if (parts.Length != 0)
						{
							// parts[1] is read as the process id and parts[2] as the output, so
							// the result needs at least three fields. A shorter result throws here
							// and ends up in the outer catch, which leaves output empty.
							int pid = Convert.ToInt32(parts[1]);

							output = parts[2];

							int timeout = ConstantTable.e(1026);

							Stopwatch stopwatch = new Stopwatch();

							stopwatch.Start();

							bool exited = false;

							// Polls until the launched process exits or the timeout in seconds
							// passes. The check runs before the first sleep, so an already-exited
							// process returns at once without waiting.
							do
							{
								if (!IsProcessRunning(pid))
									exited = true;

								if (!exited)
								{
									Thread.Sleep(ConstantTable.e(8));
								}

								if (exited)
								{
									NorreVik.MainLog.WriteEntryWithId($"{ResourceStringTable.GetString(214450)}{label}{ResourceStringTable.GetString(214401)}", EventLogEntryType.Information, 1060);

									stopwatch.Stop();

									// Jumps past the timeout warning so that a clean exit logs
									// only the success entry.
									goto END_GET_MSIXPAC_OUTPUT;
								}
							} while (!(stopwatch.Elapsed.TotalSeconds > timeout));

							stopwatch.Stop();

							NorreVik.MainLog.WriteEntryWithId($"{ResourceStringTable.GetString(214450)}{label}{ResourceStringTable.GetString(214384)}", EventLogEntryType.Warning, 1061);
						}
						else
						{
							NorreVik.MainLog.WriteEntryWithId($"{ResourceStringTable.GetString(214368)}{label}{ResourceStringTable.GetString(214300)}{result}", EventLogEntryType.Error, 1062);
						}
					}
					else
					{
						NorreVik.MainLog.WriteEntryWithId($"{ResourceStringTable.GetString(214368)}{label}{ResourceStringTable.GetString(214463)}{result}", EventLogEntryType.Error, 1063);
					}
				}
				else
				{
					NorreVik.MainLog.WriteEntryWithId($"{ResourceStringTable.GetString(214368)}{label}", EventLogEntryType.Error, 1064);
				}
			END_GET_MSIXPAC_OUTPUT:;
			}
			catch (Exception ex)
			{
				NorreVik.MainLog.WriteEntryWithId($"{ResourceStringTable.GetString(214368)}{label}{ResourceStringTable.GetString(214264)}{ex.Message}", EventLogEntryType.Error, 1065);
			}

			return output;
		}

		/// <summary>
		/// Launches the helper and logs an error unless its result starts with the expected prefix.
		/// Nothing is returned.
		/// </summary>
		internal static void CheckProcessResult(int sessionId, string label)
		{
			try
			{
				string result = global::NorreVik.Uimp.ProcessLauncher.CreateProcessAsUser(sessionId, ResourceStringTable.GetString(214257), ResourceStringTable.GetString(214180), null, true);

				if (result != null)
				{
					if (!result.StartsWith(ResourceStringTable.GetString(214172)))
					{
						NorreVik.MainLog.WriteEntryWithId($"{ResourceStringTable.GetString(214164)}{label}{ResourceStringTable.GetString(214060)}{result}", EventLogEntryType.Error, 1063);
					}
				}
				else
				{
					NorreVik.MainLog.WriteEntryWithId($"{ResourceStringTable.GetString(214164)}{label}", EventLogEntryType.Error, 1064);
				}
			}
			catch (Exception ex)
			{
				NorreVik.MainLog.WriteEntryWithId($"{ResourceStringTable.GetString(214055)}{label}{ResourceStringTable.GetString(214975)}{ex.Message}", EventLogEntryType.Error, 1065);
			}
		}

		/// <summary>
		/// Reports whether a process with this id currently exists: GetProcessById throws
		/// ArgumentException when none does, so that exception means "not running". Any other
		/// exception reaches the caller.
		/// </summary>
		private static bool IsProcessRunning(int processId)
		{
			try
			{
				Process.GetProcessById(processId);
				return true;
			}
			catch (ArgumentException)
			{
				return false;
			}
		}

		/// <summary>
		/// Loads group records from the cache file in the directory. It returns an empty list when
		/// the file is missing, can't be read, or converts to nothing. Records are returned whether
		/// or not the cache is flagged as Azure; that flag only changes which entry is logged.
		/// </summary>
		internal static List<ManifestSettings> LoadPackageEntries(string directory, string label)
		{
			List<ManifestSettings> entries = new List<ManifestSettings>();

			try
			{
				if (CacheFile.TryLoadCache(Path.Combine(directory, ResourceStringTable.GetString(214960)), false, out CacheFile cache, out string error))
				{
					entries = GroupCacheConverter.ConvertToGroupRecords(cache, false);

					if (entries.Count == 0)
					{
						NorreVik.MainLog.WriteEntryWithId($"{ResourceStringTable.GetString(214954)}{label}{ResourceStringTable.GetString(214897)}", EventLogEntryType.Warning, 1066);
						return entries;
					}
					else
					{
						if (cache.IsAzure)
						{
							NorreVik.MainLog.WriteEntryWithId($"{ResourceStringTable.GetString(214879)}{label}{ResourceStringTable.GetString(214842)}", EventLogEntryType.Information, 1067);
							return entries;
						}
					}
				}
				else
				{
					// One specific error string gets a warning; every other load error is logged
					// as an error and includes its text.
					if (error == ResourceStringTable.GetString(214685))
					{
						NorreVik.MainLog.WriteEntryWithId($"{ResourceStringTable.GetString(214954)}{label}{ResourceStringTable.GetString(214668)}", EventLogEntryType.Warning, 1068);
					}
					else
					{
						NorreVik.MainLog.WriteEntryWithId($"{ResourceStringTable.GetString(214954)}{label}{ResourceStringTable.GetString(214640)}{error}", EventLogEntryType.Error, 1069);
					}
				}
			}
			catch (Exception ex)
			{
				NorreVik.MainLog.WriteEntryWithId($"{ResourceStringTable.GetString(214954)}{label}{ResourceStringTable.GetString(214607)}{ex.Message}", EventLogEntryType.Error, 1069);
			}
			return entries;
		}

		/// <summary>
		/// Works on a subkey under the user's hive in HKEY_USERS, which must be loaded or the
		/// warning branch runs. The subkey is created if it is absent. One action sets the value to
		/// 0 when it is missing. The other action deletes the value only while it equals 0. Any
		/// non-zero value is left alone.
		/// </summary>
		internal static void RegistryHelper(SessionRequest request, string action)
		{
			try
			{
				using (var reg = Registry.Users.OpenSubKey($@"{request.Host}{ResourceStringTable.GetString(214593)}", true))
				{
					if (reg != null)
					{
						if (reg.OpenSubKey(ResourceStringTable.GetString(214541), true) == null)
							reg.CreateSubKey(ResourceStringTable.GetString(214541));

						if (reg.OpenSubKey(ResourceStringTable.GetString(214541)).GetValue(ResourceStringTable.GetString(214532)) != null)
						{
							// int.Parse throws on a value that isn't numeric, and the outer catch
							// logs it as an error.
							if (int.Parse(reg.OpenSubKey(ResourceStringTable.GetString(214541)).GetValue(ResourceStringTable.GetString(214532)).ToString()) == 0)
							{
								if (action == ResourceStringTable.GetString(215542))
								{
									NorreVik.ClientLog.WriteEntryWithId(
										$"{ResourceStringTable.GetString(215539)}{request.User}{ResourceStringTable.GetString(215493)}",
										EventLogEntryType.Information,
										1070
									);
								}

								if (action == ResourceStringTable.GetString(215445))
								{
									reg.OpenSubKey(ResourceStringTable.GetString(214541), true).DeleteValue(ResourceStringTable.GetString(214532), false);
									NorreVik.ClientLog.WriteEntryWithId(
										$"{ResourceStringTable.GetString(215539)}{request.User}{ResourceStringTable.GetString(215443)}",
										EventLogEntryType.Information,
										1071
									);
								}
							}
						}
						else
						{
							if (action == ResourceStringTable.GetString(215542))
							{
								reg.OpenSubKey(ResourceStringTable.GetString(214541), true).SetValue(ResourceStringTable.GetString(214532), 0, RegistryValueKind.DWord);
								NorreVik.ClientLog.WriteEntryWithId($"{ResourceStringTable.GetString(215539)}{request.User}{ResourceStringTable.GetString(215423)}", EventLogEntryType.Information, 1072);
							}
						}
					}
					else
					{
						NorreVik.ClientLog.WriteEntryWithId($"{ResourceStringTable.GetString(215539)}{request.User}{ResourceStringTable.GetString(215402)}", EventLogEntryType.Warning, 1073);
					}
				}
			}
			catch (Exception ex)
			{
				NorreVik.ClientLog.WriteEntryWithId($"{ResourceStringTable.GetString(215336)}{request.User}{ResourceStringTable.GetString(215278)}{ex.Message}", EventLogEntryType.Error, 1074);
			}
		}

		/// <summary>
		/// Keys are lowercased before lookup, so the writer dictionary must use lowercase keys.
		/// Unknown keys and empty input are ignored, and errors are swallowed so logging never
		/// throws.
		/// </summary>
		internal static void WriteLog(string key, string message)
		{
			try
			{
				if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(message))
					return;

				if (LogWriters.TryGetValue(key.ToLower(), out var writer))
				{
					writer.WriteLine(message);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Takes the oldest queued message for the key. If there is none, it uses the fallback
		/// value, then writes the message with a local timestamp. The cached lookup uses the key as
		/// given, but WriteLog lowercases it.
		/// </summary>
		internal static void LogLookupResult(string key)
		{
			try
			{
				if (string.IsNullOrEmpty(key))
					return;

				string message = null;

				if (CachedValues.TryGetValue(key, out var activity))
				{
					message = activity.TakeOldestMessage();
				}

				if (message == null)
				{
					FallbackValues.TryGetValue(key, out message);
				}

				if (message != null)
				{
					WriteLog(key, DateTime.Now.ToString() + ResourceStringTable.GetString(215271) + message);
				}
			}
			catch
			{
			}
		}

		internal static void RefreshPackageRegistry()
		{
			try
			{
				global::NorreVik.AppControlDeployer.RunMaintenance();
			}
			catch (Exception ex)
			{
				NorreVik.MainLog.WriteEntryWithId($"{ResourceStringTable.GetString(234130)}{ex.Message}", EventLogEntryType.Warning, 676);
			}
		}

		internal static void SetEnabledState(bool enabled)
		{
			try
			{
				global::NorreVik.AppControlDeployer.SyncPolicies(enabled, false);
			}
			catch (Exception ex)
			{
				NorreVik.MainLog.WriteEntryWithId($"{ResourceStringTable.GetString(234077)}{ex.Message}", EventLogEntryType.Warning, 677);
			}
		}
	}
}
