using System;
using System.Collections.Generic;
using System.Xml;

namespace NorreVik
{
    internal enum CaptureRuleKind
    {
        Registry,
        Folder,
        File
    }

    /// <summary>
    /// One capture rule of a site. Pattern is the registry key ("[HKEY_CLASSES_ROOT]..." form) or
    /// the path; IsEnabled includes subkeys or subfolders; Value is the exclusion wildcard list.
    /// </summary>
    internal class CaptureRule
    {
        internal Guid Id;
        internal CaptureRuleKind Kind;
        internal string Pattern;
        internal bool IsEnabled;
        internal string Value;
    }

    /// <summary>
    /// A capture site: its rules and the document they were read from.
    /// </summary>
    internal class CaptureSite
    {
        internal Guid Id;
        internal string Name;
        internal bool IsEnabled;
        internal List<CaptureRule> Rules;
        internal XmlDocument Document;
    }

    /// <summary>
    /// The user's profile locations that capture and restore are confined to.
    /// </summary>
    internal class Endpoints
    {
        internal string SecondaryAddress;
    }
}
