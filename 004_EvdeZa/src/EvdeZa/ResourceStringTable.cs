namespace EvdeZa
{
    /// <summary>
    /// The refresh program's text table. It holds no data: every id gives the placeholder "s" + id,
    /// which is a valid XML, file, registry and pipe name.
    /// </summary>
    internal static class ResourceStringTable
    {
        internal static string LookupString(int id)
        {
            return "s" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
