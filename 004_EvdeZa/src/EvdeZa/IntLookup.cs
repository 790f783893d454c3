namespace EvdeZa
{
    /// <summary>
    /// The refresh program's number table. It holds no data: every key gives itself.
    /// </summary>
    internal static class IntLookup
    {
        internal static int pu(int key)
        {
            return key;
        }
    }
}
