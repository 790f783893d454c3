using System;

namespace NorreVik
{
    /// <summary>
    /// The agent's number table, read under several names. It holds no data: every key gives itself,
    /// converted to the type asked for.
    /// </summary>
    internal static class ConstantTable
    {
        internal static int e(int key)
        {
            return key;
        }

        internal static int Get(int key)
        {
            return e(key);
        }

        internal static int GetValue(int key)
        {
            return e(key);
        }

        internal static int GetInt32(int key)
        {
            return e(key);
        }

        internal static double h(int key)
        {
            return Convert.ToDouble(key);
        }

        internal static double GetDouble(int key)
        {
            return h(key);
        }
    }
}
