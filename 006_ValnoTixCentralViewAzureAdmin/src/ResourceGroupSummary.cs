namespace ValnoTix.CentralView.AzureAdmin
{
    /// <summary>Lightweight summary of a resource group suitable for populating a UI picker.</summary>
    public sealed class ResourceGroupSummary
    {
        private readonly string _name;
        private readonly string _location;

        public ResourceGroupSummary(string name, string location)
        {
            _name = name;
            _location = location;
        }

        public string Name { get { return _name; } }
        public string Location { get { return _location; } }

        public override string ToString()
        {
            // The picker label is the name followed by the location in parentheses, for example
            // "rg1 (westeurope)".
            return _name + " (" + _location + ")";
        }
    }
}
