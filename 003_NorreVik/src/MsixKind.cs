namespace NorreVik
{
    // Health-check states.
    internal enum MsixHealthState { Broken = 2, Unknown = 1, Ok = 0, Blocked = 3, Installed = 4, NotInstalled = 5, Corrupted = 6, Unhealthy = 7 }
    /// <summary>
    /// Starts as Unknown, so a check that never sets State does not count as healthy.
    /// </summary>
    internal class PackageHealthInfo
    {
        // True when the package is healthy (Ok); every caller reads it that way.
        internal bool NeedsAttention { get { return State == MsixHealthState.Ok; } }
        internal MsixHealthState State = MsixHealthState.Unknown;
        internal string Source = "";
        internal string Detail = "";
    }
}
