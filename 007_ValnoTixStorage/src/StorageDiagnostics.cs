using System;
using System.IO;
using Azure;
using Azure.Identity;

namespace ValnoTix.Storage
{
   /// <summary>
   /// Cross-cutting helpers that classify storage I/O failures into human-
   /// readable reasons suitable for inclusion in run logs, so that a missing
   /// shared folder, an authentication failure and a network error can be
   /// told apart.
   /// </summary>
   public static class StorageDiagnostics
   {
      /// <summary>
      /// Attempts <see cref="IStorageProvider.DirectoryExists"/> against
      /// <paramref name="path"/> and classifies any exception into a
      /// <paramref name="failureReason"/> suitable for logging.
      /// </summary>
      /// <returns>
      /// <c>true</c> when the existence probe completed and the directory
      /// is present; <c>false</c> when absent OR when the probe encountered
      /// an error (in which case <paramref name="failureReason"/> carries
      /// the classified error).
      /// </returns>
      /// <remarks>
      /// Classification:
      /// <list type="bullet">
      ///   <item><c>"AAD authentication failed: ..."</c> — the identity
      ///         couldn't acquire a token against Storage.</item>
      ///   <item><c>"Azure Storage request failed: ..."</c> — service-side
      ///         error with HTTP status and error code.</item>
      ///   <item><c>"Filesystem I/O error: ..."</c> — UNC path inaccessible
      ///         (no credentials, share unreachable, etc.).</item>
      ///   <item><c>"Filesystem access denied: ..."</c> — UNC path is
      ///         reachable but the executing identity can't read.</item>
      ///   <item><c>"Unexpected ..."</c> — anything else; type and message
      ///         still captured so the operator has something to chase.</item>
      /// </list>
      /// </remarks>
      public static bool TryDirectoryExists(string path, out string failureReason)
      {
         failureReason = null;
         try
         {
            // Provider lookup sits inside the try too. A missing directory and a probe error both
            // return false; only a non-null failureReason tells them apart.
            return StorageProvider.ForPath(path).DirectoryExists(path);
         }
         catch (CredentialUnavailableException credEx)
         {
            // CredentialUnavailableException derives from AuthenticationFailedException, so this
            // catch must stay above that one; both give the same reason prefix.
            failureReason = "AAD authentication failed: " + credEx.Message;
            return false;
         }
         catch (AuthenticationFailedException authEx)
         {
            failureReason = "AAD authentication failed: " + authEx.Message;
            return false;
         }
         catch (RequestFailedException rfEx)
         {
            failureReason = "Azure Storage request failed: Status=" + rfEx.Status +
               ", ErrorCode=" + (rfEx.ErrorCode ?? "<none>") +
               ", Message=" + rfEx.Message;
            return false;
         }
         catch (IOException ioEx)
         {
            // UNC raw IO errors (host unreachable, network share gone,
            // anonymous access disallowed, etc.) all arrive as IOException
            // subclasses. Surface them distinctively so they read as
            // "we-tried-but-the-network-refused".
            failureReason = "Filesystem I/O error accessing '" + path + "': " + ioEx.Message;
            return false;
         }
         catch (UnauthorizedAccessException ua)
         {
            // UnauthorizedAccessException is not an IOException, so the catch above does not
            // absorb it.
            failureReason = "Filesystem access denied at '" + path + "': " + ua.Message;
            return false;
         }
         catch (Exception genEx)
         {
            // This must stay the last catch. The full type name is kept because this branch covers
            // every unclassified failure.
            failureReason = "Unexpected " + genEx.GetType().FullName + ": " + genEx.Message;
            return false;
         }
      }
   }
}
