using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Azure.Core;
using Microsoft.Identity.Client;

namespace ValnoTix.CentralView.AzureAdmin;

/// <summary>
/// Entra sign-in session that can mint:
/// <list type="bullet">
///   <item><description>a Microsoft Graph token, and</description></item>
///   <item><description>an Azure Resource Manager token (for <see cref="Azure.ResourceManager.ArmClient"/>).</description></item>
/// </list>
/// Two MSAL public client applications are kept: one for Graph and one for ARM.
/// Both use the <c>organizations</c> authority. Tokens are held in MSAL's
/// in-memory cache for the lifetime of the process.
/// </summary>
public sealed class AzureAdminSession
{
    /// <summary>
    /// Default client application used for Microsoft Graph identity
    /// reads (signed-in identity + tenant id).
    /// </summary>
    private const string ClientId = "14d82eec-204b-4c2f-b7e8-296a70dab67e";

    /// <summary>
    /// Public client used for ARM tokens.
    /// </summary>
    private const string ArmClientId = "1950a258-227b-4e31-a9cf-717495945fc2";

    private const string Authority = "https://login.microsoftonline.com/organizations";

    /// <summary>
    /// Scopes requested from the Graph client at sign-in.
    /// </summary>
    private static readonly string[] GraphScopes = new[] { "https://graph.microsoft.com/User.Read" };

    /// <summary>
    /// Scopes requested from the ARM client.
    /// </summary>
    private static readonly string[] ArmScopes = new[] { "https://management.azure.com/.default" };

    private readonly bool _useSystemBrowser;
    private readonly IPublicClientApplication _app;
    private readonly IPublicClientApplication _armApp;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private IAccount? _account;
    private IAccount? _armAccount;
    private string? _signedInUsername;
    private string? _homeTenantId;
    private nint _parentWindowHandle = IntPtr.Zero;
    private readonly AzureAdminSession.TokenCredentialAdapter _credential;

    /// <param name="useSystemBrowser">true → open the default browser at login.microsoftonline.com; false → MSAL's embedded web view.</param>
    public AzureAdminSession(bool useSystemBrowser)
    {
        _useSystemBrowser = useSystemBrowser;
        _app = Build(ClientId, useSystemBrowser);
        _armApp = Build(ArmClientId, useSystemBrowser);
        // The adapter holds this session, so every credential request goes through GetTokenAsync
        // and its gate.
        _credential = new AzureAdminSession.TokenCredentialAdapter(this);
    }

    public AzureAdminSession()
        : this(useSystemBrowser: true)
    {
    }

    private static IPublicClientApplication Build(string id, bool system)
    {
        var b = PublicClientApplicationBuilder
            .Create(id)
            .WithAuthority(Authority, true);
        // The system browser needs a loopback redirect URI. The embedded web view uses MSAL's
        // default redirect URI.
        b = system
            ? b.WithRedirectUri("http://localhost")
            : b.WithDefaultRedirectUri();
        return b.Build();
    }

    /// <summary>TokenCredential for the ARM client. Picks the ARM or Graph MSAL client by requested scope.</summary>
    public TokenCredential Credential => _credential;

    public string? SignedInUsername => _signedInUsername;
    public string? SignedInUserObjectId => _account?.HomeAccountId?.ObjectId;
    public string? HomeTenantId => _homeTenantId;

    /// <inheritdoc cref="SignInAsync(IntPtr,bool,CancellationToken)"/>
    public Task<string> SignInAsync(CancellationToken cancellationToken = default)
        => SignInAsync(IntPtr.Zero, false, cancellationToken);

    /// <summary>
    /// Passing a handle also turns on the ARM token request. The handle-less overload leaves it
    /// off.
    /// </summary>
    public Task<string> SignInAsync(nint parentWindowHandle, CancellationToken cancellationToken = default)
        => SignInAsync(parentWindowHandle, true, cancellationToken);

    /// <summary>
    /// Interactive sign-in against the Graph client with account selection.
    /// Stores the signed-in account, username and tenant id. When
    /// <paramref name="warmGraph"/> is set, an ARM token is then requested for
    /// the same username without a prompt; a failure there clears the ARM account.
    /// <paramref name="parentWindowHandle"/>: the owning window's HWND, or <c>0</c> for none.
    /// </summary>
    public async Task<string> SignInAsync(nint parentWindowHandle, bool warmGraph, CancellationToken cancellationToken = default)
    {
        // The handle is kept for every later CreateInteractive call, not only this sign-in.
        _parentWindowHandle = parentWindowHandle;

        var result = await CreateInteractive(_app, GraphScopes)
            .WithPrompt(Prompt.SelectAccount)
            .ExecuteAsync(cancellationToken);
        _account = result.Account;
        // The fallback keeps the returned name non-null even when the result has no account.
        _signedInUsername = result.Account?.Username ?? "(unknown)";
        _homeTenantId = result.TenantId;

        if (warmGraph)
        {
            try
            {
                // This makes a no-prompt attempt for the ARM client, hinted with the Graph
                // username. On failure, _armAccount stays null, so later ARM requests fall back to
                // the cache lookup or a prompt.
                var armResult = await CreateInteractive(_armApp, ArmScopes)
                    .WithLoginHint(_signedInUsername)
                    .WithPrompt(Prompt.NoPrompt)
                    .ExecuteAsync(cancellationToken);
                _armAccount = armResult.Account;
            }
            catch (MsalException)
            {
                _armAccount = null;
            }
        }

        return _signedInUsername;
    }

    private AcquireTokenInteractiveParameterBuilder CreateInteractive(IPublicClientApplication app, string[] scopes)
    {
        var interactive = app
            .AcquireTokenInteractive(scopes)
            .WithUseEmbeddedWebView(!_useSystemBrowser);
        // Zero means no owning window, so MSAL picks its own.
        if (_parentWindowHandle != IntPtr.Zero)
            interactive = interactive.WithParentActivityOrWindow(_parentWindowHandle);
        return interactive;
    }

    private async Task<AccessToken> GetTokenAsync(string[] scopes, CancellationToken cancellationToken)
    {
        var armScope = scopes.Any(s => s.IndexOf("management.azure.com", StringComparison.OrdinalIgnoreCase) >= 0);
        IPublicClientApplication app;
        if (armScope)
        {
            app = _armApp;
        }
        else
        {
            app = _app;
        }

        // This allows one token flow at a time, so concurrent callers wait here, including while
        // an interactive prompt is open. If the wait is cancelled, it throws before the try block,
        // so no Release is owed.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The account remembered from sign-in or an earlier token is preferred. If there is
            // none, the first account in that client's MSAL cache is used. An empty cache leads
            // straight to the interactive prompt.
            IAccount? cached = armScope ? _armAccount : _account;
            if (cached is null)
            {
                var accounts = await app.GetAccountsAsync().ConfigureAwait(false);
                cached = accounts.FirstOrDefault();
            }

            if (cached is not null)
            {
                // Only MsalUiRequiredException falls through to the prompt. Other MSAL failures
                // and cancellation propagate to the caller.
                try
                {
                    var silent = await app
                        .AcquireTokenSilent(scopes, cached)
                        .ExecuteAsync(cancellationToken)
                        .ConfigureAwait(false);
                    // The account is re-stored so the next call on this client skips the cache
                    // lookup.
                    CacheIdentity(armScope, silent.Account);
                    return new AccessToken(silent.AccessToken, silent.ExpiresOn);
                }
                catch (MsalUiRequiredException)
                {
                    // Silent refresh failed — fall through to interactive.
                }
            }

            // This prompt uses the browser mode the constructor chose, with account selection and
            // no parent window.
            var result = await app
                .AcquireTokenInteractive(scopes)
                .WithUseEmbeddedWebView(!_useSystemBrowser)
                .WithPrompt(Prompt.SelectAccount)
                .ExecuteAsync(cancellationToken)
                .ConfigureAwait(false);

            CacheIdentity(armScope, result.Account);
            return new AccessToken(result.AccessToken, result.ExpiresOn);
        }
        finally
        {
            _gate.Release();
        }
    }

    private void CacheIdentity(bool armIdentity, IAccount? account)
    {
        // A null account never overwrites the one already remembered.
        if (account is null) return;
        if (armIdentity)
            _armAccount = account;
        else
            _account = account;
    }

    private sealed class TokenCredentialAdapter : TokenCredential
    {
        private readonly AzureAdminSession _inner;
        public TokenCredentialAdapter(AzureAdminSession inner) => _inner = inner;

        /// <summary>
        /// This blocks the calling thread until the async token flow, including any interactive
        /// prompt, completes.
        /// </summary>
        public override AccessToken GetToken(TokenRequestContext requestContext, CancellationToken cancellationToken)
            => _inner.GetTokenAsync(requestContext.Scopes, cancellationToken).GetAwaiter().GetResult();

        public override async ValueTask<AccessToken> GetTokenAsync(TokenRequestContext requestContext, CancellationToken cancellationToken)
        {
            return await _inner.GetTokenAsync(requestContext.Scopes, cancellationToken).ConfigureAwait(false);
        }
    }
}
