// Stand-in for the outside library KoenZomers.OneDrive.Api (2.x: abstract OneDriveApi, OneDriveGraphApi;
// no served package gives it), plus SetTenantId, which the helper MiviTo calls and no published version
// has. Only the members MiviTo calls. It builds the Azure AD v2 authorize and sign-out addresses for the
// application (for the tenant once SetTenantId is given, else "common") and takes the authorization
// code from the address the browser is sent back to. It signs nobody in: GetAccessToken does not
// redeem the code at the sign-in service, so AccessToken stays null, which MiviTo reads as no token.
using System;
using System.Threading.Tasks;

namespace KoenZomers.OneDrive.Api
{
    public class OneDriveAccessToken
    {
        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }
    }

    public abstract class OneDriveApi
    {
        private const string RedirectUrl = "https://login.microsoftonline.com/common/oauth2/nativeclient";
        private const string Scopes = "offline_access files.readwrite.all";

        private readonly string clientId;

        protected string Tenant = "common";

        protected OneDriveApi(string clientId, string clientSecret = null)
        {
            this.clientId = clientId;
        }

        public OneDriveAccessToken AccessToken { get; protected set; }

        public string SignoutUri
        {
            get { return "https://login.microsoftonline.com/" + Tenant + "/oauth2/v2.0/logout"; }
        }

        public Uri GetAuthenticationUri()
        {
            return new Uri("https://login.microsoftonline.com/" + Tenant + "/oauth2/v2.0/authorize?client_id=" + Uri.EscapeDataString(clientId) +
                "&response_type=code&redirect_uri=" + Uri.EscapeDataString(RedirectUrl) + "&scope=" + Uri.EscapeDataString(Scopes));
        }

        public Uri GetSignOutUri()
        {
            return new Uri(SignoutUri + "?post_logout_redirect_uri=" + Uri.EscapeDataString(RedirectUrl));
        }

        /// <summary>
        /// Only an address on the redirect URL carries the code; any other address gives null.
        /// </summary>
        public string GetAuthorizationTokenFromUrl(string url)
        {
            if (url == null || !url.StartsWith(RedirectUrl + "?", StringComparison.OrdinalIgnoreCase))
                return null;

            foreach (string pair in url.Substring(RedirectUrl.Length + 1).Split('&'))
            {
                if (pair.StartsWith("code=", StringComparison.Ordinal))
                    return Uri.UnescapeDataString(pair.Substring(5));
            }
            return null;
        }

        public Task<OneDriveAccessToken> GetAccessToken()
        {
            return Task.FromResult(AccessToken);
        }
    }

    public class OneDriveGraphApi : OneDriveApi
    {
        public OneDriveGraphApi(string applicationId, string clientSecret = null) : base(applicationId, clientSecret)
        {
        }

        public void SetTenantId(string tenantId)
        {
            Tenant = tenantId.Trim();
        }
    }
}
