namespace NorreVik
{
    internal enum EnvironmentVariableScope
    {
        User,
        Machine
    }

    /// <summary>
    /// Result of a variable change: count of duplicate entries dropped, the new value, and whether
    /// the value was written.
    /// </summary>
    internal class VariableChangeResult
    {
        internal int count;
        internal string text;
        internal bool enabled;
    }

    /// <summary>
    /// A registry condition: Label is the hive, Description the subkey, Category the value name and
    /// Tag the wildcard pattern of the value.
    /// </summary>
    internal class SettingItem
    {
        internal string Label;
        internal string Description;
        internal string Category;
        internal string Tag;
    }
}
