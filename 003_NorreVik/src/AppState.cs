/*
 * Holds process-wide settings in static fields behind plain get/set properties. The static
 * constructor seeds the enabled flag and retry count from ConstantTable, and sets the status text
 * to empty before any other member is used.
 */
namespace NorreVik;

internal static class AppState
{
	private static bool isEnabled;

	private static bool isRunning;

	private static int retryCount;

	private static bool isVerbose;

	internal static string statusText;

	internal static bool IsEnabled
	{
		get
		{
			return isEnabled;
		}
		set
		{
			isEnabled = value;
		}
	}

	internal static bool IsRunning
	{
		get
		{
			return isRunning;
		}
		set
		{
			isRunning = value;
		}
	}

	internal static int RetryCount
	{
		get
		{
			return retryCount;
		}
		set
		{
			retryCount = value;
		}
	}

	internal static bool IsVerbose
	{
		get
		{
			return isVerbose;
		}
		set
		{
			isVerbose = value;
		}
	}

	/// <summary>
	/// isEnabled is true for any nonzero table value. isRunning and isVerbose keep their default of
	/// false.
	/// </summary>
	static AppState()
	{
		isEnabled = ConstantTable.e(5) != 0;
		statusText = "";
		retryCount = ConstantTable.e(60);
	}
}
