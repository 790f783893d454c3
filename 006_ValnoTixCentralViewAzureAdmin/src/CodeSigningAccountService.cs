/*
 * Wraps Azure Resource Manager REST calls for Microsoft.CodeSigning provider registration,
 * accounts and certificate profiles. Each public operation builds a relative ARM path and passes
 * it to SendManagementRequestAsync. That method gets a bearer token from the session credential,
 * sends the request to the management endpoint, and returns the body or throws on a non-success
 * status. Bodies are parsed with JsonDocument into summary records; list operations read the
 * "value" array and sort by name. Creation sends hand-built JSON with PUT, and account creation
 * then reads the account back with a GET.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Azure.Core;

namespace ValnoTix.CentralView.AzureAdmin;

/// <summary>
/// Manages Azure Artifact Signing (Code Signing) accounts and certificate profiles via REST API.
/// </summary>
public sealed class CodeSigningAccountService
{
    /// <summary>
    /// Base URL prepended to every relative path; with "/.default" appended it also forms the token
    /// scope for each request.
    /// </summary>
    private const string ManagementEndpoint = "https://management.azure.com";
    /// <summary>
    /// Used only for the provider-level calls, namely the registration-state lookup and the
    /// register POST.
    /// </summary>
    private const string ArmApiVersion = "2021-04-01";
    /// <summary>
    /// Used for every account and certificate profile call.
    /// </summary>
    private const string CodeSigningApiVersion = "2024-09-30-preview";
    private readonly AzureAdminSession _session;
    /// <summary>
    /// One client per service instance, reused for every request this instance sends.
    /// </summary>
    private readonly HttpClient _httpClient = new();

    public CodeSigningAccountService(AzureAdminSession session)
    {
        // Rejected up front because every request reads the session's Credential.
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    /// <summary>
    /// Registers the Microsoft.CodeSigning provider for the subscription.
    /// </summary>
    public async Task EnsureProviderRegisteredAsync(string subscriptionId, CancellationToken cancellationToken = default)
    {
        // Shared by the state lookup and the register call, so both address the same
        // subscription-scoped provider.
        var providerPath = $"/subscriptions/{subscriptionId}/providers/Microsoft.CodeSigning";
        
        // Check if already registered
        var state = await GetProviderRegistrationStateAsync(providerPath, cancellationToken).ConfigureAwait(false);
        // Case-insensitive match; a null state (property absent) counts as not registered and
        // falls through to registration.
        if (string.Equals(state, "Registered", StringComparison.OrdinalIgnoreCase))
            return;

        // Register the provider
        var registerUrl = $"{providerPath}/register?api-version={ArmApiVersion}";
        // Sent with no body, since null content skips the Content-Type. The response is discarded
        // and the loop below polls for the final state.
        await SendManagementRequestAsync(HttpMethod.Post, registerUrl, null, cancellationToken).ConfigureAwait(false);

        // Poll until registered (with timeout)
        for (var i = 0; i < 30; i++)
        {
            // Waits before each check: 30 attempts of 2000 ms is about 60 seconds plus request
            // time. Cancellation throws from the delay.
            await Task.Delay(2000, cancellationToken).ConfigureAwait(false);
            state = await GetProviderRegistrationStateAsync(providerPath, cancellationToken).ConfigureAwait(false);
            if (string.Equals(state, "Registered", StringComparison.OrdinalIgnoreCase))
                return;
        }

        // Reports the last observed state, for example a value other than "Registered", or
        // "Unknown" when none was returned.
        throw new InvalidOperationException("Microsoft.CodeSigning provider registration timed out (state: " + (state ?? "Unknown") + ").");
    }

    /// <summary>
    /// Lists all Code Signing accounts in a resource group.
    /// </summary>
    public async Task<IReadOnlyList<CodeSigningAccountSummary>> ListAccountsAsync(
        string subscriptionId,
        string resourceGroupName,
        CancellationToken cancellationToken = default)
    {
        var url = $"/subscriptions/{subscriptionId}/resourceGroups/{resourceGroupName}/providers/Microsoft.CodeSigning/codeSigningAccounts?api-version={CodeSigningApiVersion}";
        var response = await SendManagementRequestAsync(HttpMethod.Get, url, null, cancellationToken).ConfigureAwait(false);
        
        var accounts = new List<CodeSigningAccountSummary>();
        using var doc = JsonDocument.Parse(response);
        // A body without a "value" array yields an empty list rather than an error.
        if (doc.RootElement.TryGetProperty("value", out var valueArray) && valueArray.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in valueArray.EnumerateArray())
            {
                accounts.Add(ParseCodeSigningAccount(item));
            }
        }

        // Ordinal, case-insensitive sort, so "beta" and "Alpha" come back as Alpha, beta; null
        // names sort first.
        accounts.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
        return accounts;
    }

    /// <summary>
    /// Gets a specific Code Signing account.
    /// </summary>
    public async Task<CodeSigningAccountSummary> GetAccountAsync(
        string subscriptionId,
        string resourceGroupName,
        string accountName,
        CancellationToken cancellationToken = default)
    {
        var url = $"{BuildAccountPath(subscriptionId, resourceGroupName, accountName)}?api-version={CodeSigningApiVersion}";
        var response = await SendManagementRequestAsync(HttpMethod.Get, url, null, cancellationToken).ConfigureAwait(false);
        
        using var doc = JsonDocument.Parse(response);
        // Missing fields become nulls in the summary instead of throwing.
        return ParseCodeSigningAccount(doc.RootElement);
    }

    /// <summary>
    /// Creates a new Code Signing account.
    /// </summary>
    public async Task<CodeSigningAccountSummary> CreateAccountAsync(
        string subscriptionId,
        string resourceGroupName,
        string accountName,
        string location,
        string sku = "Basic",
        CancellationToken cancellationToken = default)
    {
        var url = $"{BuildAccountPath(subscriptionId, resourceGroupName, accountName)}?api-version={CodeSigningApiVersion}";
        
        // In this verbatim interpolated string, doubled braces and doubled quotes become literal
        // ones. Location "westeurope" with sku "Basic" yields {"location": "westeurope",
        // "properties": {"sku": {"name": "Basic"}}}.
        var requestBody = $@"{{
  ""location"": ""{EscapeJsonString(location)}"",
  ""properties"": {{
    ""sku"": {{ ""name"": ""{EscapeJsonString(sku)}"" }}
  }}
}}";

        var response = await SendManagementRequestAsync(HttpMethod.Put, url, requestBody, cancellationToken).ConfigureAwait(false);
        // The PUT body is not parsed; a follow-up GET returns the account as the service currently
        // reports it.
        return await GetAccountAsync(subscriptionId, resourceGroupName, accountName, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists all certificate profiles in a Code Signing account.
    /// </summary>
    public async Task<IReadOnlyList<CertificateProfileSummary>> ListCertificateProfilesAsync(
        string subscriptionId,
        string resourceGroupName,
        string accountName,
        CancellationToken cancellationToken = default)
    {
        // Profiles are sub-resources addressed under the account path.
        var url = $"{BuildAccountPath(subscriptionId, resourceGroupName, accountName)}/certificateProfiles?api-version={CodeSigningApiVersion}";
        var response = await SendManagementRequestAsync(HttpMethod.Get, url, null, cancellationToken).ConfigureAwait(false);
        
        var profiles = new List<CertificateProfileSummary>();
        using var doc = JsonDocument.Parse(response);
        if (doc.RootElement.TryGetProperty("value", out var valueArray) && valueArray.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in valueArray.EnumerateArray())
            {
                profiles.Add(ParseCertificateProfile(item));
            }
        }

        // Same ordering rule as the account list.
        profiles.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
        return profiles;
    }

    /// <summary>
    /// Gets a specific certificate profile.
    /// </summary>
    public async Task<CertificateProfileSummary> GetCertificateProfileAsync(
        string subscriptionId,
        string resourceGroupName,
        string accountName,
        string profileName,
        CancellationToken cancellationToken = default)
    {
        var url = $"{BuildAccountPath(subscriptionId, resourceGroupName, accountName)}/certificateProfiles/{profileName}?api-version={CodeSigningApiVersion}";
        var response = await SendManagementRequestAsync(HttpMethod.Get, url, null, cancellationToken).ConfigureAwait(false);
        
        using var doc = JsonDocument.Parse(response);
        return ParseCertificateProfile(doc.RootElement);
    }

    /// <summary>
    /// Creates a new certificate profile.
    /// </summary>
    public async Task<CertificateProfileSummary> CreateCertificateProfileAsync(
        string subscriptionId,
        string resourceGroupName,
        string accountName,
        string profileName,
        string profileType,
        string? identityValidationId = null,
        CancellationToken cancellationToken = default)
    {
        var url = $"{BuildAccountPath(subscriptionId, resourceGroupName, accountName)}/certificateProfiles/{profileName}?api-version={CodeSigningApiVersion}";
        
        var properties = new StringBuilder();
        // The fragment always starts with profileType, so the optional field below can add a
        // leading comma without leaving a trailing one.
        properties.Append($@"""profileType"": ""{EscapeJsonString(profileType)}""");
        
        if (!string.IsNullOrEmpty(identityValidationId))
        {
            // Added only when non-empty; otherwise the property is omitted from the body entirely.
            properties.Append($@",""identityValidationId"": ""{EscapeJsonString(identityValidationId)}""");
        }

        // With profileType "T" and id "id1" this produces {"properties": { "profileType":
        // "T","identityValidationId": "id1" }}.
        var requestBody = $@"{{
  ""properties"": {{ {properties} }}
}}";

        // Unlike account creation, the profile summary is parsed straight from the PUT response
        // body.
        var response = await SendManagementRequestAsync(HttpMethod.Put, url, requestBody, cancellationToken).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(response);
        return ParseCertificateProfile(doc.RootElement);
    }

    /// <summary>
    /// Returns the provider's registrationState, or null when the property is absent. Request
    /// failures surface as InvalidOperationException from SendManagementRequestAsync.
    /// </summary>
    private async Task<string?> GetProviderRegistrationStateAsync(string providerPath, CancellationToken cancellationToken)
    {
        var response = await SendManagementRequestAsync(HttpMethod.Get, $"{providerPath}?api-version={ArmApiVersion}", null, cancellationToken).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(response);
        if (doc.RootElement.TryGetProperty("registrationState", out var stateProp))
        {
            return stateProp.GetString();
        }

        return null;
    }

    private async Task<string> SendManagementRequestAsync(
        HttpMethod method,
        string relativeUrl,
        string? content,
        CancellationToken cancellationToken)
    {
        // A token is requested on every call, scoped to the management endpoint.
        var token = await _session.Credential.GetTokenAsync(
            new TokenRequestContext(new[] { ManagementEndpoint + "/.default" }),
            cancellationToken).ConfigureAwait(false);

        // relativeUrl must begin with "/" because it is appended directly to the endpoint.
        using var request = new HttpRequestMessage(method, ManagementEndpoint + relativeUrl);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Token);
        
        // Null or empty content sends no body and no Content-Type header.
        if (!string.IsNullOrEmpty(content))
        {
            request.Content = new StringContent(content, Encoding.UTF8, "application/json");
        }

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so error messages can include the service's
        // response text.
        var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            // A 404, for example, becomes "Management API Error 404: NotFound" followed by the
            // body on a new line. Every caller sees this as an InvalidOperationException.
            throw new InvalidOperationException($"Management API Error {(int)response.StatusCode}: {response.StatusCode}\n{responseBody}");
        }

        return responseBody;
    }

    private static string BuildAccountPath(string subscriptionId, string resourceGroupName, string accountName)
    {
        // Segments are joined as given: ("s1","rg1","a1") gives
        // /subscriptions/s1/resourceGroups/rg1/providers/Microsoft.CodeSigning/codeSigningAccounts/a1.
        return "/subscriptions/" + subscriptionId + "/resourceGroups/" + resourceGroupName + "/providers/Microsoft.CodeSigning/codeSigningAccounts/" + accountName;
    }

    private static CodeSigningAccountSummary ParseCodeSigningAccount(JsonElement element)
    {
        // Name and location are read from the top level of the resource; accountUri is read from
        // the nested properties object.
        var name = element.TryGetProperty("name", out var nameProp) ? nameProp.GetString() : null;
        var location = element.TryGetProperty("location", out var locProp) ? locProp.GetString() : null;
        string? accountUri = null;

        // The endpoint is the account URI from the nested "properties" object.
        if (element.TryGetProperty("properties", out var props))
        {
            // accountUri stays null when either properties or accountUri is missing.
            if (props.TryGetProperty("accountUri", out var uriProp))
            {
                accountUri = uriProp.GetString();
            }
        }

        return new CodeSigningAccountSummary(name, location, accountUri);
    }

    private static CertificateProfileSummary ParseCertificateProfile(JsonElement element)
    {
        // Only the name is top-level; profileType and the provisioningState reported as status
        // both live under properties.
        var name = element.TryGetProperty("name", out var nameProp) ? nameProp.GetString() : null;
        string? profileType = null;
        string? status = null;

        if (element.TryGetProperty("properties", out var props))
        {
            if (props.TryGetProperty("profileType", out var typeProp))
            {
                profileType = typeProp.GetString();
            }

            // Status is taken from provisioningState and is left null when the service omits it.
            if (props.TryGetProperty("provisioningState", out var stateProp))
            {
                status = stateProp.GetString();
            }
        }

        return new CertificateProfileSummary(name, profileType, status);
    }

    private static string EscapeJsonString(string? value)
    {
        // Null and empty input both yield an empty string, so the JSON value becomes "".
        if (string.IsNullOrEmpty(value))
            return "";

        // Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        // are not doubled again: a"b\c becomes a\"b\\c.
        return value
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"");
    }
}
