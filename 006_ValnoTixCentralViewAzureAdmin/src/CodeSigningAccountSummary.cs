/*
 * Holds a code signing account's name, location and endpoint as strings that cannot change after
 * construction.
 */
namespace ValnoTix.CentralView.AzureAdmin
{
    public sealed class CodeSigningAccountSummary
    {
        /// <summary>
        /// Arguments are kept as given, and null values are accepted.
        /// </summary>
        public CodeSigningAccountSummary(string name, string location, string endpoint)
        {
            Name = name;
            Location = location;
            Endpoint = endpoint;
        }

        public string Name { get; }
        public string Location { get; }
        public string Endpoint { get; }
    }
}
