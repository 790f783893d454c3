/*
 * A data holder for a group's name, SID and Azure id, each defaulting to an empty string rather
 * than null.
 */
namespace NorreVik;

public class ExcludedGroup
{
	private string a = "";

	private string b = "";

	private string c = "";

	public string GroupName
	{
		get
		{
			return a;
		}
		set
		{
			a = value;
		}
	}

	public string GroupSID
	{
		get
		{
			return b;
		}
		set
		{
			b = value;
		}
	}

	public string AzureGroupId
	{
		get
		{
			return c;
		}
		set
		{
			c = value;
		}
	}
}
