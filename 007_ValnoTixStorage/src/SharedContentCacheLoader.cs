using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace ValnoTix.Storage
{
   /// <summary>
   /// Loads and writes the SharedContentCache JSON file using a strongly-
   /// typed schema.
   /// </summary>
   /// <remarks>
   /// We deliberately use <see cref="JsonConvert"/> WITHOUT contract
   /// resolvers, naming strategies, or formatting attributes on the model
   /// beyond the explicit <see cref="JsonPropertyAttribute"/> overrides.
   /// </remarks>
   public static class SharedContentCacheLoader
   {
      /// <summary>
      /// A fresh settings object is built on each call. TryLoad and WriteToStream must share it so
      /// that a written file reads back with the same date and null handling.
      /// </summary>
      private static JsonSerializerSettings CreateSettings()
      {
         // Settings:
         //   - Indented output (Formatting.Indented).
         //   - Ignore nulls (NullValueHandling.Ignore) so MSIX/AppV fields that
         //     are absent don't materialise as "fieldName": null entries.
         //   - Throw on unknown properties OFF (MissingMemberHandling.Ignore)
         //     so we tolerate extra fields a future schema might add.
         //   - DateTimeZoneHandling.Utc so DateTimes are read and written
         //     as UTC.
         return new JsonSerializerSettings
         {
            Formatting           = Formatting.Indented,
            NullValueHandling    = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            DateFormatHandling   = DateFormatHandling.IsoDateFormat,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
         };
      }

      /// <summary>
      /// Attempts to load and deserialize the SharedContentCache file at
      /// <paramref name="localCopyPath"/>.
      /// </summary>
      /// <param name="localCopyPath">
      /// Local-disk path pointing at a file that is already on local disk.
      /// This is NOT a storage-abstraction path.
      /// </param>
      /// <param name="file">
      /// On success, the deserialized schema. On failure, <c>null</c>.
      /// </param>
      /// <param name="failureReason">
      /// On failure, a human-readable reason suitable for logging. On
      /// success, <c>null</c>.
      /// </param>
      /// <returns><c>true</c> on success; <c>false</c> on any failure.</returns>
      public static bool TryLoad(string localCopyPath, out SharedContentCacheFile file, out string failureReason)
      {
         // Both outputs are cleared first so every failure path leaves file null.
         file = null;
         failureReason = null;

         if (string.IsNullOrEmpty(localCopyPath))
         {
            failureReason = "localCopyPath was null or empty";
            return false;
         }
         if (!File.Exists(localCopyPath))
         {
            failureReason = "local copy of SharedContentCache not found";
            return false;
         }

         // The try also covers opening and reading the file. A file that disappears or is locked
         // for writing after the File.Exists check is therefore reported here rather than thrown.
         try
         {
            string rawJson;
            // FileShare.Read lets other readers open the file at the same time, but the open fails
            // if another handle has it open for writing.
            using (var fs = new FileStream(localCopyPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sr = new StreamReader(fs, Encoding.UTF8))
            {
               rawJson = sr.ReadToEnd();
            }

            // A file holding only the JSON literal null yields null here instead of an exception.
            var parsed = JsonConvert.DeserializeObject<SharedContentCacheFile>(rawJson, CreateSettings());
            if (parsed == null)
            {
               failureReason = "deserialized to null";
               return false;
            }

            // Only versions above 1 are rejected; 0 and 1 load normally.
            if (parsed.SchemaVersion > 1)
            {
               failureReason = "schema version " + parsed.SchemaVersion +
                  " is newer than the current schema " + 1 +
                  "; this build of the LOB script does not know how to interpret it safely.";
               return false;
            }

            // Defensive: an absent or null items array should be an empty
            // collection, not a null reference at the call site.
            if (parsed.Items == null)
            {
               parsed.Items = new System.Collections.Generic.List<SharedContentCacheItem>();
            }

            file = parsed;
            return true;
         }
         catch (Exception ex)
         {
            // JsonReaderException, JsonSerializationException both surface as
            // opaque failures from the caller's perspective. Capture the
            // exception type so the operator can see whether it was a
            // truncation, a type mismatch, or something else.
            failureReason = "deserialization failed (" + ex.GetType().Name + "): " + ex.Message;
            return false;
         }
      }

      /// <summary>
      /// Serializes <paramref name="file"/> to <paramref name="targetStream"/>
      /// using the same JSON settings as <see cref="TryLoad"/>. The caller
      /// owns the stream lifecycle.
      /// </summary>
      /// <remarks>
      /// Indented formatting, NullValueHandling.Ignore, UTC DateTime handling.
      /// </remarks>
      public static void WriteToStream(SharedContentCacheFile file, Stream targetStream)
      {
         if (file == null) { throw new ArgumentNullException("file"); }
         if (targetStream == null) { throw new ArgumentNullException("targetStream"); }

         // Stamp the write metadata.
         file.SchemaVersion = 1;
         // These stamps and the Items fill-in change the caller's object itself, so it reflects
         // the written state after the call.
         file.WrittenUtc = DateTime.UtcNow;
         if (file.Items == null)
         {
            file.Items = new System.Collections.Generic.List<SharedContentCacheItem>();
         }

         string json = JsonConvert.SerializeObject(file, CreateSettings());
         byte[] bytes = Encoding.UTF8.GetBytes(json);
         // Bytes go at the stream's current position with no BOM and no flush; positioning and
         // flushing are left to the caller.
         targetStream.Write(bytes, 0, bytes.Length);
      }
   }
}
