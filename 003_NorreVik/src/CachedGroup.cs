/*
 * One cached group: Active Directory entries fill Name and Sid, other entries fill Id; these JSON
 * names are the ones CacheFile reads and writes.
 */
using Newtonsoft.Json;

namespace NorreVik
{
    internal sealed class CachedGroup
    {
        private string name;
        private string sid;
        private string id;

        [JsonProperty("name")]
        public string Name { get { return name; } set { name = value; } }

        [JsonProperty("sid")]
        public string Sid { get { return sid; } set { sid = value; } }

        [JsonProperty("id")]
        public string Id { get { return id; } set { id = value; } }
    }
}
