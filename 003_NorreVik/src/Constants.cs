namespace ValnoTixPackages.SharedPackages.Utilities
{
    /// <summary>
    /// The inventory's named texts (element names, log texts and PowerShell queries). Their values
    /// are not part of the tree; the members are added with the inventory work.
    /// </summary>
    internal static class Constants
    {
    }
}
