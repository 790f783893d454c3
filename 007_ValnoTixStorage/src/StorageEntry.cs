using System;

namespace ValnoTix.Storage
{
   /// <summary>
   /// Provider-agnostic directory entry returned by
   /// <see cref="IStorageProvider.EnumerateFiles"/>.
   /// </summary>
   public sealed class StorageEntry
   {
      /// <summary>
      /// The logical path of the entry.
      /// </summary>
      public string FullPath { get; set; }

      /// <summary>
      /// The leaf name of the entry (file or directory name, no path
      /// separators). Matches the semantics of
      /// <see cref="System.IO.FileSystemInfo.Name"/>.
      /// </summary>
      public string Name { get; set; }

      /// <summary>
      /// Size in bytes.
      /// </summary>
      public long Length { get; set; }

      /// <summary>
      /// Last-modified timestamp in UTC. Matches the semantics of
      /// <see cref="System.IO.FileSystemInfo.LastWriteTimeUtc"/>.
      /// </summary>
      public DateTime LastWriteTimeUtc { get; set; }

      /// <summary>
      /// Opaque version identifier used for conditional reads/writes
      /// (e.g. a blob's HTTP <c>ETag</c>).
      /// </summary>
      public string ETag { get; set; }
   }
}
