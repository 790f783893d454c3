/*
 * Keeps a single owner with up to four key/value pairs in static fields, guarded by one lock.
 * SetCredentials replaces the whole set at once. GetCredential answers only for that owner, and
 * ClearCredentials empties everything.
 */
using System;

namespace NorreVik;

internal static class CredentialStore2
{
	private static readonly object syncRoot = new object();

	private static string ownerName;

	private static string firstKey;

	private static string firstValue;

	private static string secondKey;

	private static string secondValue;

	private static string thirdKey;

	private static string thirdValue;

	private static string fourthKey;

	private static string fourthValue;

	internal static void SetCredentials(string owner, string key1, string value1, string key2, string value2, string key3, string value3, string key4, string value4)
	{
		lock (syncRoot)
		{
			ownerName = owner;
			firstKey = key1;
			firstValue = value1;
			secondKey = key2;
			secondValue = value2;
			thirdKey = key3;
			thirdValue = value3;
			fourthKey = key4;
			fourthValue = value4;
		}
	}

	/// <summary>
	/// Returns null when nothing is stored, when the owner differs, or when no key matches. Owner
	/// and key compare ordinal and case-insensitive. Slots are checked first to fourth, so if keys
	/// repeat the earlier slot wins.
	/// </summary>
	internal static string GetCredential(string owner, string key)
	{
		lock (syncRoot)
		{
			if (ownerName == null || !string.Equals(owner, ownerName, StringComparison.OrdinalIgnoreCase))
			{
				return null;
			}
			if (string.Equals(key, firstKey, StringComparison.OrdinalIgnoreCase))
			{
				return firstValue;
			}
			if (string.Equals(key, secondKey, StringComparison.OrdinalIgnoreCase))
			{
				return secondValue;
			}
			if (string.Equals(key, thirdKey, StringComparison.OrdinalIgnoreCase))
			{
				return thirdValue;
			}
			if (string.Equals(key, fourthKey, StringComparison.OrdinalIgnoreCase))
			{
				return fourthValue;
			}
			return null;
		}
	}

	/// <summary>
	/// Afterwards the ownerName null check makes every lookup return null until SetCredentials runs
	/// again.
	/// </summary>
	internal static void ClearCredentials()
	{
		lock (syncRoot)
		{
			ownerName = null;
			firstKey = null;
			firstValue = null;
			secondKey = null;
			secondValue = null;
			thirdKey = null;
			thirdValue = null;
			fourthKey = null;
			fourthValue = null;
		}
	}
}
