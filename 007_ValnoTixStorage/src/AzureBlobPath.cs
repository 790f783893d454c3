using System;

namespace ValnoTix.Storage
{
    /// <summary>
    /// Parsed representation of an azure://account/container/blob/path string.
    /// </summary>
    public struct AzureBlobPath
    {
        /// <summary>The URI scheme prefix.</summary>
        public const string Scheme = "azure://";

        /// <summary>Separator of blob paths.</summary>
        public const char AzureSeparator = '/';

        /// <summary>Separator of UNC and drive paths.</summary>
        public const char FilesystemSeparator = '\\';

        /// <summary>Storage account name (e.g. "mystorageacct").</summary>
        public string Account;

        /// <summary>Blob container name (e.g. "valnotix-config").</summary>
        public string Container;

        /// <summary>Blob path within the container (e.g. "store/packages/Contoso/first-run-welcome/1.0.68.0/package.appv").</summary>
        public string BlobPath;

        /// <summary>Returns true if the path begins with the azure:// scheme.</summary>
        public static bool IsAzurePath(string path)
        {
            return !string.IsNullOrEmpty(path) && path.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Parses an azure:// URI into its component parts.</summary>
        public static AzureBlobPath Parse(string path)
        {
            if (!IsAzurePath(path))
                throw new ArgumentException("Not an azure:// path: " + path, nameof(path));

            string remainder = path.Substring(Scheme.Length);
            remainder = remainder.Replace('\\', '/');

            int first = remainder.IndexOf('/');
            if (first <= 0)
                throw new ArgumentException("azure:// path missing account: " + path, nameof(path));

            string account = remainder.Substring(0, first);
            string rest = remainder.Substring(first + 1);

            int second = rest.IndexOf('/');
            string container;
            string blobPath;

            if (second < 0)
            {
                container = rest;
                blobPath = string.Empty;
            }
            else
            {
                container = rest.Substring(0, second);
                blobPath = rest.Substring(second + 1);
            }

            if (string.IsNullOrEmpty(container))
                throw new ArgumentException("azure:// path missing container: " + path, nameof(path));

            return new AzureBlobPath
            {
                Account = account,
                Container = container,
                BlobPath = blobPath
            };
        }

        /// <summary>Combines a parent blob prefix with a child path, auto-joining with '/'.</summary>
        public static string CombineBlobPath(string parent, string child)
        {
            // Joins with exactly one '/' at the seam: ("a", "/b") and ("a/", "b") both give "a/b".
            // A null or empty side returns the other side unchanged.
            if (string.IsNullOrEmpty(parent))
                return child ?? string.Empty;
            if (string.IsNullOrEmpty(child))
                return parent;
            if (parent.EndsWith("/", StringComparison.Ordinal))
                return parent + child.TrimStart('/');
            return parent + "/" + child.TrimStart('/');
        }

        /// <summary>Returns the canonical azure:// URI form for this parsed path.</summary>
        public string ToUriString()
        {
            // The trailing '/' is left off when BlobPath is empty. For a value from Parse, parsing
            // this string gives back the same fields.
            string result = Scheme + Account + "/" + Container;
            if (!string.IsNullOrEmpty(BlobPath))
                result = result + "/" + BlobPath;
            return result;
        }
    }
}
