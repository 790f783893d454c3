namespace MiviTo
{
    /// <summary>
    /// MiviTo's number table. It holds no data: every key gives itself, converted to the type asked
    /// for.
    /// </summary>
    internal static class NumericLookup
    {
        internal static int nj(int key)
        {
            return key;
        }

        internal static int nm(int key)
        {
            return key;
        }
    }
}
