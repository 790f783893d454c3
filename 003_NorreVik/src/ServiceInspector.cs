using System;
using System.Diagnostics;
using System.Management;
using System.Management.Automation;
using System.ServiceProcess;

namespace NorreVik
{
	/// <summary>
	/// Checks and repairs start modes of services the agent depends on and records a WMI state
	/// flag.
	/// </summary>
	internal static class ServiceInspector
	{
		static ServiceInspector()
		{
			// The flag starts true, so it stays true until CheckWmiState runs and sees a mismatch,
			// or if that query throws.
			ServiceInspector.WmiCheckPassed = true;
		}

		internal static void CheckWmiState()
		{
			try
			{
				string text = "";
				using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(ResourceStringTable.GetString(14777)))
				{
					using (ManagementObjectCollection.ManagementObjectEnumerator enumerator = managementObjectSearcher.Get().GetEnumerator())
					{
						// Only the last returned object's property is kept; with no results the
						// text stays empty and the check fails.
						while (enumerator.MoveNext())
						{
							// A null property value throws here and lands in the catch, leaving
							// the flag unchanged.
							text = ((ManagementObject)enumerator.Current)[ResourceStringTable.GetString(15092)].ToString();
						}
					}
					if (text == ResourceStringTable.GetString(15086))
					{
						ServiceInspector.WmiCheckPassed = true;
					}
					else
					{
						ServiceInspector.WmiCheckPassed = false;
					}
				}
			}
			catch (Exception ex)
			{
				NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(15061) + ex.Message, EventLogEntryType.Error, ConstantTable.e(267));
			}
		}

		internal static void CheckServiceStartType()
		{
			try
			{
				using (ServiceController serviceController = new ServiceController())
				{
					serviceController.ServiceName = ResourceStringTable.GetString(24758);
					// Start types are compared as enum names, so each string must match
					// ServiceStartMode's spelling exactly.
					string startType = serviceController.StartType.ToString();
					if (startType == ResourceStringTable.GetString(24692))
					{
						NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(24589), EventLogEntryType.Error, ConstantTable.e(268));
					}
					if (startType == ResourceStringTable.GetString(25136))
					{
						NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(25135), EventLogEntryType.Error, ConstantTable.e(210));
					}
					if (startType == ResourceStringTable.GetString(25793))
					{
						NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(25786), EventLogEntryType.Warning, ConstantTable.e(137));
					}
				}
			}
			catch
			{
				if (NorreVik.SuppressLogs)
				{
					NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(26474), EventLogEntryType.Warning, ConstantTable.e(269));
				}
			}
		}

		internal static void RestartServiceViaProcess()
		{
			try
			{
				using (ServiceController serviceController = new ServiceController())
				{
					serviceController.ServiceName = ResourceStringTable.GetString(26296);
					// Acts only on a Disabled service; any other start mode is left alone.
					if (serviceController.StartType == ServiceStartMode.Disabled)
					{
						NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(48307), EventLogEntryType.Information, ConstantTable.e(270));
						ProcessStartInfo startInfo = new ProcessStartInfo
						{
							WindowStyle = ProcessWindowStyle.Hidden,
							FileName = ResourceStringTable.GetString(27285),
							Arguments = string.Format(ResourceStringTable.GetString(48529), ResourceStringTable.GetString(48493), ResourceStringTable.GetString(26296), ResourceStringTable.GetString(48372))
						};
						using (Process process = new Process { StartInfo = startInfo })
						{
							// If the process did not start, return without logging.
							if (!process.Start())
							{
								return;
							}
							// Waits without a timeout, so a hanging child process blocks this
							// call.
							process.WaitForExit();
							if (process.ExitCode != 0)
							{
								NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(48203), EventLogEntryType.Warning, ConstantTable.e(271));
							}
						}
					}
				}
			}
			catch
			{
				if (NorreVik.SuppressLogs)
				{
					NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(49128), EventLogEntryType.Warning, ConstantTable.e(272));
				}
			}
		}

		internal static void RunPowerShellScript()
		{
			// Default used if reading the start type throws; text then stays empty, which makes
			// the comparison below run the script.
			ServiceStartMode serviceStartMode = ServiceStartMode.Automatic;
			string text = "";
			try
			{
				using (ServiceController serviceController = new ServiceController())
				{
					serviceController.ServiceName = ResourceStringTable.GetString(41120);
					serviceStartMode = serviceController.StartType;
					text = serviceStartMode.ToString();
				}
			}
			catch (Exception ex)
			{
				NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(40960) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(273));
			}
			// Any mode other than the expected one, including a failed read, runs the script.
			if (text != ResourceStringTable.GetString(41928))
			{
				NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(41890), EventLogEntryType.Information, ConstantTable.e(32));
				try
				{
					using (PowerShell powerShell = PowerShell.Create())
					{
						powerShell.Commands.AddScript(ResourceStringTable.GetString(42463));
						powerShell.Invoke();
						powerShell.Commands.Clear();
						// HadErrors covers non-terminating errors; each record is logged
						// separately, and terminating ones fall to the catch.
						if (powerShell.HadErrors)
						{
							foreach (ErrorRecord errorRecord in powerShell.Streams.Error)
							{
								NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(42408) + errorRecord.ToString(), EventLogEntryType.Warning, ConstantTable.e(274));
							}
						}
						else
						{
							NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(42371), EventLogEntryType.Information, ConstantTable.e(173));
						}
					}
				}
				catch (Exception ex2)
				{
					NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(42941) + ex2.Message, EventLogEntryType.Warning, ConstantTable.e(275));
				}
				return;
			}
			NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(42896), EventLogEntryType.Information, ConstantTable.e(276));
		}

		internal static bool WmiCheckPassed;
	}
}
