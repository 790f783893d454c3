using System.Collections.Generic;

namespace NorreVik
{
    /// <summary>
    /// One package assignment record: an App-V package (Mode = package id, Path = version id) or an
    /// MSIX package (Notes = full or family name), with the target and filters it applies to.
    /// </summary>
    internal class SessionRecord
    {
        internal string Title { get; set; }
        internal string Status { get; set; }
        internal string Schedule { get; set; }
        internal string Owner { get; set; }
        internal string Category { get; set; }
        internal string Source { get; set; }
        internal string Target { get; set; }
        internal string Mode { get; set; }
        internal string Path { get; set; }
        internal string Location { get; set; }
        internal string Reason { get; set; }
        internal string Detail { get; set; }
        internal string Summary { get; set; }
        internal string Label { get; set; }
        internal string Notes { get; set; }
        internal bool IsRequired { get; set; }
        internal bool IsHidden { get; set; }
        internal bool IsLocked { get; set; }
        internal bool IsFlagged { get; set; }
        internal List<string> Tags { get; set; }
        internal List<string> Members { get; set; }
        internal IEnumerable<string> Includes { get; set; }
        internal IEnumerable<string> Excludes { get; set; }
        internal List<DeploymentStep> EventLogHelper { get; set; }
    }

    /// <summary>
    /// The package records the agent currently knows.
    /// </summary>
    internal static class SessionState
    {
        internal static List<SessionRecord> Records = new List<SessionRecord>();
    }

    /// <summary>
    /// Records waiting to be matched against a user's assignments.
    /// </summary>
    internal static class PendingState
    {
        internal static List<SessionRecord> Queue = new List<SessionRecord>();
    }
}
