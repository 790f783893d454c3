namespace NorreVik
{
    /// <summary>
    /// One MSIX request handed to a package worker: GroupName is the package full name, SessionKey
    /// its name, ComputerName its version, DisplayName the action word; IsEnabled forces the
    /// application to shut down.
    /// </summary>
    internal class ServiceSettings
    {
        internal string LogonName { get; set; }
        internal string DisplayName { get; set; }
        internal string GroupName { get; set; }
        internal string SessionKey { get; set; }
        internal string ComputerName { get; set; }
        internal string ServiceName { get; set; }
        internal string ServiceDescription { get; set; }
        internal string UserName { get; set; }
        internal bool IsEnabled { get; set; }
        internal bool IsDefault { get; set; }
        internal bool IsRetry { get; set; }
    }

    /// <summary>
    /// The failure record of a package request: the package name, the error text and flags.
    /// </summary>
    internal class UserSessionInfo
    {
        internal string AccountName { get; set; }
        internal string SessionId { get; set; }
        internal bool IsActive { get; set; }
        internal bool IsExcluded { get; set; }
    }
}
