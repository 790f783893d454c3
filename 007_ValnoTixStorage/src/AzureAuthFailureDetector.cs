/*
 * Decides whether an exception, or any exception nested in its InnerException chain, is an Azure
 * storage authentication or authorization failure, judged by HTTP status 401 or 403 or by one of
 * three error codes.
 */
using System;
using Azure;

namespace ValnoTix.Storage;

/// <summary>
/// Recognises Azure 401/403 authentication and authorization failures from the storage SDK.
/// </summary>
public static class AzureAuthFailureDetector
{
    public static bool IsAzureAuthFailure(Exception ex)
    {
        if (ex == null) return false;
        if (ex is RequestFailedException rfe)
        {
            if (rfe.Status is 401 or 403) return true;
            // A null ErrorCode becomes empty, so the comparisons below simply fail rather than
            // throw.
            var code = rfe.ErrorCode ?? string.Empty;
            if (code.Equals("AuthenticationFailed", StringComparison.OrdinalIgnoreCase) ||
                code.Equals("InvalidAuthenticationInfo", StringComparison.OrdinalIgnoreCase) ||
                code.Equals("AuthorizationFailure", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // Recurses down the inner-exception chain until a match or a null inner exception. For
        // example, a wrapper around a 403 RequestFailedException returns true.
        return ex.InnerException != null && IsAzureAuthFailure(ex.InnerException);
    }
}
