namespace ValnoTix.Branding
{
    /// <summary>
    /// The number table of the branding helpers. It holds no data: every key gives itself.
    /// </summary>
    internal static class NumericSource
    {
        internal static int ju(int key)
        {
            return key;
        }
    }
}
