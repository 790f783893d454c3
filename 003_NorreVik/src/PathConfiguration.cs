namespace NorreVik
{
	/// <summary>
	/// Holds configuration locations derived from the launcher path.
	/// </summary>
	internal static class PathConfiguration
	{
		internal static void Initialize()
		{
			PathConfiguration.LoadPaths();
		}

		/// <summary>
		/// Must run after LauncherPath is set; every path is recomputed from that one value each
		/// call.
		/// </summary>
		internal static void LoadPaths()
		{
			string text = NorreVik.LauncherPath;
			PathConfiguration.ProgramDataPath = ConfigPaths.GetUserSettingsAssignmentsPath(text);
			PathConfiguration.LogFilePath = ConfigPaths.GetMachineGroupsPath(text);
			PathConfiguration.ConfigPath = ConfigPaths.GetUserSettingsFiltersPath(text);
			PathConfiguration.BackupPath = ConfigPaths.GetPublishingTasksPath(text);
			PathConfiguration.InstallPath = ConfigPaths.GetRoamingRulesPath(text);
			PathConfiguration.TempPath = ConfigPaths.GetUserStateKeyPath(text);
			PathConfiguration.ServiceDirectory = ConfigPaths.GetAppControlPolicyPath(text);
			PathConfiguration.ExecutablePath = ConfigPaths.GetAppMaskRulesPath(text);
			PathConfiguration.CachePath = ConfigPaths.GetUserStatePath(text);
			PathConfiguration.LogDirectory = ConfigPaths.GetPackageOptionsPath(text);
		}

		internal static string ProgramDataPath;

		internal static string LogFilePath;

		internal static string ConfigPath;

		internal static string BackupPath;

		internal static string InstallPath;

		internal static string TempPath;

		internal static string ServiceDirectory;

		internal static string ExecutablePath;

		internal static string CachePath;

		internal static string LogDirectory;

		/// <summary>
		/// SettingsPath, StatePath and WorkingDirectory are not assigned by LoadPaths and stay at
		/// their prior values.
		/// </summary>
		internal static string SettingsPath;

		internal static string StatePath;

		internal static string WorkingDirectory;
	}
}
