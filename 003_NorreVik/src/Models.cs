using System.Collections.Generic;

namespace NorreVik
{
    internal class ConnectionSettings
    {
        internal string Host { get; set; }

        internal string Endpoint { get; set; }

        internal string Token { get; set; }

        internal string Domain { get; set; }

        internal int Timeout
        {
            get => timeout;
            set => timeout = value;
        }

        internal bool IsEnabled { get; set; }

        internal List<RuleEntry> Entries { get; set; }

        /// <summary>
        /// The default timeout comes from the constant table, so an unset Timeout still holds that
        /// value rather than zero.
        /// </summary>
        private int timeout = ConstantTable.e(205);
    }

    /// <summary>
    /// One rule entry in the settings' Entries list, with a label and an on/off flag.
    /// </summary>
    internal class RuleEntry
    {
        internal string Label
        {
            get => label;
            set => label = value;
        }

        private string label;

        internal bool IsActive { get; set; }
    }
}
