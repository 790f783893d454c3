namespace DorriTra
{
    internal static class ConnectionHelper
    {
        /// <summary>
        /// Waits, bounded, until the window has answered the host (shown or not), so messages
        /// requested afterwards find the window attached.
        /// </summary>
        internal static void Attach(WindowHost windowHost)
        {
            try
            {
                windowHost.responseEvent.Wait(IntegerLookup.ju(44));
            }
            catch
            {
            }
        }
    }
}
