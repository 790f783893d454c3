// Stand-in for the WinRT types Windows.ApplicationModel.Package (with PackageId, PackageVersion,
// PackageStatus, PackageSignatureKind), Windows.Storage.StorageFolder and
// Windows.System.ProcessorArchitecture from the Windows SDK projection (not served here).
// Only the members the agent reads. A Package is a snapshot of what the stand-in PackageManager
// (WindowsManagementDeployment.cs) read from the package's AppxManifest.xml when it was staged.
using System.IO;
using Windows.Management.Deployment;

namespace Windows.System
{
    public enum ProcessorArchitecture
    {
        X86 = 0,
        Arm = 5,
        X64 = 9,
        Neutral = 11,
        Arm64 = 12,
    }
}

namespace Windows.Storage
{
    public sealed class StorageFolder
    {
        internal StorageFolder(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }
}

namespace Windows.ApplicationModel
{
    // The stand-in reads no signature: a package without AppxSignature.p7x is None, one with it is
    // Developer (signed, chain not checked). The other names are there for callers that compare.
    public enum PackageSignatureKind
    {
        None = 0,
        Developer = 1,
        Enterprise = 2,
        Store = 3,
        System = 4,
    }

    // A struct, as in the projection: ToString gives the type name, not the dotted version.
    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }

    public sealed class PackageId
    {
        internal PackageId(PackageRecord record)
        {
            Name = record.Name;
            Publisher = record.Publisher;
            FullName = record.FullName;
            FamilyName = record.FamilyName;
            Architecture = record.Architecture;
            Version = record.Version;
        }

        public string Name { get; }

        public string Publisher { get; }

        public string FullName { get; }

        public string FamilyName { get; }

        public Windows.System.ProcessorArchitecture Architecture { get; }

        public PackageVersion Version { get; }
    }

    public sealed class PackageStatus
    {
        private readonly string fullName;
        private readonly string installPath;

        internal PackageStatus(string fullName, string installPath)
        {
            this.fullName = fullName;
            this.installPath = installPath;
        }

        // OK while the package is still known to the package manager and its folder still holds
        // its manifest.
        public bool VerifyIsOK()
        {
            return PackageStore.Contains(fullName)
                && File.Exists(Path.Combine(installPath, PackageManifest.ManifestFileName));
        }
    }

    public sealed class Package
    {
        internal Package(PackageRecord record)
        {
            Id = new PackageId(record);
            IsFramework = record.IsFramework;
            IsResourcePackage = record.IsResourcePackage;
            IsBundle = false;
            PublisherDisplayName = record.PublisherDisplayName;
            InstalledLocation = new Windows.Storage.StorageFolder(record.InstallPath);
            Status = new PackageStatus(record.FullName, record.InstallPath);
            SignatureKind = record.IsSigned ? PackageSignatureKind.Developer : PackageSignatureKind.None;
        }

        public PackageId Id { get; }

        public bool IsFramework { get; }

        public bool IsResourcePackage { get; }

        // Bundles are not read by the stand-in, so no package is one.
        public bool IsBundle { get; }

        public string PublisherDisplayName { get; }

        public Windows.Storage.StorageFolder InstalledLocation { get; }

        public PackageStatus Status { get; }

        public PackageSignatureKind SignatureKind { get; }
    }
}
