namespace ValnoTix.CentralView.AzureAdmin
{
    /// <summary>Lightweight summary of an Azure subscription suitable for populating a UI picker.</summary>
    public sealed class SubscriptionSummary
    {
        private readonly string _subscriptionId;
        private readonly string _displayName;
        private readonly string _tenantId;

        public SubscriptionSummary(string subscriptionId, string displayName, string tenantId)
        {
            _subscriptionId = subscriptionId;
            _displayName = displayName;
            _tenantId = tenantId;
        }

        public string SubscriptionId { get { return _subscriptionId; } }
        public string DisplayName { get { return _displayName; } }
        public string TenantId { get { return _tenantId; } }

        public override string ToString()
        {
            // The picker label is the display name followed by the id in parentheses.
            return _displayName + " (" + _subscriptionId + ")";
        }
    }
}
