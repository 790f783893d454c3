using System;

namespace NorreVik
{
    /// <summary>
    /// An App Masking rule's FXR/FXA file pair, with the rule and machine group it came from.
    /// </summary>
    internal class AppMaskItem
    {
        internal string FXRPath { get; set; }
        internal string FXAPath { get; set; }
        internal DateTime LastWriteTimeFXR { get; set; }
        internal DateTime LastWriteTimeFXA { get; set; }
        internal string RuleName { get; set; }
        internal string AssignmentId { get; set; }
        internal string MachineGroupId { get; set; }
        internal string MachineGroupName { get; set; }
    }

    /// <summary>
    /// An App Control policy: its cached and online copies and its hash.
    /// </summary>
    internal class AppControlItem
    {
        internal string CachedPath { get; set; }
        internal string OnlinePath { get; set; }
        internal string Sha256 { get; set; }
        internal string PolicyName { get; set; }
        internal string PolicyType { get; set; }
        internal DateTime? LastWriteTime { get; set; }
    }
}
