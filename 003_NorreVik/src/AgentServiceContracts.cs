/*
 * Two plain data holders: KeyValueEntry pairs a key string with a value string, and
 * ManifestSettings carries identity, label, summary and tag strings, each property simply reading
 * and writing its own backing field.
 */
using System.Runtime.Remoting.Messaging;
using System.Security;

namespace NorreVik
{
    internal class KeyValueEntry
    {
        internal string Key { get => _key; set => _key = value; }
        internal string Value { get => _value; set => _value = value; }

        private string _key;
        private string _value;
    }


    internal class ManifestSettings
    {
        internal string Identity { get => _identity; set => _identity = value; }
        internal string Label { get => _label; set => _label = value; }
        internal string Summary { get => _summary; set => _summary = value; }
        internal string Tag { get => _tag; set => _tag = value; }

        private string _identity;
        /// <summary>
        /// Label, Summary and Tag each start from the same resource string (index 35568), looked up
        /// once per construction, while Identity starts null until set.
        /// </summary>
        private string _label = ResourceStringTable.GetString(35568);
        private string _summary = ResourceStringTable.GetString(35568);
        private string _tag = ResourceStringTable.GetString(35568);
    }

}
