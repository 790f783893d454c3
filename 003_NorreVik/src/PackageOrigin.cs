namespace NorreVik
{
    /// <summary>
    /// Where a runtime package came from: Missing (the default) when it could not be had, Existing
    /// when it was already there, Installed when this run staged it.
    /// </summary>
    internal enum PackageOrigin
    {
        Missing,
        Existing,
        Installed
    }

    /// <summary>
    /// TimedOut must stay 1: callers test the numeric value.
    /// </summary>
    internal enum WaitResult
    {
        Completed,
        TimedOut
    }
}
