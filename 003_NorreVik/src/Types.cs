namespace NorreVik
{
    /// <summary>
    /// FirstValue, SecondValue and ThirdValue map to user, migratedfrom and session in order; no
    /// validation, so unset values stay null.
    /// </summary>
    class StringTriple
    {
        string user;
        string migratedfrom;
        string session;

        internal string FirstValue { get => user; set => user = value; }
        internal string SecondValue { get => migratedfrom; set => migratedfrom = value; }
        internal string ThirdValue { get => session; set => session = value; }
    }

    /// <summary>
    /// Accessors store values unchecked; FirstValue is sessionmigratecalled, SecondValue is
    /// migrationrequester.
    /// </summary>
    class StringPair
    {
        string sessionmigratecalled;
        string migrationrequester;

        internal string FirstValue { get => sessionmigratecalled; set => sessionmigratecalled = value; }
        internal string SecondValue { get => migrationrequester; set => migrationrequester = value; }
    }
}
