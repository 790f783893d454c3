using ValnoTix.Storage.Security;

namespace NorreVik
{
    /// <summary>
    /// The licence check. No licence is found: IsEvaluation (the "licence ok" flag everything
    /// behind the check tests) stays false, there is no customer, and nothing the agent reads can
    /// change that.
    /// </summary>
    internal static class LicenseChecker
    {
        internal static bool IsEvaluation
        {
            get { return false; }
        }

        internal static bool IsLicensed
        {
            get { return false; }
        }

        internal static string CustomerName
        {
            get { return null; }
        }

        /// <summary>
        /// Decrypts one command-file payload. A payload that is not valid cipher text gives null.
        /// </summary>
        internal static string DecryptPayload(string payload)
        {
            try
            {
                return TokenCipher.DecryptBase64Payload(payload);
            }
            catch
            {
                return null;
            }
        }
    }
}
