using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace ValnoTix.Storage
{
    /// <summary>
    /// Provides access to UNC shares and drive-rooted paths through System.IO, with the
    /// same semantics as <see cref="AzureBlobStorageProvider"/>.
    /// </summary>
    public sealed class UncStorageProvider : IStorageProvider
    {
        /// <summary>Shared provider instance used by dispatchers and tasks.</summary>
        public static readonly UncStorageProvider Instance = new UncStorageProvider();

        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public Stream OpenRead(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        public Stream OpenWrite(string path)
        {
            // Like a blob upload, writing creates the parent folder and replaces the old file.
            string directory = Path.GetDirectoryName(path);

            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            return new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        }

        public void Delete(string path)
        {
            // File.Delete does not throw for a missing file, only for a missing folder.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        public void DeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch (IOException)
            {
                // Directory removal is best effort.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        public void Copy(string sourcePath, string destinationPath, bool overwrite)
        {
            if (!overwrite && File.Exists(destinationPath))
            {
                throw new IOException("Destination file already exists: " + destinationPath);
            }

            using (Stream source = OpenRead(sourcePath))
            using (Stream destination = OpenWrite(destinationPath))
            {
                source.CopyTo(destination);
            }
        }

        public IEnumerable<StorageEntry> EnumerateFiles(string path, string searchPattern, bool recursive)
        {
            // The pattern is matched on the leaf name, ignoring case, with the blob provider's rule.
            Regex regex = AzureBlobStorageProvider.CreateSearchPatternRegex(searchPattern);
            SearchOption option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

            foreach (FileInfo file in new DirectoryInfo(path).EnumerateFiles("*", option))
            {
                if (regex != null && !regex.IsMatch(file.Name))
                {
                    continue;
                }

                yield return new StorageEntry
                {
                    FullPath = file.FullName,
                    Name = file.Name,
                    Length = file.Length,
                    LastWriteTimeUtc = file.LastWriteTimeUtc,
                    ETag = null
                };
            }
        }

        public IEnumerable<StorageEntry> EnumerateDirectories(string path)
        {
            foreach (DirectoryInfo directory in new DirectoryInfo(path).EnumerateDirectories())
            {
                yield return new StorageEntry
                {
                    FullPath = directory.FullName,
                    Name = directory.Name,
                    Length = 0,
                    LastWriteTimeUtc = directory.LastWriteTimeUtc,
                    ETag = null
                };
            }
        }
    }
}
