/*
 * Reads and writes a folder's cached group list, either as JSON or as a text file with one group
 * per line. TryLoadCache looks at both files in the folder. It tries the text file first when that
 * file is newer or is the only one, and falls back to the other loader when the first fails.
 * TryWriteJsonCache writes only the JSON form, using the same BuildSettings as the JSON loader.
 * Loaders and the writer report failure through a bool and a message string instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace NorreVik
{
    internal sealed class CacheFile
    {
        /// <summary>
        /// Loading rejects a file whose schemaVersion is above this value and accepts equal or
        /// lower ones unchanged; every write stamps this value.
        /// </summary>
        public const int CurrentSchemaVersion = 1;
        public const string AppFolderName = "ValnoTix";
        public const string AdCacheJsonFileName = "ADGroupCache.json";
        public const string AzureAdCacheJsonFileName = "AzureADGroupCache.json";
        public const string AdCacheTextFileName = "ADGroupCache.txt";
        public const string AzureAdCacheTextFileName = "AzureADGroupCache.txt";
        public const string FileNotFoundMessage = "File not found";

        /// <summary>
        /// Starts at the current version, so a JSON file with no schemaVersion member loads as
        /// version 1.
        /// </summary>
        private int schemaVersion = CurrentSchemaVersion;
        private List<CachedGroup> groups = new List<CachedGroup>();
        /// <summary>
        /// After a text parse this holds the file's last write time; after TryWriteJsonCache it
        /// holds the moment of writing.
        /// </summary>
        private DateTime writtenUtc;
        private bool isAzure;

        [JsonProperty("schemaVersion")]
        public int SchemaVersion { get { return schemaVersion; } set { schemaVersion = value; } }

        [JsonProperty("writtenUtc")]
        public DateTime WrittenUtc { get { return writtenUtc; } set { writtenUtc = value; } }

        [JsonProperty("groups")]
        public List<CachedGroup> Groups { get { return groups; } set { groups = value; } }

        // Internal-only flag; not serialized to JSON.
        [JsonIgnore]
        public bool IsAzure { get { return isAzure; } set { isAzure = value; } }

        /// <summary>
        /// A new settings object is built on each call: output is indented, null members are left
        /// out (a group with no name is written without a name member), unknown JSON members are
        /// ignored on load, and dates use ISO form as UTC.
        /// </summary>
        private static JsonSerializerSettings BuildSettings()
        {
            return new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            };
        }

        /// <summary>
        /// A machine-wide folder under the common application data path; it is not created here,
        /// though TryWriteJsonCache creates a missing folder when it writes.
        /// </summary>
        public static string GetCacheDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AppFolderName);
        }

        public static string GetJsonFileName(bool isActiveDirectory)
        {
            return isActiveDirectory ? ResourceStringTable.GetString(36319) : ResourceStringTable.GetString(35389);
        }

        public static string GetTextFileName(bool isActiveDirectory)
        {
            return isActiveDirectory ? ResourceStringTable.GetString(36205) : ResourceStringTable.GetString(36297);
        }

        public static bool TryLoadJsonCache(string path, out CacheFile state, out string warn)
        {
            // Checks run in order (empty path, missing file, read or parse error, null root,
            // too-new version), and state is set only on success.
            state = null;
            warn = null;
            if (string.IsNullOrEmpty(path))
            {
                warn = "path empty";
                return false;
            }
            if (!File.Exists(path))
            {
                warn = "File not found";
                return false;
            }
            try
            {
                string json;
                // Opening with ReadWrite and Delete sharing lets the file be read while another
                // handle has it open for writing or is replacing it.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs, Encoding.UTF8))
                {
                    json = sr.ReadToEnd();
                }
                CacheFile loaded = JsonConvert.DeserializeObject<CacheFile>(json, BuildSettings());
                // Deserializing an empty file, or one holding only the JSON literal null, gives a
                // null root rather than an exception.
                if (loaded == null)
                {
                    warn = "JSON root object was null.";
                    return false;
                }
                // With CurrentSchemaVersion 1, a file stating 2 is refused with a warning, while 0
                // or 1 loads.
                if (loaded.schemaVersion > CurrentSchemaVersion)
                {
                    warn = "schemaVersion " + loaded.schemaVersion + " unsupported; supported " + CurrentSchemaVersion + ResourceStringTable.GetString(78251);
                    return false;
                }
                if (loaded.Groups == null)
                {
                    loaded.Groups = new List<CachedGroup>();
                }
                state = loaded;
                return true;
            }
            catch (Exception ex)
            {
                warn = "Deserialize failed: " + ex.GetType().Name + " — " + ex.Message;
                return false;
            }
        }

        // Lines in "name,sid" form are read for Active Directory; every other line is taken as an id.
        public static bool TryParseTextCache(string path, bool isActiveDirectory, out CacheFile state, out string warn)
        {
            state = null;
            warn = null;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                warn = "File not found";
                return false;
            }
            try
            {
                // The text format carries no timestamp, so the file's last write time becomes
                // WrittenUtc.
                var cache = new CacheFile { WrittenUtc = File.GetLastWriteTimeUtc(path), IsAzure = true };
                string[] lines;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs, Encoding.UTF8))
                {
                    string raw = sr.ReadToEnd();
                    // "\r\n" is listed first so a Windows line ending is taken as one separator
                    // instead of leaving a carriage return behind.
                    lines = raw.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                }
                foreach (string line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    string trimmed = line.Trim();
                    if (isActiveDirectory)
                    {
                        // The last comma separates name from SID, so a name may contain commas:
                        // "Sales, North,S-1-5-32-544" gives name "Sales, North" and SID
                        // "S-1-5-32-544". A line with no comma or ending in a comma is skipped,
                        // while ",S-1-5-32-544" is kept with an empty name.
                        int comma = trimmed.LastIndexOf(',');
                        if (comma < 0 || comma == trimmed.Length - 1) continue;
                        cache.Groups.Add(new CachedGroup { Name = trimmed.Substring(0, comma).Trim(), Sid = trimmed.Substring(comma + 1).Trim() });
                    }
                    else
                    {
                        // The whole trimmed line becomes the id, with no format check.
                        cache.Groups.Add(new CachedGroup { Id = trimmed });
                    }
                }
                state = cache;
                return true;
            }
            catch (Exception ex)
            {
                warn = "Read .txt failed: " + ex.GetType().Name + " — " + ex.Message;
                return false;
            }
        }

        // The .txt file is consulted first when it is newer than the .json file or when the .json file is missing.
        public static bool TryLoadCache(string folderPath, bool isActiveDirectory, out CacheFile loaded, out string warn)
        {
            // When the preferred file fails and the other loads, warn is cleared. When both fail,
            // warn keeps the preferred loader's message and the fallback's message is dropped.
            loaded = null;
            warn = null;
            if (string.IsNullOrEmpty(folderPath))
            {
                warn = "folderPath empty";
                return false;
            }
            string jsonPath = Path.Combine(folderPath, GetJsonFileName(isActiveDirectory));
            bool jsonExists = File.Exists(jsonPath);
            string txtPath = Path.Combine(folderPath, GetTextFileName(isActiveDirectory));
            bool txtExists = File.Exists(txtPath);

            if (!jsonExists && !txtExists)
            {
                warn = ResourceStringTable.GetString(81156);
                return false;
            }

            bool preferTxt = false;
            if (jsonExists && txtExists)
            {
                // If reading either timestamp throws, JSON is preferred. Equal timestamps also
                // favour JSON, since only a strictly newer text file wins.
                try { preferTxt = File.GetLastWriteTimeUtc(txtPath) > File.GetLastWriteTimeUtc(jsonPath); }
                catch { preferTxt = false; }
            }
            else if (txtExists)
            {
                preferTxt = true;
            }

            if (preferTxt)
            {
                if (TryParseTextCache(txtPath, isActiveDirectory, out loaded, out warn)) return true;
                if (jsonExists)
                {
                    string jsonWarn;
                    if (TryLoadJsonCache(jsonPath, out loaded, out jsonWarn)) { warn = null; return true; }
                }
                return false;
            }

            if (TryLoadJsonCache(jsonPath, out loaded, out warn)) return true;
            if (txtExists)
            {
                string txtWarn;
                if (TryParseTextCache(txtPath, isActiveDirectory, out loaded, out txtWarn)) { warn = null; return true; }
            }
            return false;
        }

        /// <summary>
        /// Writes the cache as the JSON that TryLoadJsonCache reads, stamped with the current schema
        /// version and UTC time: first to "~" + the file name in the same folder, then moved over the file, so a
        /// reader never sees a half-written cache. Returns false with a reason in error instead of
        /// throwing.
        /// </summary>
        public static bool TryWriteJsonCache(string fileName, CacheFile cache, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(fileName))
            {
                error = "path empty";
                return false;
            }
            try
            {
                string directory = Path.GetDirectoryName(fileName);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // GetDirectoryName gives null for a root path, hence the empty fallback. For
                // C:\Data\cache.json the temporary file is C:\Data\~cache.json, in the same folder
                // so File.Replace works within one volume.
                string tempPath = Path.Combine(directory ?? "", "~" + Path.GetFileName(fileName));
                // These stamps change the caller's object before anything is written, so they stay
                // changed even when the write fails.
                cache.SchemaVersion = CurrentSchemaVersion;
                cache.WrittenUtc = DateTime.UtcNow;
                File.WriteAllText(tempPath, JsonConvert.SerializeObject(cache, BuildSettings()), new UTF8Encoding(false));
                // File.Replace needs an existing destination and File.Move needs an absent one,
                // hence the branch; the null backup argument means no copy of the old file is
                // kept.
                if (File.Exists(fileName))
                {
                    File.Replace(tempPath, fileName, null);
                }
                else
                {
                    File.Move(tempPath, fileName);
                }
                return true;
            }
            catch (Exception ex)
            {
                error = "Write failed: " + ex.GetType().Name + " — " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns true only when a file existed and was deleted; an empty path, a missing file and
        /// any exception all give false alike.
        /// </summary>
        public static bool TryDeleteCacheFile(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    File.Delete(path);
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }
    }
}
