/*
 * Loads a cached list of groups from a folder, stored either as indented JSON with a schema
 * version or as an older line-based text file, and can delete cache files. LoadGroupCache builds
 * both file paths from the name constants and compares their last-write times. It then calls
 * ReadTextCache or ReadJsonCache first and falls back to the other file when that read fails. Both
 * readers report success as a bool and pass the cache and an error message back through out
 * parameters instead of throwing. Caches read from text are flagged IsLegacyFormat, a flag that
 * stays out of the JSON.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Timers;
using System.Web;

namespace NorreVik
{
    /// <summary>
    /// Group cache file with JSON and legacy text support
    /// </summary>
    internal sealed class GroupCacheFile
    {
        /// <summary>
        /// ReadJsonCache rejects any file whose schemaVersion is above this value; equal or lower
        /// versions are accepted unchanged.
        /// </summary>
        public const int CurrentSchemaVersion = 1;
        public const string AppFolderName = "ValnoTix";
        public const string JsonFileName = "ADGroupCache.json";
        public const string AzureJsonFileName = "AzureADGroupCache.json";
        public const string TextFileName = "ADGroupCache.txt";
        public const string AzureTextFileName = "AzureADGroupCache.txt";
        public const string FileNotFoundMessage = "File not found";

        /// <summary>
        /// The initializer means a JSON file with no schemaVersion member deserializes as version 1
        /// and passes the version check.
        /// </summary>
        [JsonProperty("schemaVersion")]
        public int SchemaVersion { get; set; } = CurrentSchemaVersion;

        /// <summary>
        /// For JSON this comes from writtenUtc, read as UTC; if the member is missing it stays
        /// default(DateTime). For text files it is the file's last-write time.
        /// </summary>
        [JsonProperty("writtenUtc")]
        public DateTime WrittenUtc { get; set; }

        [JsonProperty("groups")]
        public List<GroupEntry> Groups { get; set; } = new List<GroupEntry>();

        /// <summary>
        /// Only ReadTextCache sets this; JsonIgnore keeps it out of the JSON, so a cache loaded
        /// from JSON always reports false.
        /// </summary>
        [JsonIgnore]
        public bool IsLegacyFormat { get; set; }

        /// <summary>
        /// MissingMemberHandling.Ignore lets unknown JSON members pass without error, and
        /// DateTimeZoneHandling.Utc makes writtenUtc come back as UTC. Formatting and
        /// NullValueHandling matter only when producing JSON.
        /// </summary>
        private static JsonSerializerSettings CreateSettings()
        {
            return new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateTimeZoneHandling = DateTimeZoneHandling.Utc
            };
        }

        public static string GetDefaultCachePath()
        {
            // Joins the machine-wide application data folder with AppFolderName; nothing here
            // creates that folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AppFolderName);
        }

        public static string GetCacheFileName(bool isAzureGroups)
        {
            return isAzureGroups ? AzureJsonFileName : JsonFileName;
        }

        public static string GetLegacyCacheFileName(bool isAzureGroups)
        {
            return isAzureGroups ? AzureTextFileName : TextFileName;
        }

        /// <summary>
        /// Tries to deserialize a group cache from a JSON file.
        /// </summary>
        public static bool ReadJsonCache(string filePath, out GroupCacheFile cache, out string error)
        {
            cache = null;
            error = null;

            if (string.IsNullOrEmpty(filePath))
            {
                error = "File path is null or empty";
                return false;
            }

            // The message text equals FileNotFoundMessage.
            if (!File.Exists(filePath))
            {
                error = "File not found";
                return false;
            }

            try
            {
                string jsonContent;
                // FileShare.ReadWrite lets the read go ahead while another handle has the file
                // open for writing.
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs, Encoding.UTF8))
                {
                    jsonContent = sr.ReadToEnd();
                }

                // Json.NET returns null rather than throwing for empty or whitespace-only content,
                // such as a zero-byte file, hence the null check below.
                var deserialized = JsonConvert.DeserializeObject<GroupCacheFile>(jsonContent, CreateSettings());

                if (deserialized == null)
                {
                    error = "Cache file is empty or not valid JSON";
                    return false;
                }

                // Example: schemaVersion 2 fails with "Unsupported schema version 2; supported ≤
                // 1", while 0 or a negative value passes.
                if (deserialized.SchemaVersion > CurrentSchemaVersion)
                {
                    error = string.Format("Unsupported schema version {0}; supported ≤ {1}", 
                        deserialized.SchemaVersion, CurrentSchemaVersion);
                    return false;
                }

                // Ensure Groups is never null
                if (deserialized.Groups == null)
                {
                    deserialized.Groups = new List<GroupEntry>();
                }

                cache = deserialized;
                return true;
            }
            catch (Exception ex)
            {
                // Catches I/O errors as well as JSON parse errors; the message combines the
                // exception type name and its text.
                error = string.Format("Failed to load cache: {0} - {1}", 
                    ex.GetType().Name, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Tries to parse a legacy text format file.
        /// </summary>
        public static bool ReadTextCache(string filePath, bool isAzureGroups, out GroupCacheFile cache, out string error)
        {
            cache = null;
            error = null;

            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                error = "Legacy file not found";
                return false;
            }

            try
            {
                // The text format holds no timestamp, so the file's own last-write time stands in
                // as WrittenUtc.
                var legacyCache = new GroupCacheFile
                {
                    WrittenUtc = File.GetLastWriteTimeUtc(filePath),
                    IsLegacyFormat = true
                };

                string[] lines;
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs, Encoding.UTF8))
                {
                    // Splitting on "\r\n" before "\n" handles both line endings. A stray trailing
                    // "\r" is removed by the Trim below, and the empty entries that None keeps are
                    // skipped.
                    lines = sr.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                }

                foreach (string rawLine in lines)
                {
                    if (string.IsNullOrWhiteSpace(rawLine))
                        continue;

                    string line = rawLine.Trim();

                    if (isAzureGroups)
                    {
                        // AzureADGroupCache.txt: format "Name;Sid"
                        int separatorIdx = line.LastIndexOf(';');

                        // LastIndexOf lets names contain semicolons: "A;B;X1" gives Name "A;B" and
                        // Sid "X1". Lines with no semicolon, or ending in one, are dropped, while
                        // ";X1" is kept with an empty Name.
                        if (separatorIdx < 0)
                            continue;

                        if (separatorIdx == line.Length - 1)
                            continue;

                        legacyCache.Groups.Add(new GroupEntry
                        {
                            Name = line.Substring(0, separatorIdx).Trim(),
                            Sid = line.Substring(separatorIdx + 1).Trim()
                        });
                    }
                    else
                    {
                        // The whole trimmed line becomes Id, leaving Name and Sid null; duplicate
                        // lines are not merged.
                        legacyCache.Groups.Add(new GroupEntry { Id = line });
                    }
                }

                cache = legacyCache;
                return true;
            }
            catch (Exception ex)
            {
                error = string.Format("Failed to parse legacy file: {0} - {1}", 
                    ex.GetType().Name, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Loads the cache, preferring the legacy text file when it is newer than the JSON file or the only one present.
        /// </summary>
        public static bool LoadGroupCache(string folderPath, bool isAzureGroups, out GroupCacheFile cache, out string error)
        {
            cache = null;
            error = null;

            if (string.IsNullOrEmpty(folderPath))
            {
                error = "Folder path is null or empty";
                return false;
            }

            // "v2" is the JSON file, and "legacy" is the text file.
            string v2FilePath = Path.Combine(folderPath, GetCacheFileName(isAzureGroups));
            bool v2Exists = File.Exists(v2FilePath);

            string legacyFilePath = Path.Combine(folderPath, GetLegacyCacheFileName(isAzureGroups));
            bool legacyExists = File.Exists(legacyFilePath);

            if (!v2Exists && !legacyExists)
            {
                error = "No cache file found (neither v2 nor legacy)";
                return false;
            }

            // Check if .txt is newer than .json
            bool txtNewer = false;
            // The text file wins only when it is strictly newer, so equal timestamps favour JSON.
            // If reading either timestamp throws, JSON is preferred.
            if (v2Exists && legacyExists)
            {
                try
                {
                    DateTime txtTime = File.GetLastWriteTimeUtc(legacyFilePath);
                    DateTime jsonTime = File.GetLastWriteTimeUtc(v2FilePath);
                    txtNewer = txtTime > jsonTime;
                }
                catch
                {
                    txtNewer = false;
                }
            }
            else if (legacyExists)
            {
                // With only the text file present, the text branch is taken directly.
                txtNewer = true;
            }

            if (txtNewer)
            {
                // If this fails and the JSON fallback also fails, error keeps the text reader's
                // message and the JSON error is discarded.
                if (ReadTextCache(legacyFilePath, isAzureGroups, out cache, out error))
                    return true;

                if (v2Exists)
                {
                    string jsonError;
                    if (ReadJsonCache(v2FilePath, out cache, out jsonError))
                    {
                        error = null;
                        return true;
                    }
                }

                return false;
            }

            // Reached when JSON is newer or equally new. A successful fallback clears error; a
            // failed one leaves the JSON reader's message in error.
            if (ReadJsonCache(v2FilePath, out cache, out error))
                return true;

            if (legacyExists)
            {
                string legacyError;
                if (ReadTextCache(legacyFilePath, isAzureGroups, out cache, out legacyError))
                {
                    error = null;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true only when an existing file was deleted. A missing file, an empty path or
        /// any exception (locked file, no access) yields false without throwing.
        /// </summary>
        public static bool TryDeleteFile(string filePath)
        {
            try
            {
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    File.Delete(filePath);
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }
    }

    /// <summary>
    /// Entry in the group cache.
    /// </summary>
    internal sealed class GroupEntry
    {
        /// <summary>
        /// JSON entries may carry any of these three members; the text reader fills either Name and
        /// Sid (Azure) or Id alone.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("sid")]
        public string Sid { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }
    }
}
