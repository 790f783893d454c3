/*
 * Builds file paths for the configuration XML files. ResolveLocation must run first, because it
 * records in the shared activeLocation field which layout the folder uses. Every Get*Path method
 * then passes a file name from ResourceStringTable and a machine or user scope to BuildPath.
 * BuildPath reads activeLocation to choose a flat or nested path. Locations that start with a
 * particular prefix skip that check and get a concatenated path instead.
 */
using ValnoTix.Storage;

namespace NorreVik;

internal static class ConfigPaths
{
	internal enum StorageLocation
	{
		Local,
		Shared
	}

	internal enum PathScope
	{
		Machine,
		User
	}

	/// <summary>
	/// Shared state that BuildPath reads. It stays at its default of Local until ResolveLocation
	/// assigns it, and each ResolveLocation call overwrites the earlier result.
	/// </summary>
	internal static StorageLocation activeLocation;

	internal const string ConfigFolderName = "Configuration";

	internal const string MachineGroupsFolderName = "Machinegroups";

	internal const string PublishingFolderName = "Publishing";

	internal const string LicenseFileName = "ValnoTix.lic";

	internal const string MachineGroupsFileName = "ValnoTix-MachineGroups.xml";

	internal const string PublishingTasksFileName = "ValnoTix-PublishingTasks.xml";

	internal const string PackageOptionsFileName = "ValnoTix-PackageOptions.xml";

	internal const string UserSettingsAssignmentsFileName = "ValnoTix-UserSettingsAssignments.xml";

	internal const string UserSettingsFiltersFileName = "ValnoTix-UserSettingsFilters.xml";

	internal const string AppControlPolicyAssignmentsFileName = "ValnoTix-AppControlPolicyAssignments.xml";

	internal const string AppMaskRuleAssignmentsFileName = "ValnoTix-AppMaskRuleAssignments.xml";

	internal const string UserStateRoamingRulesFileName = "ValnoTix-UserStateRoamingRules.xml";

	internal const string UserStateKeyFileName = "ValnoTix-UserStateKey.xml";

	internal const string UserStateFolderName = "userstate";

	/// <summary>
	/// Both stores the result in activeLocation and returns it. A null or empty location gives
	/// Local. A prefixed location gives Shared without touching storage.
	/// </summary>
	internal static StorageLocation ResolveLocation(string location)
	{
		if (string.IsNullOrEmpty(location))
		{
			activeLocation = StorageLocation.Local;
			return activeLocation;
		}
		if (IsUserStatePath(location))
		{
			activeLocation = StorageLocation.Shared;
			return activeLocation;
		}
		try
		{
			// Probes for a marker file three folders below the location. If it exists the location
			// uses the nested Shared layout; otherwise it uses the flat Local layout.
			string[] pathSegments = new string[3]
			{
				ResourceStringTable.GetString(14242),
				ResourceStringTable.GetString(8814),
				ResourceStringTable.GetString(8796)
			};
			string path = StoragePath.Combine(location, pathSegments);
			activeLocation = ((!StorageProvider.ForPath(path).FileExists(path)) ? StorageLocation.Local : StorageLocation.Shared);
			return activeLocation;
		}
		catch
		{
			activeLocation = StorageLocation.Local;
			return activeLocation;
		}
	}

	internal static string GetMachineGroupsPath(string location)
	{
		return BuildPath(location, PathScope.Machine, ResourceStringTable.GetString(9563));
	}

	internal static string GetPublishingTasksPath(string location)
	{
		return BuildPath(location, PathScope.Machine, ResourceStringTable.GetString(9263));
	}

	internal static string GetPackageOptionsPath(string location)
	{
		return BuildPath(location, PathScope.Machine, ResourceStringTable.GetString(9229));
	}

	internal static string GetUserSettingsAssignmentsPath(string location)
	{
		return BuildPath(location, PathScope.User, ResourceStringTable.GetString(10149));
	}

	internal static string GetUserSettingsFiltersPath(string location)
	{
		return BuildPath(location, PathScope.User, ResourceStringTable.GetString(10069));
	}

	internal static string GetAppControlPolicyPath(string location)
	{
		return BuildPath(location, PathScope.User, ResourceStringTable.GetString(9997));
	}

	internal static string GetAppMaskRulesPath(string location)
	{
		return BuildPath(location, PathScope.User, ResourceStringTable.GetString(9861));
	}

	internal static string GetRoamingRulesPath(string location)
	{
		return BuildPath(location, PathScope.User, ResourceStringTable.GetString(9831));
	}

	internal static string GetUserStateKeyPath(string location)
	{
		return BuildPath(location, PathScope.User, ResourceStringTable.GetString(9779));
	}

	internal static string GetUserStatePath(string location)
	{
		return BuildPath(location, PathScope.User, ResourceStringTable.GetString(9736));
	}

	/// <summary>
	/// A prefixed location always takes the first branch, whatever activeLocation holds. Otherwise
	/// Shared gives location, a fixed folder, a scope folder, then the file. Local gives location
	/// joined directly with the file.
	/// </summary>
	private static string BuildPath(string location, PathScope scope, string fileName)
	{
		if (IsUserStatePath(location))
		{
			string path = NorreVik.ProductName;
			// The scope picks which NorreVik value forms the middle segment. Machine uses
			// TargetUser and User uses ServerPath.
			string folderName = (scope == PathScope.Machine) ? NorreVik.TargetUser : NorreVik.ServerPath;
			string separator = ResourceStringTable.GetString(10618);
			// The location string itself is not part of this result. The path starts with a fixed
			// resource string followed by ProductName, and the separator comes from the resource
			// table rather than StoragePath.
			return string.Concat(new string[6]
			{
				ResourceStringTable.GetString(10691),
				path,
				separator,
				folderName,
				separator,
				fileName
			});
		}
		if (activeLocation == StorageLocation.Shared)
		{
			string[] pathSegments = new string[3] { ResourceStringTable.GetString(10612), GetScopeFolder(scope), fileName };
			return StoragePath.Combine(location, pathSegments);
		}
		string[] pathSegments2 = new string[1] { fileName };
		return StoragePath.Combine(location, pathSegments2);
	}

	/// <summary>
	/// The folder that separates machine-scoped files from user-scoped files in the Shared layout.
	/// </summary>
	private static string GetScopeFolder(PathScope scope)
	{
		if (scope == PathScope.Machine)
		{
			return ResourceStringTable.GetString(10529);
		}
		return ResourceStringTable.GetString(10542);
	}

	/// <summary>
	/// Null or empty gives false. Otherwise this is a case-insensitive ordinal prefix test, used by
	/// both ResolveLocation and BuildPath.
	/// </summary>
	private static bool IsUserStatePath(string location)
	{
		if (!string.IsNullOrEmpty(location))
		{
			return location.StartsWith(ResourceStringTable.GetString(10519), System.StringComparison.OrdinalIgnoreCase);
		}
		return false;
	}
}
