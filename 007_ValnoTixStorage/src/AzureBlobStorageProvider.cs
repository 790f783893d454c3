using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;

namespace ValnoTix.Storage
{
    /// <summary>
    /// Provides Azure Blob Storage access using virtual paths.
    ///
    /// Entries are reported with paths of the form:
    ///     azure://account/container/blob/path.txt
    ///
    /// The provider treats blob names as hierarchical paths, even though Azure Blob
    /// Storage stores blobs in a flat container namespace. Directory operations use
    /// prefixes rather than real folders.
    ///
    /// Container clients for each account are resolved through AzureStorageConfig.
    /// </summary>
    public sealed class AzureBlobStorageProvider : IStorageProvider
    {
        /// <summary>Shared provider instance used by dispatchers and tasks.</summary>
        public static readonly AzureBlobStorageProvider Instance = new AzureBlobStorageProvider();

        /// <summary>
        /// Name of the zero-byte marker blob that stands for an otherwise empty
        /// directory. Markers are filtered out of EnumerateFiles so they're invisible
        /// to the rest of the app.
        /// </summary>
        private const string FolderMarkerBlobName = ".valnotix-folder-marker";

        /// <summary>
        /// Returns true when an Azure Blob exists at the path provided.
        /// </summary>
        public bool FileExists(string path)
        {
            AzureBlobPath azurePath = AzureBlobPath.Parse(path);
            BlobContainerClient container = GetContainer(azurePath);
            BlobClient blob = container.GetBlobClient(azurePath.BlobPath);

            return blob.Exists().Value;
        }

        /// <summary>
        /// Returns true when blobs exist under the supplied path prefix.
        /// </summary>
        public bool DirectoryExists(string path)
        {
            AzureBlobPath azurePath = AzureBlobPath.Parse(path);
            BlobContainerClient container = GetContainer(azurePath);

            // A path that names only the container counts as a directory exactly when the
            // container exists.
            if (string.IsNullOrEmpty(azurePath.BlobPath))
            {
                return container.Exists().Value;
            }

            // The trailing slash stops "logs" from matching blobs under "logs2/", so only names
            // under "logs/" count.
            string prefix = azurePath.BlobPath.EndsWith("/", StringComparison.Ordinal)
                ? azurePath.BlobPath
                : azurePath.BlobPath + "/";

            foreach (BlobItem item in container.GetBlobs(
                BlobTraits.None,
                BlobStates.None,
                prefix,
                CancellationToken.None))
            {
                // One listed blob is enough to prove the prefix exists, so the listing stops at
                // its first item. A prefix with no blobs at all, not even a marker, reports false.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Opens a read-only stream on the blob.
        /// </summary>
        public Stream OpenRead(string path)
        {
            AzureBlobPath azurePath = AzureBlobPath.Parse(path);
            BlobContainerClient container = GetContainer(azurePath);
            BlobClient blob = container.GetBlobClient(azurePath.BlobPath);

            return blob.OpenRead();
        }

        /// <summary>
        /// Opens a write stream that overwrites the blob.
        /// </summary>
        public Stream OpenWrite(string path)
        {
            AzureBlobPath azurePath = AzureBlobPath.Parse(path);
            BlobContainerClient container = GetContainer(azurePath);
            BlobClient blob = container.GetBlobClient(azurePath.BlobPath);

            // Passing true replaces any existing blob at this name.
            return blob.OpenWrite(true);
        }

        /// <summary>
        /// Deletes a blob if it exists.
        /// </summary>
        public void Delete(string path)
        {
            AzureBlobPath azurePath = AzureBlobPath.Parse(path);
            BlobContainerClient container = GetContainer(azurePath);
            BlobClient blob = container.GetBlobClient(azurePath.BlobPath);

            // Deleting a blob that does not exist is not an error.
            blob.DeleteIfExists();
        }
        /// <summary>
        /// Deletes all blobs regarded as directories under the supplied path.
        /// </summary>
        /// <remarks>
        /// Blob Storage has no directory objects, so this removes all blobs whose names
        /// start with the directory prefix.
        /// </remarks>
        public void DeleteDirectory(string path)
        {
            AzureBlobPath azurePath = AzureBlobPath.Parse(path);
            BlobContainerClient container = GetContainer(azurePath);

            // An empty blob path leaves the prefix empty, so every blob in the container is listed
            // and deleted.
            string prefix = azurePath.BlobPath;

            if (!string.IsNullOrEmpty(prefix))
            {
                if (!prefix.EndsWith("/", StringComparison.Ordinal))
                {
                    prefix += "/";
                }
            }

            List<string> blobNames = new List<string>();

            // All names are collected before any delete, so the paged listing is finished before
            // blobs under the prefix start to disappear.
            foreach (BlobItem item in container.GetBlobs(
                BlobTraits.None,
                BlobStates.None,
                prefix,
                CancellationToken.None))
            {
                blobNames.Add(item.Name);
            }

            foreach (string blobName in blobNames)
            {
                try
                {
                    // A blob removed by someone else between listing and deletion is simply
                    // skipped by DeleteIfExists.
                    container.GetBlobClient(blobName).DeleteIfExists();
                }
                catch
                {
                    // Continue deleting other blobs; directory removal is best effort.
                }
            }
        }

        /// <summary>
        /// Copies one Azure Blob to another blob.
        /// </summary>
        public void Copy(string sourcePath, string destinationPath, bool overwrite)
        {
            // Without overwrite, an existing destination fails before the source is opened.
            if (!overwrite && FileExists(destinationPath))
            {
                throw new IOException("Destination blob already exists: " + destinationPath);
            }

            // The bytes stream through this process rather than through a server-side copy. The
            // destination is disposed before the source, at the end of the using block.
            using (Stream source = OpenRead(sourcePath))
            using (Stream destination = OpenWrite(destinationPath))
            {
                source.CopyTo(destination);
            }
        }
        /// <summary>
        /// Enumerates blobs below <paramref name="path"/> using an optional wildcard.
        /// </summary>
        public IEnumerable<StorageEntry> EnumerateFiles(
            string path,
            string searchPattern,
            bool recursive)
        {
            // Because this is an iterator, parsing the path and resolving the container wait until
            // the first MoveNext. A bad path therefore throws during enumeration, not at the call.
            AzureBlobPath azurePath = AzureBlobPath.Parse(path);
            BlobContainerClient container = GetContainer(azurePath);

            string prefix = azurePath.BlobPath;

            if (!string.IsNullOrEmpty(prefix))
            {
                if (!prefix.EndsWith("/", StringComparison.Ordinal))
                {
                    prefix += "/";
                }
            }

            Regex regex = CreateSearchPatternRegex(searchPattern);

            if (recursive)
            {
                foreach (BlobItem item in container.GetBlobs(
                    BlobTraits.None,
                    BlobStates.None,
                    prefix,
                    CancellationToken.None))
                {
                    string name = GetName(item.Name);

                    if (string.Equals(name, FolderMarkerBlobName, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // The pattern is tested against the last path segment only, never the full
                    // blob name.
                    if (regex != null && !regex.IsMatch(name))
                    {
                        continue;
                    }

                    yield return CreateEntry(
                        azurePath.Account,
                        azurePath.Container,
                        item);
                }
            }
            else
            {
                foreach (BlobHierarchyItem item in container.GetBlobsByHierarchy(
                    BlobTraits.None,
                    BlobStates.None,
                    "/",
                    prefix,
                    CancellationToken.None))
                {
                    // With "/" as the delimiter the listing also yields virtual subfolders as
                    // prefixes, and only real blobs are reported here.
                    if (!item.IsBlob)
                    {
                        continue;
                    }

                    string name = GetName(item.Blob.Name);

                    if (string.Equals(name, FolderMarkerBlobName, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    if (regex != null && !regex.IsMatch(name))
                    {
                        continue;
                    }

                    yield return CreateEntry(
                        azurePath.Account,
                        azurePath.Container,
                        item.Blob);
                }
            }
        }

        /// <summary>
        /// Enumerates immediate child blob prefixes below <paramref name="path"/>.
        /// </summary>
        public IEnumerable<StorageEntry> EnumerateDirectories(string path)
        {
            AzureBlobPath azurePath = AzureBlobPath.Parse(path);
            BlobContainerClient container = GetContainer(azurePath);

            string prefix = azurePath.BlobPath;

            if (!string.IsNullOrEmpty(prefix))
            {
                if (!prefix.EndsWith("/", StringComparison.Ordinal))
                {
                    prefix += "/";
                }
            }

            foreach (BlobHierarchyItem item in container.GetBlobsByHierarchy(
                BlobTraits.None,
                BlobStates.None,
                "/",
                prefix,
                CancellationToken.None))
            {
                if (!item.IsPrefix)
                {
                    continue;
                }

                string prefixName = item.Prefix;

                if (prefixName == null)
                {
                    prefixName = string.Empty;
                }

                // Hierarchy prefixes end with the delimiter, so it is trimmed before taking the
                // name. For example "a/b/" gives the path "a/b" and the name "b".
                string directoryPath = prefixName.TrimEnd('/');
                string name = GetName(directoryPath);

                // Prefixes carry no blob properties, so size, time and ETag are fixed
                // placeholders.
                yield return new StorageEntry
                {
                    FullPath =
                        "azure://" +
                        azurePath.Account +
                        "/" +
                        azurePath.Container +
                        "/" +
                        directoryPath,

                    Name = name,
                    Length = 0,
                    LastWriteTimeUtc = DateTime.MinValue,
                    ETag = null
                };
            }
        }

        /// <summary>
        /// Returns the blob's entry with its current ETag, or null when the blob does not exist.
        /// </summary>
        public StorageEntry GetInfo(string path)
        {
            AzureBlobPath azurePath = AzureBlobPath.Parse(path);
            BlobClient blob = GetContainer(azurePath).GetBlobClient(azurePath.BlobPath);

            try
            {
                BlobProperties properties = blob.GetProperties().Value;
                return new StorageEntry
                {
                    FullPath = path,
                    Name = GetName(azurePath.BlobPath),
                    Length = properties.ContentLength,
                    LastWriteTimeUtc = properties.LastModified.UtcDateTime,
                    ETag = properties.ETag.ToString()
                };
            }
            catch (RequestFailedException ex) when (ex.Status == 404)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes <paramref name="content"/> only if the blob is still at <paramref name="etag"/>;
        /// a null ETag means the blob must not exist yet. Returns false on a conflict.
        /// </summary>
        public bool TryWriteConditional(string path, byte[] content, string etag)
        {
            AzureBlobPath azurePath = AzureBlobPath.Parse(path);
            BlobClient blob = GetContainer(azurePath).GetBlobClient(azurePath.BlobPath);

            BlobRequestConditions conditions = etag == null
                ? new BlobRequestConditions { IfNoneMatch = ETag.All }
                : new BlobRequestConditions { IfMatch = new ETag(etag) };

            try
            {
                using (MemoryStream stream = new MemoryStream(content, false))
                {
                    blob.Upload(stream, new BlobUploadOptions { Conditions = conditions });
                }

                return true;
            }
            catch (RequestFailedException ex) when (ex.Status == 409 || ex.Status == 412)
            {
                // 409 BlobAlreadyExists answers a create-only write; 412 a stale ETag.
                return false;
            }
        }

        private static BlobContainerClient GetContainer(AzureBlobPath azurePath)
        {
            return AzureStorageConfig.GetContainerClient(
                azurePath.Account,
                azurePath.Container);
        }

        private static StorageEntry CreateEntry(
            string account,
            string container,
            BlobItem item)
        {
            // Missing properties fall back to length 0, DateTime.MinValue and a null ETag, the
            // same placeholders used for directories.
            long length = 0;

            if (item.Properties != null)
            {
                if (item.Properties.ContentLength != null)
                {
                    length = item.Properties.ContentLength.Value;
                }
            }

            DateTime lastWriteTimeUtc = DateTime.MinValue;

            if (item.Properties != null)
            {
                if (item.Properties.LastModified != null)
                {
                    lastWriteTimeUtc = item.Properties.LastModified.Value.UtcDateTime;
                }
            }

            string eTag = null;

            if (item.Properties != null)
            {
                if (item.Properties.ETag != null)
                {
                    eTag = item.Properties.ETag.Value.ToString();
                }
            }

            return new StorageEntry
            {
                FullPath =
                    "azure://" +
                    account +
                    "/" +
                    container +
                    "/" +
                    item.Name,

                Name = GetName(item.Name),
                Length = length,
                LastWriteTimeUtc = lastWriteTimeUtc,
                ETag = eTag
            };
        }

        private static string GetName(string blobName)
        {
            if (string.IsNullOrEmpty(blobName))
            {
                return string.Empty;
            }

            // "a/b/c.txt" yields "c.txt", and a name ending in "/" yields an empty string.
            int index = blobName.LastIndexOf('/');

            if (index >= 0)
            {
                return blobName.Substring(index + 1);
            }

            return blobName;
        }

        internal static Regex CreateSearchPatternRegex(string searchPattern)
        {
            // Returning null means no filtering, and callers treat it as match-all.
            if (string.IsNullOrEmpty(searchPattern) || searchPattern == "*")
            {
                return null;
            }

            // Escaping first means only * and ? take on a wildcard meaning. For example "*.txt"
            // escapes to "\*\.txt" and becomes "^.*\.txt$". A ? matches exactly one character.
            string escaped = Regex.Escape(searchPattern)
                .Replace(@"\*", ".*")
                .Replace(@"\?", ".");

            // The anchors force the whole name to match. Matching ignores case, unlike the ordinal
            // marker check.
            return new Regex(
                "^" + escaped + "$",
                RegexOptions.IgnoreCase);
        }
    }
}
