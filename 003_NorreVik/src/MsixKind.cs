namespace NorreVik
{
    // Health-check states.
    internal enum MsixHealthState { Broken = 2, Unknown = 1, Ok = 0, Blocked = 3, Installed = 4, NotInstalled = 5, Corrupted = 6, Unhealthy = 7 }
    /// <summary>
    /// Starts as Unknown, so a check that never sets State still counts as needing attention.
    /// </summary>
    internal class PackageHealthInfo
    {
        // True when the state is Unknown or Broken.
        internal bool NeedsAttention { get { return State == MsixHealthState.Broken || State == MsixHealthState.Unknown; } }
        internal MsixHealthState State = MsixHealthState.Unknown;
        internal string Source = "";
        internal string Detail = "";
    }
}
