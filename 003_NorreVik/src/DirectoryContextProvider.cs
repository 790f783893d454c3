/*
 * Builds a domain PrincipalContext for directory queries. AppState.IsRunning chooses between a
 * Negotiate-plus-SSL connection to a string-table-derived name and a default connection. The
 * caller's source label only appears in log text. Failures are logged according to the two flags
 * and return null instead of throwing.
 */
using System.DirectoryServices.AccountManagement;
using System;
using System.Diagnostics;
namespace NorreVik
{
    internal static class DirectoryContextProvider
    {
        /// <summary>
        /// A null domain means no domain name is supplied. tolerateFailure changes only the
        /// logging, since any failure returns null, so callers must check the result for null.
        /// </summary>
        internal static PrincipalContext OpenContext(string source, string domain, bool tolerateFailure = false)
        {
            PrincipalContext context = null;
            try
            {
                if (domain == null)
                {
                    // With no domain, the SSL branch connects to the string-table name alone,
                    // while the other branch passes a null name so the computer's own domain is
                    // used.
                    if (AppState.IsRunning)
                    {
                        context = new PrincipalContext(ContextType.Domain, ResourceStringTable.GetString(16325), null, ContextOptions.Negotiate | ContextOptions.SecureSocketLayer);
                    }
                    else
                    {
                        context = new PrincipalContext(ContextType.Domain, null);
                    }
                }
                else if (AppState.IsRunning)
                {
                    // The string-table suffix is appended straight to the given domain, so the two
                    // together must form a valid server name.
                    context = new PrincipalContext(ContextType.Domain, domain + ResourceStringTable.GetString(16325), null, ContextOptions.Negotiate | ContextOptions.SecureSocketLayer);
                }
                else
                {
                    context = new PrincipalContext(ContextType.Domain, domain);
                }

                // A success entry is written only when SuppressLogs is true. The inner empty catch
                // keeps a failed log write from throwing away a context that was opened
                // successfully.
                if (context != null && NorreVik.SuppressLogs)
                {
                    try
                    {
                        NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(11762) + source + ResourceStringTable.GetString(28930) + context.Name, EventLogEntryType.Warning, 300);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // A non-tolerated failure is always logged. A tolerated one is logged only when
                // SuppressLogs is true, with an extra string-table prefix in front of the message.
                if (!tolerateFailure || NorreVik.SuppressLogs)
                {
                    NorreVik.MainLog.WriteEntryWithId((tolerateFailure ? ResourceStringTable.GetString(28919) : "") + ResourceStringTable.GetString(28876) + ex.Message, EventLogEntryType.Warning, 301);
                }

                context = null;
            }

            return context;
        }
    }
}
