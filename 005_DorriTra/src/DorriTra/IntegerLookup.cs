using System;

namespace DorriTra
{
    /// <summary>
    /// The wrapper's number table, read under several names. It holds no data: every key gives
    /// itself, converted to the type asked for.
    /// </summary>
    internal static class IntegerLookup
    {
        internal static int Get(int key)
        {
            return key;
        }

        internal static int ju(int key)
        {
            return Get(key);
        }

        internal static double GetDouble(int key)
        {
            return Convert.ToDouble(key);
        }

        internal static double jx(int key)
        {
            return GetDouble(key);
        }
    }
}
