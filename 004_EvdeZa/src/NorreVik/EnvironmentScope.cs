namespace NorreVik
{
    /// <summary>
    /// Which registry environment EnvironmentVariableStore writes: HKCU\Environment or the
    /// machine's Session Manager\Environment.
    /// </summary>
    internal enum EnvironmentScope
    {
        User,
        Machine
    }
}
