namespace ValnoTix.CentralView.AzureAdmin
{
    /// <summary>
    /// Blob names of the configuration documents that <see cref="ConfigBootstrapService"/> seeds. The
    /// machine-groups document goes to the machine-groups container, every other one to the
    /// publishing container.
    /// </summary>
    public static class BrasarenStorageConfig
    {
        public const string MachineGroupsBlobName = "machine-groups.json";
        public const string BinaryRegistryBlobName = "binary-registry.json";
        public const string ConfigMergeRegistryBlobName = "config-merge-registry.json";
        public const string MachineRequestsBlobName = "machine-requests.json";
        public const string PendingDiscoveryBlobName = "pending-discovery.json";
        public const string EventsBlobName = "events.json";
        public const string MachineGroupsDiscoveryConfigBlobName = "machine-groups-discovery-config.json";
        public const string AgentSettingsBlobName = "agent-settings.json";
        public const string PublishingScheduleBlobName = "publishing-schedule.json";
    }
}
