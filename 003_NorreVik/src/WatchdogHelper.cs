using System;
using System.Diagnostics;
using System.Threading;
using ValnoTix.Storage;

namespace NorreVik
{
	/// <summary>
	/// Blocks the calling thread until the launcher path is reachable or a timeout passes, logging
	/// each stage; returns true only when the directory was found.
	/// </summary>
	internal static class WatchdogHelper
	{
		internal static bool WaitForPathReady()
		{
			Stopwatch stopwatch = null;
			bool available = false;
			bool result = false;
			int timeoutSeconds;
			// The timeout depends on IsReadyForSync; the loop below compares it against elapsed
			// seconds.
			if (NorreVik.IsReadyForSync)
			{
				timeoutSeconds = ConstantTable.e(52);
			}
			else
			{
				timeoutSeconds = ConstantTable.e(14);
			}
			try
			{
				if (!StorageDiagnostics.TryDirectoryExists(NorreVik.LauncherPath, out string firstError))
				{
					try
					{
						// A second immediate probe runs before the timed wait, so a share that
						// answers on a retry is reported as available without starting the
						// stopwatch.
						if (!StorageDiagnostics.TryDirectoryExists(NorreVik.LauncherPath, out string secondError))
						{
							string reason;
							// Prefer the newest non-empty error; fall back to the first probe's
							// error, then to a generic message if both are null.
							if (string.IsNullOrEmpty(secondError))
							{
								reason = firstError;
								if (reason == null)
								{
									reason = ResourceStringTable.GetString(14803);
								}
							}
							else
							{
								reason = secondError;
							}
							available = false;
							stopwatch = new Stopwatch();
							stopwatch.Start();
							NorreVik.MainLog.WriteEntryWithId(string.Concat(new string[]
							{
								ResourceStringTable.GetString(14593),
								NorreVik.LauncherPath,
								ResourceStringTable.GetString(14571),
								timeoutSeconds.ToString(),
								ResourceStringTable.GetString(14454),
								reason
							}), EventLogEntryType.Warning, ConstantTable.e(258));
							string lastError = reason;
							// The body runs at least once even if the timeout is zero, so there is
							// always one more probe after the warning.
							do
							{
								if (NorreVik.SuppressLogs)
								{
									NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(14430) + NorreVik.LauncherPath, EventLogEntryType.Warning, ConstantTable.e(259));
								}
								if (StorageDiagnostics.TryDirectoryExists(NorreVik.LauncherPath, out string currentError))
								{
									available = true;
								}
								else if (!string.IsNullOrEmpty(currentError))
								{
									// A failed probe with no error text keeps the previous reason
									// instead of blanking it.
									lastError = currentError;
								}
								if (!available)
								{
									// Sleep only after a failure, so success returns without
									// delay.
									Thread.Sleep(ConstantTable.e(8));
								}
								if (available)
								{
									NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(15356) + NorreVik.LauncherPath + ResourceStringTable.GetString(15266), EventLogEntryType.Information, ConstantTable.e(260));
									stopwatch.Stop();
									result = true;
									return result;
								}
							}
							while (!(stopwatch.Elapsed.TotalSeconds > timeoutSeconds));
							stopwatch.Stop();
							result = false;
							string lastReason;
							if (!string.IsNullOrEmpty(lastError))
							{
								lastReason = lastError;
							}
							else
							{
								lastReason = ResourceStringTable.GetString(14803);
							}
							// Console and service runs use a different middle string in the
							// timeout message; exactly one of these two branches logs.
							if (NorreVik.IsConsoleMode)
							{
								NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(15851) + NorreVik.LauncherPath + ResourceStringTable.GetString(15683) + lastReason, EventLogEntryType.Warning, ConstantTable.e(261));
							}
							if (!NorreVik.IsConsoleMode)
							{
								NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(15851) + NorreVik.LauncherPath + ResourceStringTable.GetString(9535) + lastReason, EventLogEntryType.Warning, ConstantTable.e(262));
							}
						}
						else
						{
							NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(15356) + NorreVik.LauncherPath + ResourceStringTable.GetString(9245), EventLogEntryType.Information, ConstantTable.e(263));
							result = true;
						}
					}
					catch (Exception ex)
					{
						NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(10224) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(264));
					}
				}
				else
				{
					NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(15356) + NorreVik.LauncherPath + ResourceStringTable.GetString(9245), EventLogEntryType.Information, ConstantTable.e(265));
					result = true;
				}
			}
			catch (Exception ex2)
			{
				NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(10123) + ex2.Message + ResourceStringTable.GetString(10042) + NorreVik.LauncherPath, EventLogEntryType.Warning, ConstantTable.e(266));
			}
			return result;
		}
	}
}
