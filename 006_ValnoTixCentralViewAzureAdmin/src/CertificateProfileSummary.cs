/*
 * Holds a certificate profile's name, profile type and status as three strings that can only be
 * read after construction.
 */
namespace ValnoTix.CentralView.AzureAdmin
{
    public sealed class CertificateProfileSummary
    {
        /// <summary>
        /// Each argument is stored exactly as passed, with no null or empty checks.
        /// </summary>
        public CertificateProfileSummary(string name, string profileType, string status)
        {
            Name = name;
            ProfileType = profileType;
            Status = status;
        }

        public string Name { get; }
        public string ProfileType { get; }
        public string Status { get; }
    }
}
