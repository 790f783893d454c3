namespace NorreVik
{
    internal sealed class ServiceState
    {
        internal bool IsActive;
        internal int RetryCount;
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        internal string Label = "";
    }
}
