/*
 * Builds a string from an app user model ID, an executable and a command, followed by the
 * publisher ID taken from a package full name, and returns null on any failure.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace NorreVik
{
    internal static class PackageNameResolver
    {
        private const uint ERROR_INSUFFICIENT_BUFFER = 122;

        internal static string GetPackageFamilyName(string aumid, string executable, string appcmd, string packagefullname)
        {
            try
            {
                string DisplayName = null;

                uint PackageFamilyNameLength = 0;
                // The first call passes a null buffer so that it returns ERROR_INSUFFICIENT_BUFFER
                // and writes the required length. The second call fills a buffer of that size and
                // returns 0 on success.
                if (PackageFamilyNameFromFullName(packagefullname, ref PackageFamilyNameLength, null) == ERROR_INSUFFICIENT_BUFFER)
                {
                    StringBuilder PackageFamilyName = new StringBuilder((int)PackageFamilyNameLength);
                    if (PackageFamilyNameFromFullName(packagefullname, ref PackageFamilyNameLength, PackageFamilyName) == 0)
                    {
                        DisplayName = PackageFamilyName.ToString();
                    }
                }

                // A family name has the form Name_PublisherId, so index 1 is the publisher ID. The
                // catch turns any failure here into null.
                string PublisherId = DisplayName.ToString().Split('_')[1];

                return aumid + ResourceStringTable.GetString(23288) + executable + ResourceStringTable.GetString(23288) + appcmd + ResourceStringTable.GetString(23290) + PublisherId;
            }
            catch
            {
                return null;
            }
        }

        [DllImport("kernel32.dll", EntryPoint = "PackageFamilyNameFromFullName", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern uint PackageFamilyNameFromFullName(string PackageFullName, ref uint PackageFamilyNameLength, StringBuilder PackageFamilyName);
    }
}
