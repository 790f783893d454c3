namespace ValnoTix.CentralView.AzureAdmin
{
    /// <summary>
    /// Empty starting content of each document in <see cref="BrasarenStorageConfig"/>: an empty
    /// array for a list of entries, an empty object for a settings or lookup document.
    /// </summary>
    public static class BrasarenSeedData
    {
        public const string EmptyMachineGroupsJson = "[]";
        public const string EmptyBinaryRegistryJson = "{}";
        public const string EmptyConfigMergeRegistryJson = "{}";
        public const string EmptyMachineRequestsJson = "[]";
        public const string EmptyPendingDiscoveryJson = "[]";
        public const string EmptyEventsJson = "[]";
        public const string EmptyMachineGroupsDiscoveryConfigJson = "{}";
        public const string EmptyAgentSettingsJson = "{}";
        public const string EmptyPublishingScheduleJson = "{}";
    }
}
