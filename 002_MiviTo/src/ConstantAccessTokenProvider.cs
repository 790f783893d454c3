/*
 * Supplies Kiota's authentication layer with one fixed access token: the string passed to the
 * constructor is handed back for every request, whatever the request's URI or context.
 */
using Microsoft.Kiota.Abstractions.Authentication;

namespace MiviTo
{
    internal sealed class ConstantAccessTokenProvider : IAccessTokenProvider
    {
        private readonly string accessToken;

        private readonly AllowedHostsValidator allowedHostsValidator;

        public AllowedHostsValidator AllowedHostsValidator
        {
            get
            {
                return allowedHostsValidator;
            }
        }

        public ConstantAccessTokenProvider(string token)
        {
            accessToken = token;
            // The validator is built from a null host list, and GetAuthorizationTokenAsync never
            // consults it, so it matters only to callers that read the property.
            allowedHostsValidator = new AllowedHostsValidator((System.Collections.Generic.IEnumerable<string>)null);
        }

        public System.Threading.Tasks.Task<string> GetAuthorizationTokenAsync(System.Uri uri, System.Collections.Generic.Dictionary<string, object> additionalAuthenticationContext = null, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // Wraps the stored token in an already completed task; uri, context and cancellation
            // token are all ignored.
            return System.Threading.Tasks.Task.FromResult<string>(accessToken);
        }
    }
}
