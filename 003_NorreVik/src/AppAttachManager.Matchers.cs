using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Management.Automation;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace NorreVik
{
    internal static partial class AppAttachManager
    {
        private sealed partial class ExcludedNameFilter
        {
            /// <summary>
            /// Checks a record against an exclusion list. A record that already has a matching
            /// package, or whose Detail is null or empty, gets a fixed table result without
            /// consulting ExcludedNames.
            /// </summary>
            internal bool IsExcluded(SessionRecord record)
            {
                if ((!HasMatchingPackage(record) ? 0 : 1) == 0)
                {
                    if ((!string.IsNullOrEmpty(record.Detail) ? 0 : 1) == 0)
                    {
                        return ExcludedNames.Contains(record.Detail);
                    }
                    return ConstantTable.Get(2) != 0;
                }
                return ConstantTable.Get(5) != 0;
            }
        }

        private sealed class MatchingPackageContext
        {
            public SessionRecord Record;
            public Func<RuleEntry, bool> Predicate;
            public MatchingPackageContext()
            {
            }
            internal bool HasMatchingPrefix(ConnectionSettings settings)
            {
                List<RuleEntry> entries = settings.Entries;
                Func<RuleEntry, bool> predicate = Predicate;
                if ((predicate == null ? 0 : 1) == 0)
                {
                    // The predicate delegate is built on first use and cached, so repeated Any
                    // calls over settings.Entries reuse one instance.
                    predicate = Predicate = new Func<RuleEntry, bool>(this.PrefixMatches);
                }
                return Enumerable.Any<RuleEntry>(entries, predicate);
            }
            internal bool PrefixMatches(RuleEntry entry)
            {
                // Checks whether Summary begins with the entry's Label, not whether the two are
                // equal. A null Summary throws here.
                return Record.Summary
                .StartsWith(entry.Label, (StringComparison)ConstantTable.Get(14));
            }
        }

        private sealed class IdentityCapture
        {
            public SessionRequest Target;
            public string Source;
            public IdentityCapture()
            {
            }
            /// <summary>
            /// Host receives the current user's SID string. User prefers the GetUserNameEx name and
            /// falls back to WindowsIdentity.Name when that call fails or returns too short a name.
            /// </summary>
            internal void CaptureIdentity()
            {
                try
                {
                    Target.Host = WindowsIdentity.GetCurrent().User
                    .ToString();
                    StringBuilder nameBuffer = new StringBuilder(ConstantTable.Get(371));
                    // GetUserNameEx takes the buffer size by reference. It is seeded with the
                    // StringBuilder's capacity so the call cannot write past it.
                    uint bufferSize = (uint)nameBuffer.Capacity;
                    if (GetUserNameEx(ConstantTable.Get(9), nameBuffer, ref bufferSize) && nameBuffer.Length > ConstantTable.Get(2))
                    {
                        Target.User = nameBuffer.ToString();
                    }
                    else
                    {
                        Target.User = WindowsIdentity.GetCurrent().Name;
                    }
                }
                catch (Exception ex)
                {
                    int state;
                    if (NorreVik.SuppressLogs)
                    {
                        state = 0;
                    }
                    else
                    {
                        state = 1;
                    }
                    if (state == 0)
                    {
                        NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(140109) + Source + ResourceStringTable.GetString(140678) + ex.Message, (EventLogEntryType)ConstantTable.Get(6), ConstantTable.Get(1118));
                    }
                }
            }
        }

        private sealed class IdentityFallbackCapture
        {
            public SessionRequest Identity;
            public IdentityFallbackCapture()
            {
            }
            /// <summary>
            /// A simpler capture that always uses the SID and WindowsIdentity.Name, without calling
            /// GetUserNameEx.
            /// </summary>
            internal void CaptureIdentityFallback()
            {
                try
                {
                    Identity.Host = WindowsIdentity.GetCurrent().User
                    .ToString();
                    Identity.User = WindowsIdentity.GetCurrent().Name;
                }
                catch (Exception ex)
                {
                    NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(140708) + WindowsIdentity.GetCurrent().Name + ResourceStringTable.GetString(140636) + ex.Message, (EventLogEntryType)ConstantTable.Get(6), ConstantTable.Get(1231));
                }
            }
        }

        private sealed class ItemListMatcher
        {
            public List<ManifestSettings> Items;
            public ItemListMatcher()
            {
            }
            internal bool MatchesAnyItem(SessionRecord record)
            {
                ItemCriteriaMatcher matcher = new ItemCriteriaMatcher();
                matcher.Candidate = record;
                return Items.Any(matcher.MatchesCriteria);
            }
        }

        private sealed class ItemCriteriaMatcher
        {
            public SessionRecord Candidate;
            public ItemCriteriaMatcher()
            {
            }
            /// <summary>
            /// Checks the candidate's lists in order. A tag equal to criteria.Summary, or an
            /// include equal to criteria.Tag, returns the table result at the end. Only when
            /// neither matches are the excludes checked against criteria.Label. A null list counts
            /// as having no match.
            /// </summary>
            internal bool MatchesCriteria(ManifestSettings criteria)
            {
                ItemFieldMatcher matcher = new ItemFieldMatcher();
                matcher.Item = criteria;
                int tagState;
                if (Candidate.Tags != null)
                {
                    tagState = 0;
                }
                else
                {
                    tagState = 1;
                }
                // Any on Tags runs only when Tags is non-null, because the || short-circuits on
                // the null state.
                if (tagState != 0 || (!Candidate.Tags.Any(matcher.NameMatches) ? 0 : 1) == 0)
                {
                    int includeState;
                    if (Candidate.Includes != null)
                    {
                        includeState = 0;
                    }
                    else
                    {
                        includeState = 1;
                    }
                    if (includeState != 0 || (!Candidate.Includes.Any(matcher.VersionMatches) ? 0 : 1) == 0)
                    {
                        int excludeState;
                        if (Candidate.Excludes != null)
                        {
                            excludeState = 0;
                        }
                        else
                        {
                            excludeState = 1;
                        }
                        if (excludeState == 0)
                        {
                            return Candidate.Excludes.Any(matcher.IdMatches);
                        }
                        // This is reached when Excludes is null, so the result does not depend on
                        // any id comparison.
                        return ConstantTable.Get(2) != 0;
                    }
                }
                return ConstantTable.Get(5) != 0;
            }
        }

        private sealed class ItemFieldMatcher
        {
            public ManifestSettings Item;
            public ItemFieldMatcher()
            {
            }
            internal bool NameMatches(string value)
            {
                return string.Equals(Item.Summary, value, (StringComparison)ConstantTable.Get(14));
            }
            internal bool VersionMatches(string value)
            {
                return string.Equals(Item.Tag, value, (StringComparison)ConstantTable.Get(14));
            }
            internal bool IdMatches(string value)
            {
                return string.Equals(Item.Label, value, (StringComparison)ConstantTable.Get(14));
            }
        }

        private sealed class NameEqualityMatcher
        {
            public string Name;
            public NameEqualityMatcher()
            {
            }
            internal bool MatchesSourceName(ConnectionSettings settings)
            {
                return string.Equals(settings.Host, Name, (StringComparison)ConstantTable.Get(14));
            }
        }

        private sealed class VersionKeyMatcher
        {
            public SessionRecord Reference;
            public VersionKeyMatcher()
            {
            }
            internal bool MatchesVersionKey(SessionRecord record)
            {
                return string.Equals(record.Path, Reference.Path, (StringComparison)ConstantTable.Get(14));
            }
            internal bool MatchesPathKey(SessionRecord record)
            {
                return string.Equals(record.Notes, Reference.Notes, (StringComparison)ConstantTable.Get(14));
            }
        }

        private sealed class PackageLoader
        {
            public List<Item> Packages;
            public PackageLoader()
            {
            }
            /// <summary>
            /// Appends to Packages and never clears it, so calling this twice duplicates entries.
            /// The list must be set before the call.
            /// </summary>
            internal void LoadPackages()
            {
                int logState;
                if (NorreVik.SuppressLogs)
                {
                    logState = 0;
                }
                else
                {
                    logState = 1;
                }
                if (logState == 0)
                {
                    NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(140322) + WindowsIdentity.GetCurrent().Name, (EventLogEntryType)ConstantTable.Get(6), ConstantTable.Get(1232));
                }
                // One runspace serves both queries. It is disposed in finally even when a query or
                // a member lookup throws.
                PowerShell shell = PowerShell.Create();
                try
                {
                    shell.AddScript(ResourceStringTable.GetString(141180));
                    Collection<PSObject> results = shell.Invoke();
                    // Each query's results are filtered by one member's value, and only matching
                    // objects become Items.
                    if (results.Count > ConstantTable.Get(2))
                    {
                        foreach (PSObject result in results)
                        {
                            // A missing member makes Members[...] null, and the ToString chain
                            // then throws. The catch below stops the whole load, so Packages keeps
                            // only the items added before the failure.
                            if (result.Members[ResourceStringTable.GetString(141162)].Value.ToString() == ResourceStringTable.GetString(140989))
                            {
                                Item item = new Item();
                                item.AppvItemId = result.Members[ResourceStringTable.GetString(140956)].Value.ToString();
                                item.AppvItemVersion = result.Members[ResourceStringTable.GetString(140877)].Value.ToString();
                                item.AppvItemName = result.Members[ResourceStringTable.GetString(135398)].Value.ToString();
                                item.Typeis = ResourceStringTable.GetString(135264);
                                item.AppvItemVersionId = result.Members[ResourceStringTable.GetString(135261)].Value.ToString();
                                item.AppvItemType = ResourceStringTable.GetString(136085);
                                Packages.Add(item);
                            }
                        }
                    }
                    // Without Clear, AddScript would extend the existing pipeline, and Invoke
                    // would run the first script again together with the second.
                    shell.Commands
                    .Clear();
                    shell.AddScript(ResourceStringTable.GetString(136043));
                    Collection<PSObject> moreResults = shell.Invoke();
                    // An empty second result ends the load early. Any items from the first query
                    // are kept.
                    if (moreResults.Count <= ConstantTable.Get(2))
                    {
                        return;
                    }
                    foreach (PSObject result in moreResults)
                    {
                        if (result.Members[ResourceStringTable.GetString(136009)].Value.ToString() == ResourceStringTable.GetString(140989))
                        {
                            Item item = new Item();
                            item.AppvItemType = ResourceStringTable.GetString(135993);
                            // Objects from the second query carry no version, so AppvItemVersion
                            // is set to an empty string rather than left null.
                            item.AppvItemVersion = "";
                            item.AppvItemVersionId = result.Members[ResourceStringTable.GetString(135261)].Value.ToString();
                            item.AppvItemId = result.Members[ResourceStringTable.GetString(135960)].Value.ToString();
                            item.Typeis = ResourceStringTable.GetString(135264);
                            item.AppvItemName = result.Members[ResourceStringTable.GetString(135398)].Value.ToString();
                            Packages.Add(item);
                        }
                    }
                }
                catch (Exception ex)
                {
                    NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(135907) + WindowsIdentity.GetCurrent().Name + ResourceStringTable.GetString(135741) + ex.Message, (EventLogEntryType)ConstantTable.Get(6), ConstantTable.Get(1233));
                }
                finally
                {
                    if (shell != null)
                    {
                        ((IDisposable)shell).Dispose();
                    }
                }
            }
        }

        private sealed class ComponentNameMatcher
        {
            public string ComponentName;
            public ComponentNameMatcher()
            {
            }
            internal bool MatchesComponentName(ConnectionSettings settings)
            {
                return string.Equals(settings.Host, ComponentName, (StringComparison)ConstantTable.Get(14));
            }
        }

        private sealed class ItemPresenceChecker
        {
            public List<Item> Items;
            public ItemPresenceChecker()
            {
            }
            internal bool ContainsItem(SessionRecord record)
            {
                ItemTypeVersionMatcher matcher = new ItemTypeVersionMatcher();
                matcher.Reference = record;
                return Items.Any(matcher.MatchesTypeVersion);
            }
            internal bool ContainsItemType(SessionRecord record)
            {
                ItemTypeVersionIdMatcher matcher = new ItemTypeVersionIdMatcher();
                matcher.Reference = record;
                // The Any result is converted to 0 or 1 and compared with a table constant. The
                // method's meaning therefore depends on that constant, not on Any alone.
                return (Items.Any(matcher.MatchesTypeVersionId) ? 1 : 0) == ConstantTable.Get(2);
            }
        }

        private sealed class PackageRecordMatcher
        {
            public List<SessionRecord> Records;
            public PackageRecordMatcher()
            {
            }
            internal bool HasMatchingRecord(Item item)
            {
                VersionIdMatcher matcher = new VersionIdMatcher();
                matcher.Item = item;
                return Records.Any(matcher.MatchesVersionId);
            }
            internal bool HasRecordFor(Item item)
            {
                InactiveVersionIdMatcher matcher = new InactiveVersionIdMatcher();
                matcher.Item = item;
                return Records.Any(matcher.MatchesInactiveVersion);
            }
        }

        private sealed class VersionGroup
        {
            public Version Version;
            public List<SessionRecord> Records;
            public VersionGroup()
            {
            }
            /// <summary>
            /// Version.Parse throws on a null or malformed Target, and that exception leaves this
            /// predicate uncaught.
            /// </summary>
            internal bool IsVersionDifferent(SessionRecord record)
            {
                return Version.Parse(record.Target) != Version;
            }
            internal bool HasMatchingVersionRecord(SessionRecord record)
            {
                ModuleVersionMatcher matcher = new ModuleVersionMatcher();
                matcher.Reference = record;
                return Records.Any(matcher.MatchesModuleVersion);
            }
        }

        private sealed class ModuleVersionMatcher
        {
            public SessionRecord Reference;
            public ModuleVersionMatcher()
            {
            }
            /// <summary>
            /// Only records whose Title equals one resource string are compared by Path. All other
            /// records get the fixed table result.
            /// </summary>
            internal bool MatchesModuleVersion(SessionRecord record)
            {
                int state;
                if (record.Title == ResourceStringTable.GetString(141191))
                {
                    state = 0;
                }
                else
                {
                    state = 1;
                }
                if (state == 0)
                {
                    return string.Equals(record.Path, Reference.Path, (StringComparison)ConstantTable.Get(14));
                }
                return ConstantTable.Get(2) != 0;
            }
        }

        private sealed class VersionIdMatcher
        {
            public Item Item;
            public VersionIdMatcher()
            {
            }
            internal bool MatchesVersionId(SessionRecord record)
            {
                int state;
                if (record.Title == ResourceStringTable.GetString(140992))
                {
                    state = 0;
                }
                else
                {
                    state = 1;
                }
                if (state == 0)
                {
                    return string.Equals(record.Path, Item.AppvItemVersionId, (StringComparison)ConstantTable.Get(14));
                }
                return ConstantTable.Get(2) != 0;
            }
        }

        private sealed class ActiveVersionIdMatcher
        {
            public Item Item;
            public ActiveVersionIdMatcher()
            {
            }
            /// <summary>
            /// Requires both the Title match and IsHidden before comparing Path with the item's
            /// version id.
            /// </summary>
            internal bool MatchesActiveVersion(SessionRecord record)
            {
                int state;
                if (record.Title == ResourceStringTable.GetString(140986))
                {
                    state = 0;
                }
                else
                {
                    state = 1;
                }
                if (state == 0)
                {
                    int hiddenState;
                    if (record.IsHidden)
                    {
                        hiddenState = 0;
                    }
                    else
                    {
                        hiddenState = 1;
                    }
                    if (hiddenState == 0)
                    {
                        return string.Equals(record.Path, Item.AppvItemVersionId, (StringComparison)ConstantTable.Get(14));
                    }
                }
                return ConstantTable.Get(2) != 0;
            }
        }

        private sealed class InactiveVersionIdMatcher
        {
            public Item Item;
            public InactiveVersionIdMatcher()
            {
            }
            /// <summary>
            /// Like the active matcher, but gated on IsRequired instead of IsHidden.
            /// </summary>
            internal bool MatchesInactiveVersion(SessionRecord record)
            {
                int state;
                if (record.Title == ResourceStringTable.GetString(140967))
                {
                    state = 0;
                }
                else
                {
                    state = 1;
                }
                if (state == 0)
                {
                    int requiredState;
                    if (record.IsRequired)
                    {
                        requiredState = 0;
                    }
                    else
                    {
                        requiredState = 1;
                    }
                    if (requiredState == 0)
                    {
                        return string.Equals(record.Path, Item.AppvItemVersionId, (StringComparison)ConstantTable.Get(14));
                    }
                }
                return ConstantTable.Get(2) != 0;
            }
        }

        private sealed class ItemTypeVersionMatcher
        {
            public SessionRecord Reference;
            public ItemTypeVersionMatcher()
            {
            }
            /// <summary>
            /// Only items whose Typeis equals one resource string are compared. Both load batches
            /// set Typeis to the same value, so whether they match depends on that value.
            /// </summary>
            internal bool MatchesTypeVersion(Item item)
            {
                int state;
                if (item.Typeis == ResourceStringTable.GetString(141315))
                {
                    state = 0;
                }
                else
                {
                    state = 1;
                }
                if (state == 0)
                {
                    return string.Equals(item.AppvItemVersionId, Reference.Path, (StringComparison)ConstantTable.Get(14));
                }
                return ConstantTable.Get(2) != 0;
            }
        }

        private sealed class ItemTypeVersionIdMatcher
        {
            public SessionRecord Reference;
            public ItemTypeVersionIdMatcher()
            {
            }
            internal bool MatchesTypeVersionId(Item item)
            {
                int state;
                if (item.Typeis == ResourceStringTable.GetString(142312))
                {
                    state = 0;
                }
                else
                {
                    state = 1;
                }
                if (state == 0)
                {
                    return string.Equals(item.AppvItemVersionId, Reference.Path, (StringComparison)ConstantTable.Get(14));
                }
                return ConstantTable.Get(2) != 0;
            }
        }

        private sealed class ItemSearchContext
        {
            public Item Item;
            public ItemSearchContext()
            {
            }
            /// <summary>
            /// This has the same shape as MatchesActiveVersion but keys on a different Title
            /// string.
            /// </summary>
            internal bool MatchesPendingVersion(SessionRecord record)
            {
                int state;
                if (record.Title == ResourceStringTable.GetString(142309))
                {
                    state = 0;
                }
                else
                {
                    state = 1;
                }
                if (state == 0)
                {
                    int hiddenState;
                    if (record.IsHidden)
                    {
                        hiddenState = 0;
                    }
                    else
                    {
                        hiddenState = 1;
                    }
                    if (hiddenState == 0)
                    {
                        return string.Equals(record.Path, Item.AppvItemVersionId, (StringComparison)ConstantTable.Get(14));
                    }
                }
                return ConstantTable.Get(2) != 0;
            }
        }

        private sealed class ImpersonatedInvoker
        {
            public PowerShell Shell;
            public Collection<PSObject> Output;
            public ImpersonatedInvoker()
            {
            }
            /// <summary>
            /// Runs the shell exactly once: under the token of process ProcessId when Impersonate
            /// is set, otherwise under the service's own identity. Either way the results land in
            /// Output.
            /// </summary>
            internal void RunImpersonated(ref ImpersonationContext context)
            {
                int state;
                if (context.Impersonate)
                {
                    state = 0;
                }
                else
                {
                    state = 1;
                }
                if (state == 0)
                {
                    // The token belongs to another process. It is released right after the
                    // impersonated call returns, so it is held no longer than the invocation
                    // needs.
                    SafeAccessTokenHandle token = global::NorreVik.Uimp.TokenAccessor.GetProcessToken(context.ProcessId);
                    // RunImpersonated restores the caller's identity when InvokeShell returns.
                    // Anything that must run as the other user has to happen inside InvokeShell.
                    WindowsIdentity.RunImpersonated(token, new Action(this.InvokeShell));
                    token.Close();
                    token.Dispose();
                }
                // This is the non-impersonated path. It is exclusive with the branch above, so
                // Shell is never invoked twice.
                if ((!context.Impersonate ? 0 : 1) == 0)
                {
                    Output = Shell.Invoke();
                }
            }
            /// <summary>
            /// Passed to WindowsIdentity.RunImpersonated as its callback. The name logged here is
            /// the impersonated user's, not the service account's.
            /// </summary>
            internal void InvokeShell()
            {
                int state;
                if (NorreVik.SuppressLogs)
                {
                    state = 0;
                }
                else
                {
                    state = 1;
                }
                if (state == 0)
                {
                    NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(142306) + WindowsIdentity.GetCurrent().Name, (EventLogEntryType)ConstantTable.Get(6), ConstantTable.Get(302));
                }
                Output = Shell.Invoke();
            }
        }

        /// <summary>
        /// Auto layout is allowed because the struct is only passed by reference within managed
        /// code, never to native calls.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct ImpersonationContext
        {
            public bool Impersonate;
            public int ProcessId;
        }
    }
}
