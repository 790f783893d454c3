using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Principal;
using System.Threading.Tasks;

namespace NorreVik
{
    /// <summary>
    /// Finds the groups of the process's own account by authenticating to itself over loopback and
    /// translating the group identifiers in the resulting token.
    /// </summary>
    internal class WindowsGroupResolver
    {
        private const int AuthTimeoutMilliseconds = 15000;

        /// <summary>
        /// Always returns a list, never null. It is empty when the identity can't be obtained or is
        /// rejected, and it holds whatever was gathered before any failure.
        /// </summary>
        public static List<string> GetGroupNames()
        {
            List<string> list = new List<string>();
            try
            {
                using (WindowsIdentity identity = GetLoopbackIdentity())
                {
                    if (identity == null)
                    {
                        return list;
                    }

                    // Only an identity whose name carries the machine name followed by the marker
                    // string is accepted. Any other account is logged and yields an empty list.
                    if (!(identity.Name != null && identity.Name.EndsWith(ResourceStringTable.GetString(111011)) && identity.Name.ToUpperInvariant().Contains(Environment.MachineName.ToUpperInvariant() + ResourceStringTable.GetString(111011))))
                    {
                        if (!NorreVik.SuppressLogs)
                        {
                            NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(110989) + identity.Name + ResourceStringTable.GetString(110825), EventLogEntryType.Warning, 0x1B);
                        }

                        return list;
                    }

                    // The text before the backslash is the account's own domain. Groups in that
                    // same domain later get a network-domain form as well.
                    string accountDomain = identity.Name.Split('\\')[0];
                    string dnsDomain = null;
                    try
                    {
                        // A failure here only disables the network-domain form. Plain group names
                        // are still collected.
                        dnsDomain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                    }
                    catch { }

                    using (var enumerator = identity.Claims.GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            var claim = enumerator.Current;
                            if (claim.Type == ResourceStringTable.GetString(110722) || claim.Type == ResourceStringTable.GetString(110645))
                            {
                                // Only identifiers with the expected prefix are translated. Other
                                // claim values are skipped.
                                if (claim.Value.StartsWith(ResourceStringTable.GetString(111585)))
                                {
                                    // Translate can throw for an identifier that doesn't map to a
                                    // name. Catching it per claim keeps the other groups.
                                    try
                                    {
                                        NTAccount nTAccount = new SecurityIdentifier(claim.Value).Translate(typeof(NTAccount)) as NTAccount;
                                        if (nTAccount != null)
                                        {
                                            // Claims can repeat an identifier, so names are added
                                            // once only.
                                            if (!list.Contains(nTAccount.Value)) list.Add(nTAccount.Value);

                                            int separatorIndex = nTAccount.Value.IndexOf('\\');
                                            // A name with no backslash, or one starting with it,
                                            // has no domain part and gets no network-domain form.
                                            if (separatorIndex > 0)
                                            {
                                                if (!string.IsNullOrEmpty(dnsDomain))
                                                {
                                                    string groupDomain = nTAccount.Value.Substring(0, separatorIndex);
                                                    string groupName = nTAccount.Value.Substring(separatorIndex + 1);
                                                    if (string.Equals(groupDomain, accountDomain, StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        string qualifiedName = dnsDomain + ResourceStringTable.GetString(111397) + groupName;
                                                        if (!list.Contains(qualifiedName)) list.Add(qualifiedName);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                    return list;
                }
            }
            catch (Exception ex)
            {
                if (!NorreVik.SuppressLogs) NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(113149) + ex.Message, EventLogEntryType.Warning, 0x1B);
            }
            return list;
        }

        /// <summary>
        /// Both ends run in this process. The server side's RemoteIdentity is the token of the
        /// account this process runs as.
        /// </summary>
        private static WindowsIdentity GetLoopbackIdentity()
        {
            int port = 0;
            TcpListener tcpListener = null;
            TcpClient tcpClient = null;
            TcpClient serverClient = null;
            Task<TcpClient> acceptTask = null;
            try
            {
                tcpListener = new TcpListener(IPAddress.Loopback, 0);
                tcpListener.Start();
                port = ((IPEndPoint)tcpListener.LocalEndpoint).Port;
                tcpClient = new TcpClient();
                // Accept is started before Connect, so the pending connection is picked up without
                // a second thread.
                acceptTask = tcpListener.AcceptTcpClientAsync();
                tcpClient.Connect(IPAddress.Loopback, port);
                
                if (!acceptTask.Wait(AuthTimeoutMilliseconds)) return null;
                serverClient = acceptTask.Result;

                using (NegotiateStream clientStream = new NegotiateStream(tcpClient.GetStream(), false))
                using (NegotiateStream serverStream = new NegotiateStream(serverClient.GetStream(), false))
                {
                    string targetName = ResourceStringTable.GetString(113389) + Dns.GetHostEntry(string.Empty).HostName;
                    // Identification level lets the server side read the client's groups without
                    // being able to impersonate it.
                    var clientAuth = clientStream.AuthenticateAsClientAsync((NetworkCredential)CredentialCache.DefaultCredentials, targetName, ProtectionLevel.EncryptAndSign, TokenImpersonationLevel.Identification);
                    var serverAuth = serverStream.AuthenticateAsServerAsync();

                    // Client and server must negotiate concurrently. Waiting on one alone would
                    // stall until the timeout.
                    if (!Task.WaitAll(new Task[] { clientAuth, serverAuth }, AuthTimeoutMilliseconds)) return null;
                    
                    WindowsIdentity windowsIdentity = serverStream.RemoteIdentity as WindowsIdentity;
                    // The identity is cloned because the streams that own it are disposed when
                    // this block exits.
                    return windowsIdentity != null ? (WindowsIdentity)windowsIdentity.Clone() : null;
                }
            }
            catch (Exception ex)
            {
                if (!NorreVik.SuppressLogs) NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(106543) + ex.Message, EventLogEntryType.Warning, 0x1B);
                return null;
            }
            finally
            {
                // Cleanup errors are swallowed so they can't replace the result or the exception
                // already on its way out.
                try
                {
                    if (tcpClient != null) tcpClient.Close();
                    if (serverClient != null) serverClient.Close();
                    if (tcpListener != null) tcpListener.Stop();
                }
                catch { }
            }
        }
    }
}
