namespace ValnoTix.Storage
{
   /// <summary>
   /// Factory for resolving the right <see cref="IStorageProvider"/> from a
   /// LOB-configured path. The provider choice is derived entirely from path
   /// syntax — see <see cref="AzureBlobPath.IsAzurePath(string)"/>.
   /// </summary>
   public static class StorageProvider
   {
      /// <summary>
      /// Returns the provider implementation appropriate for
      /// <paramref name="path"/>. UNC paths route to
      /// <see cref="UncStorageProvider"/>; Azure Storage paths to
      /// <see cref="AzureBlobStorageProvider"/>.
      /// </summary>
      public static IStorageProvider ForPath(string path)
      {
         // Every path IsAzurePath rejects, drive-rooted ones included, routes to the UNC provider;
         // both branches return shared Instance objects.
         return AzureBlobPath.IsAzurePath(path)
            ? (IStorageProvider)AzureBlobStorageProvider.Instance
            : (IStorageProvider)UncStorageProvider.Instance;
      }
   }
}
