using System;
using System.Linq;

namespace NorreVik
{
    internal static partial class AppAttachManager
    {
        /// <summary>
        /// The lambdas of this class that capture nothing, in one shared instance. Record
        /// kinds and statuses are the table values that SyncAppvItems (.8) and ProcessAppvItem (.3)
        /// use; every ordering key is the record's Label.
        /// </summary>
        private sealed class DelegateCache
        {
            internal static readonly DelegateCache Instance = new DelegateCache();

            /// <summary>
            /// A record has a listed entry when its Summary begins with a label of the shared lists.
            /// </summary>
            internal bool HasAnyListedEntry(SessionRecord record)
            {
                return HasMatchingPackage(record);
            }

            internal bool HasAnyListedEntryTwo(SessionRecord record)
            {
                return HasMatchingPackage(record);
            }

            /// <summary>
            /// Store-signed packages are not the agent's; every other signature kind is listed.
            /// </summary>
            internal bool IsNotStoreSigned(Windows.ApplicationModel.Package package)
            {
                return package.SignatureKind != Windows.ApplicationModel.PackageSignatureKind.Store;
            }

            /// <summary>
            /// Records to publish: the add status that ProcessAppvItem acts on.
            /// </summary>
            internal bool HasStatusOther(SessionRecord record)
            {
                return record.Status == ResourceStringTable.GetString(168582);
            }

            /// <summary>
            /// Records to unpublish: the remove status that ProcessAppvItem acts on.
            /// </summary>
            internal bool HasStatusThird(SessionRecord record)
            {
                return record.Status == ResourceStringTable.GetString(171427);
            }

            /// <summary>
            /// Groups the versions of one package by its display name (Source).
            /// </summary>
            internal string GetDisplayValue(SessionRecord record)
            {
                return record.Source;
            }

            /// <summary>
            /// Version.Parse throws on a null or malformed Target, as in VersionGroup.
            /// </summary>
            internal Version ParseAgVersion(SessionRecord record)
            {
                return Version.Parse(record.Target);
            }

            internal bool IsItemNamed(Item item)
            {
                return !string.IsNullOrEmpty(item.AppvItemName);
            }

            /// <summary>
            /// True when a record still waiting in the pending queue has the package's version id
            /// as its Path, so the package is still assigned somewhere.
            /// </summary>
            internal bool ContainsItemTarget(Item item)
            {
                return PendingState.Queue.Any(record => string.Equals(record.Path, item.AppvItemVersionId, StringComparison.OrdinalIgnoreCase));
            }

            internal bool ContainsItemMatch(Item item)
            {
                return PendingState.Queue.Any(record => string.Equals(record.Path, item.AppvItemVersionId, StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>
            /// The kinds are the two Schedule values SyncAppvItems gives the records it creates.
            /// </summary>
            internal bool IsEnabledKind(SessionRecord record)
            {
                return record.Schedule == ResourceStringTable.GetString(258825);
            }

            internal bool IsEnabledKindTwo(SessionRecord record)
            {
                return record.Schedule == ResourceStringTable.GetString(258802);
            }

            internal bool IsKindThree(SessionRecord record)
            {
                return record.Schedule == ResourceStringTable.GetString(258825);
            }

            internal bool IsKindFour(SessionRecord record)
            {
                return record.Schedule == ResourceStringTable.GetString(258802);
            }

            internal string GetWeight(SessionRecord record)
            {
                return record.Label;
            }

            internal string GetWeightTwo(SessionRecord record)
            {
                return record.Label;
            }

            internal string GetTierValue(SessionRecord record)
            {
                return record.Label;
            }

            internal string GetLevelValue(SessionRecord record)
            {
                return record.Label;
            }

            internal string GetRank(SessionRecord record)
            {
                return record.Label;
            }

            internal string GetLevel(SessionRecord record)
            {
                return record.Label;
            }

            internal string GetTier(SessionRecord record)
            {
                return record.Label;
            }
        }
    }
}
