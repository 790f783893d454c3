namespace MiviTo
{
    /// <summary>
    /// MiviTo's text table. It holds no data: every id gives the placeholder "s" + id, which is a
    /// valid XML, file and pipe name.
    /// </summary>
    internal static class StringResolver
    {
        internal static string LookupString(int id)
        {
            return "s" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
