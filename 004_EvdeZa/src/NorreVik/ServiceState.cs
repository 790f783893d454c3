/*
 * Mutable holder of a written flag, a collapsed count and a string value that starts empty.
 */
namespace NorreVik
{
    internal sealed class ServiceState
    {
        internal bool IsWritten;
        internal int CollapsedCount;
        internal string Value = "";
    }
}
