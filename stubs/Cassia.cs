// Stand-in for the outside library Cassia (a .NET wrapper of the Windows Terminal Services API;
// no served package gives it). Only the members the agent calls. The local server lists one
// session: the user running this process, as an active session with this process's session ID,
// logged on when this process started.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Principal;

namespace Cassia
{
    public enum ConnectionState
    {
        Active,
        Disconnected,
    }

    public interface ITerminalServicesSession
    {
        int SessionId { get; }

        NTAccount UserAccount { get; }

        ConnectionState ConnectionState { get; }

        DateTime? LoginTime { get; }
    }

    public interface ITerminalServer : IDisposable
    {
        void Open();

        IList<ITerminalServicesSession> GetSessions();

        ITerminalServicesSession GetSession(int sessionId);
    }

    public interface ITerminalServicesManager
    {
        ITerminalServer GetLocalServer();
    }

    public class TerminalServicesManager : ITerminalServicesManager
    {
        public ITerminalServer GetLocalServer()
        {
            return new LocalTerminalServer();
        }
    }

    internal sealed class LocalTerminalServer : ITerminalServer
    {
        public void Open()
        {
        }

        public IList<ITerminalServicesSession> GetSessions()
        {
            return new List<ITerminalServicesSession> { CurrentSession() };
        }

        // A session ID other than this process's is a session with no user signed in.
        public ITerminalServicesSession GetSession(int sessionId)
        {
            TerminalServicesSession current = CurrentSession();
            if (current.SessionId == sessionId)
            {
                return current;
            }
            return new TerminalServicesSession(sessionId, null, ConnectionState.Disconnected, null);
        }

        public void Dispose()
        {
        }

        private static TerminalServicesSession CurrentSession()
        {
            int sessionId;
            try
            {
                sessionId = Process.GetCurrentProcess().SessionId;
            }
            catch
            {
                sessionId = 0;
            }
            var account = new NTAccount(Environment.UserDomainName, Environment.UserName);
            return new TerminalServicesSession(sessionId, account, ConnectionState.Active, Process.GetCurrentProcess().StartTime);
        }
    }

    internal sealed class TerminalServicesSession : ITerminalServicesSession
    {
        internal TerminalServicesSession(int sessionId, NTAccount userAccount, ConnectionState connectionState, DateTime? loginTime)
        {
            SessionId = sessionId;
            UserAccount = userAccount;
            ConnectionState = connectionState;
            LoginTime = loginTime;
        }

        public int SessionId { get; }

        public NTAccount UserAccount { get; }

        public ConnectionState ConnectionState { get; }

        public DateTime? LoginTime { get; }
    }
}
