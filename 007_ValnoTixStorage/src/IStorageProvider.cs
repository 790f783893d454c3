using System.Collections.Generic;
using System.IO;

namespace ValnoTix.Storage
{
    /// <summary>
    /// File operations shared by every storage back end. Paths are passed exactly as
    /// configured; <see cref="StorageProvider.ForPath(string)"/> picks the implementation.
    /// </summary>
    public interface IStorageProvider
    {
        bool FileExists(string path);

        bool DirectoryExists(string path);

        Stream OpenRead(string path);

        /// <summary>Opens a write stream that replaces any existing file.</summary>
        Stream OpenWrite(string path);

        /// <summary>Deletes the file; a missing file is not an error.</summary>
        void Delete(string path);

        /// <summary>Deletes the directory and everything below it, best effort.</summary>
        void DeleteDirectory(string path);

        void Copy(string sourcePath, string destinationPath, bool overwrite);

        IEnumerable<StorageEntry> EnumerateFiles(string path, string searchPattern, bool recursive);

        IEnumerable<StorageEntry> EnumerateDirectories(string path);
    }
}
