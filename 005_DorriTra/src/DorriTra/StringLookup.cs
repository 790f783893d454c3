namespace DorriTra
{
    /// <summary>
    /// The wrapper's text table, read under two names. It holds no data: every id gives the
    /// placeholder "s" + id, which is a valid XML, file, registry and pipe name.
    /// </summary>
    internal static class StringLookup
    {
        internal static string Get(int id)
        {
            return "s" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static string ju(int id)
        {
            return Get(id);
        }
    }
}
