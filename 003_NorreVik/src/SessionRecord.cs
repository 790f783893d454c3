using System.Collections.Generic;

namespace NorreVik
{
    /// <summary>
    /// One package assignment record: an App-V package (Mode = package id, Path = version id) or an
    /// MSIX package (Notes = full or family name), with the target and filters it applies to.
    /// </summary>
    internal class SessionRecord
    {
        public string Title { get; set; }
        public string Status { get; set; }
        public string Schedule { get; set; }
        public string Owner { get; set; }
        public string Category { get; set; }
        public string Source { get; set; }
        public string Target { get; set; }
        public string Mode { get; set; }
        public string Path { get; set; }
        public string Location { get; set; }
        public string Reason { get; set; }
        public string Detail { get; set; }
        public string Summary { get; set; }
        public string Label { get; set; }
        public string Notes { get; set; }
        public bool IsRequired { get; set; }
        public bool IsHidden { get; set; }
        public bool IsLocked { get; set; }
        public bool IsFlagged { get; set; }
        public List<string> Tags { get; set; }
        public List<string> Members { get; set; }
        public IEnumerable<string> Includes { get; set; }
        public IEnumerable<string> Excludes { get; set; }
        public List<DeploymentStep> EventLogHelper { get; set; }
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
