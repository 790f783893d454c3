namespace NorreVik
{
    /// <summary>
    /// Names shared with the client SDK set-up.
    /// </summary>
    internal static class ClientSdkManager
    {
        /// <summary>
        /// The search-path variable: its user value is merged with, not replaced by, the machine
        /// value (PathUtils.ApplyPathMount).
        /// </summary>
        internal const string ClientSdkPathMountKey = "Path";
    }
}
