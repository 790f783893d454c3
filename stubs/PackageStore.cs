// Part of the stand-in for Windows.Management.Deployment (see WindowsManagementDeployment.cs): what
// the stand-in PackageManager knows, kept in memory for this process only. A package is read from
// the AppxManifest.xml at or inside the package location it is given: a folder holding
// AppxManifest.xml, that file itself, or a .msix/.appx (zip) holding it. A zip is unpacked, when it
// is staged, into a folder of this process under the temp folder; a folder is used where it is.
// Its identity (Name, Publisher, Version, ProcessorArchitecture, ResourceId) gives the full name
// Name_Version_architecture_ResourceId_PublisherId and the family name Name_PublisherId.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Xml.Linq;
using Windows.ApplicationModel;
using Windows.System;

namespace Windows.Management.Deployment
{
    internal sealed class PackageDependencyInfo
    {
        internal string Name;
        internal string Publisher;
        internal Version MinVersion;
    }

    internal sealed class PackageRecord
    {
        internal string Name;
        internal string Publisher;
        internal string ResourceId;
        internal string PublisherId;
        internal PackageVersion Version;
        internal ProcessorArchitecture Architecture;
        internal string FullName;
        internal string FamilyName;
        internal string PublisherDisplayName;
        internal bool IsFramework;
        internal bool IsResourcePackage;
        internal bool IsSigned;
        internal string ArchivePath;
        internal string InstallPath;
        internal List<PackageDependencyInfo> Dependencies = new List<PackageDependencyInfo>();
        internal HashSet<string> Users = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal Version SystemVersion
        {
            get { return new Version(Version.Major, Version.Minor, Version.Build, Version.Revision); }
        }
    }

    // An error of a deployment call, carrying the HRESULT it reports through ErrorCode.
    internal sealed class DeploymentException : Exception
    {
        // The HRESULT the agent reads as "a dependency could not be resolved".
        internal const int DependencyResolutionFailed = unchecked((int)0x80073CF3);

        internal DeploymentException(string message, int hresult)
            : base(message)
        {
            HResult = hresult;
        }
    }

    internal static class PackageManifest
    {
        internal const string ManifestFileName = "AppxManifest.xml";
        private const string SignatureFileName = "AppxSignature.p7x";
        private const string PublisherIdAlphabet = "0123456789abcdefghjkmnpqrstvwxyz";

        internal static PackageRecord Read(Uri packageUri)
        {
            if (packageUri == null || !packageUri.IsFile)
            {
                throw new NotSupportedException("Only local package locations can be read: " + packageUri);
            }
            string path = packageUri.LocalPath;
            if (File.Exists(path) && string.Equals(Path.GetFileName(path), ManifestFileName, StringComparison.OrdinalIgnoreCase))
            {
                path = Path.GetDirectoryName(path);
            }

            if (Directory.Exists(path))
            {
                string manifestPath = Path.Combine(path, ManifestFileName);
                if (!File.Exists(manifestPath))
                {
                    throw new FileNotFoundException("The package folder holds no " + ManifestFileName + ".", manifestPath);
                }
                PackageRecord record = Parse(XDocument.Load(manifestPath));
                record.IsSigned = File.Exists(Path.Combine(path, SignatureFileName));
                record.InstallPath = path;
                return record;
            }

            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The package was not found.", path);
            }
            using (ZipArchive archive = ZipFile.OpenRead(path))
            {
                ZipArchiveEntry manifestEntry = FindEntry(archive, ManifestFileName);
                if (manifestEntry == null)
                {
                    throw new InvalidDataException("The package holds no " + ManifestFileName + ": " + path);
                }
                PackageRecord record;
                using (Stream stream = manifestEntry.Open())
                {
                    record = Parse(XDocument.Load(stream));
                }
                record.IsSigned = FindEntry(archive, SignatureFileName) != null;
                record.ArchivePath = path;
                return record;
            }
        }

        // Unpacks a zip package into the given folder; entry names in such packages are
        // percent-encoded.
        internal static void Extract(string archivePath, string folder)
        {
            string root = Path.GetFullPath(folder);
            Directory.CreateDirectory(root);
            using (ZipArchive archive = ZipFile.OpenRead(archivePath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string relative = Uri.UnescapeDataString(entry.FullName).Replace('/', Path.DirectorySeparatorChar);
                    string target = Path.GetFullPath(Path.Combine(root, relative));
                    if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal))
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, true);
                }
            }
        }

        private static ZipArchiveEntry FindEntry(ZipArchive archive, string name)
        {
            return archive.Entries.FirstOrDefault(e => string.Equals(e.FullName, name, StringComparison.OrdinalIgnoreCase));
        }

        private static PackageRecord Parse(XDocument document)
        {
            XElement root = document.Root;
            if (root == null || root.Name.LocalName != "Package")
            {
                throw new InvalidDataException("The manifest is not a package manifest.");
            }
            XElement identity = Child(root, "Identity");
            if (identity == null)
            {
                throw new InvalidDataException("The manifest has no Identity.");
            }
            string name = (string)identity.Attribute("Name");
            string publisher = (string)identity.Attribute("Publisher");
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(publisher)
                || !global::System.Version.TryParse((string)identity.Attribute("Version"), out Version version))
            {
                throw new InvalidDataException("The manifest Identity needs Name, Publisher and Version.");
            }

            var record = new PackageRecord();
            record.Name = name;
            record.Publisher = publisher;
            record.ResourceId = (string)identity.Attribute("ResourceId") ?? string.Empty;
            record.Version = new PackageVersion
            {
                Major = (ushort)version.Major,
                Minor = (ushort)version.Minor,
                Build = (ushort)Math.Max(version.Build, 0),
                Revision = (ushort)Math.Max(version.Revision, 0),
            };
            record.Architecture = ParseArchitecture((string)identity.Attribute("ProcessorArchitecture"));
            record.PublisherId = PublisherId(publisher);
            record.FamilyName = name + "_" + record.PublisherId;
            record.FullName = string.Join("_", name, record.SystemVersion.ToString(),
                record.Architecture.ToString().ToLowerInvariant(), record.ResourceId, record.PublisherId);

            XElement properties = Child(root, "Properties");
            record.PublisherDisplayName = (string)Child(properties, "PublisherDisplayName") ?? string.Empty;
            record.IsFramework = IsTrue(Child(properties, "Framework"));
            record.IsResourcePackage = IsTrue(Child(properties, "ResourcePackage"));

            foreach (XElement dependency in root.Descendants().Where(e => e.Name.LocalName == "PackageDependency"))
            {
                global::System.Version.TryParse((string)dependency.Attribute("MinVersion"), out Version minVersion);
                record.Dependencies.Add(new PackageDependencyInfo
                {
                    Name = (string)dependency.Attribute("Name"),
                    Publisher = (string)dependency.Attribute("Publisher"),
                    MinVersion = minVersion ?? new Version(0, 0, 0, 0),
                });
            }
            return record;
        }

        private static XElement Child(XElement parent, string localName)
        {
            return parent?.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
        }

        private static bool IsTrue(XElement element)
        {
            return element != null && string.Equals(element.Value.Trim(), "true", StringComparison.OrdinalIgnoreCase);
        }

        private static ProcessorArchitecture ParseArchitecture(string value)
        {
            switch ((value ?? string.Empty).ToLowerInvariant())
            {
                case "x86":
                    return ProcessorArchitecture.X86;
                case "x64":
                    return ProcessorArchitecture.X64;
                case "arm":
                    return ProcessorArchitecture.Arm;
                case "arm64":
                    return ProcessorArchitecture.Arm64;
                default:
                    return ProcessorArchitecture.Neutral;
            }
        }

        // The publisher ID: the first 8 bytes of the SHA-256 of the publisher (UTF-16LE), written
        // as 13 characters of 5 bits each (the last padded with a zero bit).
        private static string PublisherId(string publisher)
        {
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
            {
                hash = sha.ComputeHash(Encoding.Unicode.GetBytes(publisher));
            }
            ulong bits = 0;
            for (int i = 0; i < 8; i++)
            {
                bits = (bits << 8) | hash[i];
            }
            var text = new StringBuilder(13);
            for (int i = 0; i < 13; i++)
            {
                int shift = 59 - 5 * i;
                int index = shift >= 0 ? (int)((bits >> shift) & 0x1F) : (int)((bits << 1) & 0x1F);
                text.Append(PublisherIdAlphabet[index]);
            }
            return text.ToString();
        }
    }

    internal static class PackageStore
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, PackageRecord> Packages =
            new Dictionary<string, PackageRecord>(StringComparer.OrdinalIgnoreCase);

        private static readonly string UnpackRoot = Path.Combine(Path.GetTempPath(),
            "PackageManagerStandIn", Process.GetCurrentProcess().Id.ToString());

        internal static bool Contains(string fullName)
        {
            lock (Sync)
            {
                return fullName != null && Packages.ContainsKey(fullName);
            }
        }

        internal static Package Find(string fullName)
        {
            lock (Sync)
            {
                return fullName != null && Packages.TryGetValue(fullName, out PackageRecord record) ? new Package(record) : null;
            }
        }

        internal static List<Package> FindAll(Func<PackageRecord, bool> filter)
        {
            lock (Sync)
            {
                return Packages.Values.Where(filter).Select(record => new Package(record)).ToList();
            }
        }

        internal static List<string> UsersOf(string fullName)
        {
            lock (Sync)
            {
                return fullName != null && Packages.TryGetValue(fullName, out PackageRecord record)
                    ? record.Users.ToList()
                    : new List<string>();
            }
        }

        // Staging a package already staged changes nothing.
        internal static void Stage(PackageRecord record)
        {
            lock (Sync)
            {
                if (Packages.ContainsKey(record.FullName))
                {
                    return;
                }
                CheckDependencies(record);
                if (record.ArchivePath != null)
                {
                    record.InstallPath = Path.Combine(UnpackRoot, record.FullName);
                    PackageManifest.Extract(record.ArchivePath, record.InstallPath);
                }
                Packages.Add(record.FullName, record);
            }
        }

        internal static void Register(string fullName, string user)
        {
            lock (Sync)
            {
                PackageRecord record = Get(fullName);
                CheckDependencies(record);
                record.Users.Add(user);
            }
        }

        // Removes the package for the user (or for all users); once no user has it, it is gone from
        // the machine, and a folder this process unpacked it into is deleted.
        internal static void Remove(string fullName, string user, bool allUsers)
        {
            lock (Sync)
            {
                PackageRecord record = Get(fullName);
                if (allUsers)
                {
                    record.Users.Clear();
                }
                else if (!record.Users.Remove(user) && record.Users.Count > 0)
                {
                    throw new InvalidOperationException("The package " + fullName + " is not installed for the user " + user + ".");
                }
                if (record.Users.Count > 0)
                {
                    return;
                }
                Packages.Remove(record.FullName);
                if (record.ArchivePath != null && Directory.Exists(record.InstallPath))
                {
                    try
                    {
                        Directory.Delete(record.InstallPath, true);
                        if (!Directory.EnumerateFileSystemEntries(UnpackRoot).Any())
                        {
                            Directory.Delete(UnpackRoot);
                        }
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }

        private static PackageRecord Get(string fullName)
        {
            if (fullName == null || !Packages.TryGetValue(fullName, out PackageRecord record))
            {
                throw new ArgumentException("The package " + fullName + " is not installed.");
            }
            return record;
        }

        // Each PackageDependency needs a package of that name and publisher, at least its
        // MinVersion, of the same or neutral architecture.
        private static void CheckDependencies(PackageRecord record)
        {
            foreach (PackageDependencyInfo dependency in record.Dependencies)
            {
                bool found = Packages.Values.Any(candidate =>
                    string.Equals(candidate.Name, dependency.Name, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(candidate.Publisher, dependency.Publisher, StringComparison.OrdinalIgnoreCase)
                    && candidate.SystemVersion >= dependency.MinVersion
                    && (candidate.Architecture == record.Architecture
                        || candidate.Architecture == ProcessorArchitecture.Neutral
                        || record.Architecture == ProcessorArchitecture.Neutral));
                if (!found)
                {
                    throw new DeploymentException("The dependency " + dependency.Name + " (" + dependency.MinVersion
                        + " or later) of " + record.FullName + " is not installed.", DeploymentException.DependencyResolutionFailed);
                }
            }
        }
    }

    // The account the stand-in registers packages for: the user running this process, by SID where
    // the host gives one, else by the Unix-user SID form S-1-22-1-uid, else by name.
    internal static class HostUser
    {
        private static readonly Lazy<string> Sid = new Lazy<string>(FindSecurityId);

        internal static string SecurityId
        {
            get { return Sid.Value; }
        }

        private static string FindSecurityId()
        {
            try
            {
                SecurityIdentifier sid = WindowsIdentity.GetCurrent().User;
                if (sid != null)
                {
                    return sid.Value;
                }
            }
            catch
            {
            }
            try
            {
                foreach (string line in File.ReadLines("/proc/self/status"))
                {
                    if (line.StartsWith("Uid:", StringComparison.Ordinal))
                    {
                        string uid = line.Substring(4).Trim().Split('\t', ' ')[0];
                        return "S-1-22-1-" + uid;
                    }
                }
            }
            catch
            {
            }
            return Environment.UserName;
        }
    }
}
