using System;

namespace NorreVik
{
    /// <summary>
    /// The logon a user-state marker was written in: the session id and the logon time in ticks.
    /// </summary>
    internal class SessionMarker
    {
        internal long LoginTicks;
        internal int SessionId;
    }

    internal enum UserStateMarkerOutcome
    {
        Restored
    }

    internal enum UserStateWriteResult
    {
        Written,
        Conflict
    }

    /// <summary>
    /// One stored encryption key and its id, as written into the manifest of an encrypted archive.
    /// </summary>
    internal class CredentialRecord
    {
        internal Guid Id;
        internal byte[] Data;
    }

    /// <summary>
    /// Whom a prelaunch command runs for: DEPLOY-USER, DEPLOY-MACHINE or both.
    /// </summary>
    internal enum AccessKind
    {
        User,
        Machine,
        UserMachine
    }
}
