namespace ValnoTix.Branding
{
    /// <summary>
    /// The number table of the branding helpers. The values are not part of the tree, so the table
    /// holds no data: every key gives itself.
    /// </summary>
    internal static class NumericSource
    {
        internal static int ju(int key)
        {
            return key;
        }
    }
}
