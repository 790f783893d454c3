using System;

namespace ValnoTix.Storage
{
   /// <summary>
   /// Path helpers that operate uniformly on UNC paths and Azure Storage
   /// paths. Mirrors the most-used subset of <see cref="System.IO.Path"/> so
   /// that LOBs which need to build/split paths do not have to branch
   /// between <c>System.IO.Path.Combine</c> and the Azure path format.
   /// </summary>
   public static class StoragePath
   {
      /// <summary>
      /// Joins <paramref name="root"/> with zero or more subsequent path
      /// segments using the separator appropriate for the path's provider.
      /// Tolerates an empty <paramref name="segments"/> array (returns
      /// <paramref name="root"/> without trailing separators) and trims
      /// stray separators around segments.
      /// </summary>
      public static string Combine(string root, params string[] segments)
      {
         if (string.IsNullOrEmpty(root))
         {
            throw new ArgumentException("Root path cannot be null or empty", "root");
         }

         // The provider is decided from root alone; every segment's separators are rewritten to
         // that provider's separator, whatever the caller used.
         bool isAzure = AzureBlobPath.IsAzurePath(root);
         char separator = isAzure ? AzureBlobPath.AzureSeparator : AzureBlobPath.FilesystemSeparator;

         // A root made only of separators trims to empty, so the result then starts with a
         // separator.
         string result = TrimTrailingSeparators(root);
         if (segments == null) { return result; }

         for (int i = 0; i < segments.Length; i++)
         {
            string segment = segments[i];
            // Empty segments, and segments of nothing but separators, are skipped so no doubled
            // separators appear. For root R and segments "", "x", "y", the result is R, separator,
            // x, separator, y.
            if (string.IsNullOrEmpty(segment)) { continue; }
            string trimmed = segment.Trim(AzureBlobPath.FilesystemSeparator, AzureBlobPath.AzureSeparator);
            if (trimmed.Length == 0) { continue; }

            string normalisedSegment = isAzure
               ? trimmed.Replace(AzureBlobPath.FilesystemSeparator, AzureBlobPath.AzureSeparator)
               : trimmed.Replace(AzureBlobPath.AzureSeparator, AzureBlobPath.FilesystemSeparator);

            result = result + separator + normalisedSegment;
         }

         return result;
      }

      /// <summary>
      /// Returns the directory portion of a path for both UNC and Azure
      /// path forms. Returns <c>null</c> for a null or empty path and the
      /// path unchanged when it holds no separator to split at.
      /// </summary>
      public static string GetDirectoryName(string path)
      {
         if (string.IsNullOrEmpty(path)) { return null; }

         int minIndex = 0;
         if (AzureBlobPath.IsAzurePath(path))
         {
            // Don't chop into the Azure path prefix.
            minIndex = AzureBlobPath.Scheme.Length;
         }

         int lastSep = -1;
         for (int i = path.Length - 1; i >= minIndex; --i)
         {
            char c = path[i];
            if (c == AzureBlobPath.FilesystemSeparator
             || c == AzureBlobPath.AzureSeparator)
            {
               lastSep = i;
               break;
            }
         }

         // Unlike System.IO.Path.GetDirectoryName, a bare name is returned as is, not as an empty
         // string.
         if (lastSep < 0) { return path; }
         return path.Substring(0, lastSep);
      }

      /// <summary>
      /// Determines whether <paramref name="path"/> is an absolute path.
      /// Azure paths are always absolute; otherwise a path is absolute when
      /// it starts with two separators (UNC) or with a drive root.
      /// </summary>
      public static bool IsFullPath(string path)
      {
         if (string.IsNullOrEmpty(path)) { return false; }

         if (AzureBlobPath.IsAzurePath(path))
         {
            return true;
         }

         // UNC absolute paths start with two separators.
         if (path.Length >= 2
          && path[0] == AzureBlobPath.FilesystemSeparator
          && path[1] == AzureBlobPath.FilesystemSeparator)
         {
            return true;
         }

         // Drive-rooted paths, e.g. `C:\` or `C:/`.
         if (path.Length >= 3 && path[1] == ':')
         {
            char c = path[2];
            return c == AzureBlobPath.FilesystemSeparator || c == AzureBlobPath.AzureSeparator;
         }
         return false;
      }

      /// <summary>
      /// Returns the path made relative against <paramref name="root"/>.
      /// The comparison is case-insensitive and treats either separator
      /// as equal.
      /// </summary>
      /// <returns>
      /// <c>true</c> when <paramref name="path"/> starts with
      /// <paramref name="root"/>; <paramref name="relative"/> contains the
      /// remainder with leading separators stripped.
      /// </returns>
      public static bool TryMakeRelative(string root, string path, out string relative)
      {
         relative = null;
         if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(path)) { return false; }

         string normalisedRoot = TrimTrailingSeparators(root);
         // The path must be strictly longer than the trimmed root; a path equal to root is not
         // relative to it.
         if (path.Length <= normalisedRoot.Length) { return false; }

         for (int i = 0; i < normalisedRoot.Length; i++)
         {
            char a = char.ToLowerInvariant(normalisedRoot[i]);
            char b = char.ToLowerInvariant(path[i]);

            bool aIsSep = (a == AzureBlobPath.FilesystemSeparator || a == AzureBlobPath.AzureSeparator);
            bool bIsSep = (b == AzureBlobPath.FilesystemSeparator || b == AzureBlobPath.AzureSeparator);

            if (aIsSep != bIsSep) { return false; }
            if (!aIsSep)
            {
               if (a != b) { return false; }
            }
            // Both are separators — accept (mixed-slash input).
         }

         // A separator is required right after the root, so a root ending in "app" does not match
         // a path continuing "apples".
         char next = path[normalisedRoot.Length];
         if (next != AzureBlobPath.FilesystemSeparator && next != AzureBlobPath.AzureSeparator)
         {
            return false;
         }

         string remainder = path.Substring(normalisedRoot.Length).TrimStart(
            AzureBlobPath.FilesystemSeparator,
            AzureBlobPath.AzureSeparator);

         // A path consisting of root plus only separators leaves nothing, and returns false.
         if (remainder.Length == 0) { return false; }
         relative = remainder;
         return true;
      }

      private static string TrimTrailingSeparators(string value)
      {
         int end = value.Length;
         while (end > 0)
         {
            char c = value[end - 1];
            if (c != AzureBlobPath.FilesystemSeparator && c != AzureBlobPath.AzureSeparator) { break; }
            end--;
         }
         return (end == value.Length) ? value : value.Substring(0, end);
      }
   }
}
