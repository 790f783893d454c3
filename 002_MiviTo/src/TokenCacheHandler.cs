using System;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Identity.Client;

namespace MiviTo
{
    internal static class TokenCacheHandler
    {
        public static string CachePath { get; private set; } = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\AppBraleRia\MiviTo.bin3";

        private static readonly object fileLock = new Object();

        public static void BeforeAccess(TokenCacheNotificationArgs args)
        {
            lock (fileLock)
              { 
                // A missing file hands null to DeserializeMsalV3, so the cache starts empty; the
                // bytes are decrypted with the current user's DPAPI key, so another account cannot
                // read them.
                args.TokenCache.DeserializeMsalV3(File.Exists(CachePath) ? ProtectedData.Unprotect(File.ReadAllBytes(CachePath), null, DataProtectionScope.CurrentUser) : null);
            }
        }

        public static void AfterAccess(TokenCacheNotificationArgs args)
        {
            // The file is rewritten only when MSAL reports a change, which keeps reads from
            // writing to disk.
            if (args.HasStateChanged)
            {
                lock (fileLock) {
                    Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
                    File.WriteAllBytes(CachePath, ProtectedData.Protect(args.TokenCache.SerializeMsalV3(), null, DataProtectionScope.CurrentUser));
                }
            }
        }

        /// <summary>
        /// Both callbacks must be registered so that each cache access loads the file before it and
        /// saves it after it.
        /// </summary>
        internal static void Bootstrapper(ITokenCache tokenCache)
        {
            tokenCache.SetBeforeAccess(new TokenCacheCallback(BeforeAccess));
            tokenCache.SetAfterAccess(new TokenCacheCallback(AfterAccess));
        }
    }
}
