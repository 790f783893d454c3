namespace ValnoTix.CentralView.AzureAdmin
{
    /// <summary>Lightweight summary of an Azure region suitable for populating a UI picker.</summary>
    public sealed class LocationSummary
    {
        private readonly string _name;
        private readonly string _displayName;

        public LocationSummary(string name, string displayName)
        {
            _name = name;
            _displayName = displayName;
        }

        /// <summary>Programmatic region name, e.g. "westeurope".</summary>
        public string Name { get { return _name; } }
        public string DisplayName { get { return _displayName; } }

        public override string ToString()
        {
            // The picker label is the display name followed by the region name, for example
            // "West Europe (westeurope)".
            return _displayName + " (" + _name + ")";
        }
    }
}
