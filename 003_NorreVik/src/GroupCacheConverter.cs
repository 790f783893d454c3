/*
 * Maps between ManifestSettings records and CachedGroup entries: Label carries the SID, Identity
 * the name, and Tag the id. The mapping is not symmetric, because a name that is empty or equal to
 * one resource-table value is cached as null, and on the way back a missing name becomes another
 * resource-table value.
 */
using System;
using System.Collections.Generic;

namespace NorreVik
{
    internal static class GroupCacheConverter
    {
        internal const string SkippedNameMarker = "GroupNameSkippedOnlyUseSID";

        // Entries are deduplicated by SID (case-insensitive); entries without a SID are skipped.
        internal static List<CachedGroup> ConvertToCacheGroups(List<ManifestSettings> records)
        {
            var result = new List<CachedGroup>();
            if (records == null) return result;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ManifestSettings record in records)
            {
                if (record == null) continue;
                if (string.IsNullOrWhiteSpace(record.Label)) continue;
                if (record.Label == ResourceStringTable.GetString(64333)) continue;
                // HashSet.Add returns false for a repeat, so the first record per SID wins: labels
                // "S-1-5-32-544" then "s-1-5-32-544" give one entry carrying the first record's
                // name.
                if (seen.Add(record.Label))
                {
                    string name = (!string.IsNullOrEmpty(record.Identity) && record.Identity != ResourceStringTable.GetString(64319)) ? record.Identity : null;
                    result.Add(new CachedGroup { Name = name, Sid = record.Label });
                }
            }
            return result;
        }

        internal static List<ManifestSettings> ConvertToGroupRecords(CacheFile cache, bool isActiveDirectory)
        {
            var result = new List<ManifestSettings>();
            if (cache == null || cache.Groups == null) return result;
            foreach (CachedGroup group in cache.Groups)
            {
                if (group == null) continue;
                // Entries of the other kind are dropped: AD mode keeps only entries with a SID,
                // and the other mode keeps only entries with an id, trimmed into Tag.
                if (isActiveDirectory)
                {
                    if (!string.IsNullOrWhiteSpace(group.Sid))
                    {
                        result.Add(new ManifestSettings { Identity = string.IsNullOrEmpty(group.Name) ? ResourceStringTable.GetString(64189) : group.Name, Label = group.Sid });
                    }
                }
                else if (!string.IsNullOrWhiteSpace(group.Id))
                {
                    result.Add(new ManifestSettings { Tag = group.Id.Trim() });
                }
            }
            return result;
        }
    }
}
