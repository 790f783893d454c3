using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Cassia;
using Newtonsoft.Json;
using ValnoTix.Storage;

namespace NorreVik
{
    /// <summary>
    /// Reads the capture rules of one document. The rules are the document's Rule elements
    /// (anywhere in it), with the attributes Id (GUID), Kind (CaptureRuleKind name), Pattern,
    /// Recurse (true/false) and Exclude (wildcard list); a rule without a valid id or pattern is
    /// left out.
    /// </summary>
    internal static class CaptureRuleLoader
    {
        internal static List<CaptureRule> LoadCaptureRules(XmlDocument document, string name)
        {
            List<CaptureRule> rules = new List<CaptureRule>();
            XmlNodeList nodes = document != null ? document.SelectNodes("//Rule") : null;
            if (nodes == null)
                return rules;
            foreach (XmlElement node in nodes.OfType<XmlElement>())
            {
                Guid id;
                CaptureRuleKind kind;
                string pattern = node.GetAttribute("Pattern");
                if (!Guid.TryParse(node.GetAttribute("Id"), out id) || string.IsNullOrEmpty(pattern) ||
                    !Enum.TryParse(node.GetAttribute("Kind"), true, out kind))
                {
                    NorreVik.ErrorLog.WriteEntryWithId("Capture rule skipped in " + name + ": " + node.OuterXml, System.Diagnostics.EventLogEntryType.Warning, ConstantTable.GetInt32(109));
                    continue;
                }
                rules.Add(new CaptureRule
                {
                    Id = id,
                    Kind = kind,
                    Pattern = pattern,
                    IsEnabled = string.Equals(node.GetAttribute("Recurse"), "true", StringComparison.OrdinalIgnoreCase),
                    Value = node.GetAttribute("Exclude")
                });
            }
            return rules;
        }
    }

    /// <summary>
    /// The capture sites of the local copy of the roaming rules: a Sites element holding Site
    /// elements (Id, Name, Enabled), each holding its rules. Every site keeps its own element as
    /// its document.
    /// </summary>
    internal static class CaptureRegistry
    {
        internal static List<CaptureSite> Sites = new List<CaptureSite>();

        internal static void LoadSites(string path)
        {
            List<CaptureSite> sites = new List<CaptureSite>();
            if (File.Exists(path))
            {
                XmlDocument all = new XmlDocument { XmlResolver = null };
                all.Load(path);
                foreach (XmlElement element in all.SelectNodes("//Site").OfType<XmlElement>())
                {
                    Guid id;
                    if (!Guid.TryParse(element.GetAttribute("Id"), out id))
                        continue;
                    XmlDocument document = new XmlDocument();
                    document.AppendChild(document.ImportNode(element, true));
                    string name = element.GetAttribute("Name");
                    sites.Add(new CaptureSite
                    {
                        Id = id,
                        Name = name,
                        IsEnabled = !string.Equals(element.GetAttribute("Enabled"), "false", StringComparison.OrdinalIgnoreCase),
                        Document = document,
                        Rules = CaptureRuleLoader.LoadCaptureRules(document, name)
                    });
                }
            }
            Sites = sites;
        }
    }

    /// <summary>
    /// Which keys were restored in which logon: one line per key in the user's working folder,
    /// "key|sessionId|loginTicks|outcome"; a later line for the same key replaces the earlier one.
    /// </summary>
    internal static class SessionMarkerStore
    {
        private const string MarkerFileName = "session.markers";
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// The session's logon time from the session list, in UTC ticks; 0 when the list gives
        /// none, and markers then match on the session id alone.
        /// </summary>
        internal static long GetSessionLoginTicks(int sessionId, out DateTime? logonUtc)
        {
            using (ITerminalServer server = new TerminalServicesManager().GetLocalServer())
            {
                server.Open();
                logonUtc = server.GetSession(sessionId)?.LoginTime?.ToUniversalTime();
            }
            return logonUtc?.Ticks ?? 0;
        }

        internal static bool MatchesSession(SessionMarker marker, int sessionId, long loginTicks)
        {
            return marker != null && marker.SessionId == sessionId && marker.LoginTicks == loginTicks;
        }

        internal static void WriteMarker(string host, string key, int sessionId, long loginTicks, UserStateMarkerOutcome outcome)
        {
            lock (SyncRoot)
            {
                Dictionary<string, string[]> markers = Read(host);
                markers[key] = new[] { key, sessionId.ToString(CultureInfo.InvariantCulture), loginTicks.ToString(CultureInfo.InvariantCulture), outcome.ToString() };
                File.WriteAllLines(GetPath(host), markers.Values.Select(m => string.Join("|", m)));
            }
        }

        /// <summary>
        /// The ids (the GUID that ends each key) of the documents restored in this logon.
        /// </summary>
        internal static IEnumerable<Guid> GetMatchingSessionIds(string host, int sessionId, long loginTicks)
        {
            List<Guid> ids = new List<Guid>();
            lock (SyncRoot)
            {
                foreach (string[] marker in Read(host).Values)
                {
                    int markerSession;
                    long markerTicks;
                    Guid id;
                    if (int.TryParse(marker[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out markerSession) &&
                        long.TryParse(marker[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out markerTicks) &&
                        MatchesSession(new SessionMarker { SessionId = markerSession, LoginTicks = markerTicks }, sessionId, loginTicks) &&
                        marker[0].Length >= 36 && Guid.TryParse(marker[0].Substring(marker[0].Length - 36), out id) && !ids.Contains(id))
                        ids.Add(id);
                }
            }
            return ids;
        }

        private static string GetPath(string host)
        {
            return Path.Combine(ServiceFileManager.TempDirectory, host ?? "", MarkerFileName);
        }

        private static Dictionary<string, string[]> Read(string host)
        {
            Dictionary<string, string[]> markers = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            string path = GetPath(host);
            if (!File.Exists(path))
                return markers;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] fields = line.Split('|');
                if (fields.Length == 4)
                    markers[fields[0]] = fields;
            }
            return markers;
        }
    }

    /// <summary>
    /// The archive encryption keys: Key elements (Id GUID, Created date, base64 text of 32 bytes)
    /// in the local copy of the user-state key file. Latest is the one created last.
    /// </summary>
    internal static class CredentialStore
    {
        private static List<KeyValuePair<DateTime, CredentialRecord>> records = new List<KeyValuePair<DateTime, CredentialRecord>>();

        internal static CredentialRecord Latest
        {
            get { return records.OrderByDescending(r => r.Key).Select(r => r.Value).FirstOrDefault(); }
        }

        internal static CredentialRecord Find(Guid id)
        {
            return records.Select(r => r.Value).FirstOrDefault(r => r.Id == id);
        }

        internal static void Load(string path)
        {
            List<KeyValuePair<DateTime, CredentialRecord>> loaded = new List<KeyValuePair<DateTime, CredentialRecord>>();
            if (File.Exists(path))
            {
                XmlDocument document = new XmlDocument { XmlResolver = null };
                document.Load(path);
                foreach (XmlElement element in document.SelectNodes("//Key").OfType<XmlElement>())
                {
                    Guid id;
                    DateTime created;
                    byte[] data;
                    try
                    {
                        data = Convert.FromBase64String(element.InnerText.Trim());
                    }
                    catch (FormatException)
                    {
                        continue;
                    }
                    if (!Guid.TryParse(element.GetAttribute("Id"), out id) || data.Length != 32)
                        continue;
                    if (!DateTime.TryParse(element.GetAttribute("Created"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out created))
                        created = DateTime.MinValue;
                    loaded.Add(new KeyValuePair<DateTime, CredentialRecord>(created, new CredentialRecord { Id = id, Data = data }));
                }
            }
            records = loaded;
        }
    }

    /// <summary>
    /// AES-256-CBC encryption of an archive: key id (16 bytes), IV (16 bytes), cipher text, and an
    /// HMAC-SHA256 over all of it plus the user and the key name, so an archive cannot be passed
    /// off as another user's or another document's.
    /// </summary>
    internal static class FileCopier
    {
        internal static void EncryptFile(string sourcePath, string targetPath, byte[] key, Guid keyId, string host, string name)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                aes.GenerateIV();
                using (FileStream target = new FileStream(targetPath, FileMode.CreateNew, FileAccess.ReadWrite))
                {
                    target.Write(keyId.ToByteArray(), 0, 16);
                    target.Write(aes.IV, 0, 16);
                    using (FileStream source = File.OpenRead(sourcePath))
                    using (CryptoStream crypto = new CryptoStream(new NonClosingStream(target), aes.CreateEncryptor(), CryptoStreamMode.Write))
                        source.CopyTo(crypto);
                    target.Position = 0;
                    byte[] mac = ComputeMac(key, target, target.Length, host, name);
                    target.Position = target.Length;
                    target.Write(mac, 0, mac.Length);
                }
            }
        }

        internal static void DecryptFile(string sourcePath, string targetPath, byte[] key, string host, string name)
        {
            using (FileStream source = File.OpenRead(sourcePath))
            {
                if (source.Length < 64)
                    throw new InvalidDataException("encrypted archive too short");
                byte[] mac = new byte[32];
                source.Position = source.Length - 32;
                ReadExactly(source, mac);
                source.Position = 0;
                byte[] expected = ComputeMac(key, source, source.Length - 32, host, name);
                if (!expected.SequenceEqual(mac))
                    throw new CryptographicException("encrypted archive fails its check");
                byte[] iv = new byte[16];
                source.Position = 16;
                ReadExactly(source, iv);
                using (Aes aes = Aes.Create())
                {
                    aes.Key = key;
                    aes.IV = iv;
                    byte[] cipher = new byte[source.Length - 64];
                    ReadExactly(source, cipher);
                    using (FileStream target = new FileStream(targetPath, FileMode.Create, FileAccess.Write))
                    using (CryptoStream crypto = new CryptoStream(target, aes.CreateDecryptor(), CryptoStreamMode.Write))
                        crypto.Write(cipher, 0, cipher.Length);
                }
            }
        }

        private static byte[] ComputeMac(byte[] key, Stream stream, long length, string host, string name)
        {
            using (HMACSHA256 hmac = new HMACSHA256(key))
            {
                byte[] buffer = new byte[81920];
                long left = length;
                int read;
                while (left > 0 && (read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left))) > 0)
                {
                    hmac.TransformBlock(buffer, 0, read, null, 0);
                    left -= read;
                }
                byte[] context = Encoding.UTF8.GetBytes((host ?? "") + "|" + (name ?? ""));
                hmac.TransformFinalBlock(context, 0, context.Length);
                return hmac.Hash;
            }
        }

        private static void ReadExactly(Stream stream, byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int read = stream.Read(buffer, offset, buffer.Length - offset);
                if (read == 0)
                    throw new EndOfStreamException();
                offset += read;
            }
        }

        /// <summary>
        /// Lets the CryptoStream flush its last block without closing the file under it.
        /// </summary>
        private sealed class NonClosingStream : Stream
        {
            private readonly Stream inner;
            internal NonClosingStream(Stream inner) { this.inner = inner; }
            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { inner.Flush(); }
            public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { inner.Write(buffer, offset, count); }
        }
    }

    /// <summary>
    /// The user's stored state: per user and key a folder "userstate\&lt;user&gt;\&lt;key&gt;" under the
    /// launcher path (UNC, local or Azure) holding the archive and its JSON manifest. Storage
    /// failures surface as ServiceException.
    /// </summary>
    internal static class UserStateStorage
    {
        private const string ArchiveName = "state.zip";
        private const string ManifestName = "manifest.json";

        /// <summary>
        /// Null when no storage location is configured.
        /// </summary>
        internal static string BuildStatePath(string userAccount, string key)
        {
            if (string.IsNullOrEmpty(NorreVik.LauncherPath) || string.IsNullOrEmpty(userAccount) || string.IsNullOrEmpty(key))
                return null;
            return StoragePath.Combine(NorreVik.LauncherPath, ConfigPaths.UserStateFolderName, userAccount.Replace('\\', '_'), key);
        }

        /// <summary>
        /// Writes archive and manifest unless the stored state was captured later than
        /// capturedUtc plus tolerance; then nothing is written and its time is returned.
        /// </summary>
        internal static UserStateWriteResult WriteStateFile(string statePath, string zipPath, string manifestPath, DateTime capturedUtc, TimeSpan tolerance, out DateTime? existingUtc)
        {
            existingUtc = GetStateTimestamp(statePath);
            if (existingUtc.HasValue && existingUtc.Value > capturedUtc + tolerance)
                return UserStateWriteResult.Conflict;
            Run(() =>
            {
                IStorageProvider provider = StorageProvider.ForPath(statePath);
                // The archive goes first: a manifest is only ever stored beside its archive.
                CopyTo(provider, zipPath, StoragePath.Combine(statePath, ArchiveName));
                CopyTo(provider, manifestPath, StoragePath.Combine(statePath, ManifestName));
            });
            return UserStateWriteResult.Written;
        }

        /// <summary>
        /// The capture time of the stored state, or null when none is stored.
        /// </summary>
        internal static DateTime? GetStateTimestamp(string statePath)
        {
            CaptureManifest manifest = null;
            Run(() =>
            {
                string path = StoragePath.Combine(statePath, ManifestName);
                IStorageProvider provider = StorageProvider.ForPath(path);
                if (!provider.FileExists(path))
                    return;
                using (StreamReader reader = new StreamReader(provider.OpenRead(path)))
                    manifest = JsonConvert.DeserializeObject<CaptureManifest>(reader.ReadToEnd());
            });
            return manifest != null ? manifest.CapturedUtc : (DateTime?)null;
        }

        /// <summary>
        /// Copies the stored archive to zipPath and returns the stored manifest, or null when
        /// nothing is stored.
        /// </summary>
        internal static CaptureManifest ReadStateFile(string statePath, string zipPath)
        {
            CaptureManifest manifest = null;
            Run(() =>
            {
                string path = StoragePath.Combine(statePath, ManifestName);
                string archive = StoragePath.Combine(statePath, ArchiveName);
                IStorageProvider provider = StorageProvider.ForPath(path);
                if (!provider.FileExists(path) || !provider.FileExists(archive))
                    return;
                using (StreamReader reader = new StreamReader(provider.OpenRead(path)))
                    manifest = JsonConvert.DeserializeObject<CaptureManifest>(reader.ReadToEnd());
                using (Stream source = provider.OpenRead(archive))
                using (FileStream target = new FileStream(zipPath, FileMode.Create, FileAccess.Write))
                    source.CopyTo(target);
            });
            return manifest;
        }

        internal static string ComputeFileHash(string path, out long size)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                size = stream.Length;
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            }
        }

        internal static void WriteStateToPath(string path, CaptureManifest manifest)
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(manifest, Newtonsoft.Json.Formatting.Indented));
        }

        internal static CaptureManifest ReadStateFromPath(string path)
        {
            return JsonConvert.DeserializeObject<CaptureManifest>(File.ReadAllText(path));
        }

        private static void CopyTo(IStorageProvider provider, string localPath, string storagePath)
        {
            using (FileStream source = File.OpenRead(localPath))
            using (Stream target = provider.OpenWrite(storagePath))
                source.CopyTo(target);
        }

        /// <summary>
        /// I/O and network failures are retryable; access and configuration failures are fatal.
        /// </summary>
        private static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (ServiceException)
            {
                throw;
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new ServiceException(ex.Message, false, true, ex);
            }
            catch (ArgumentException ex)
            {
                throw new ServiceException(ex.Message, false, true, ex);
            }
            catch (JsonException ex)
            {
                throw new ServiceException(ex.Message, false, ex);
            }
            catch (Exception ex)
            {
                throw new ServiceException(ex.Message, true, ex);
            }
        }
    }
}
