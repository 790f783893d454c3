using NorreVik;
using Cassia;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Data;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Management;
using System.Management.Automation;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.Serialization;
using Timer = System.Timers.Timer;

namespace NorreVik
{
    internal static partial class AppAttachManager
    {
        /// <summary>
        /// Runs ProcessAppvItem and, for a record whose Title matches the resource string,
        /// publishes a description under key in FallbackValues only for the duration of the call.
        /// </summary>
        private static bool ExecuteWithCache(SessionRecord record, string key, string argument, int option, bool flag, bool skipCache)
        {
            string cacheValue = null;
            // With skipCache set, nothing is written and the finally block removes nothing.
            if (!skipCache)
            {
                if (!string.IsNullOrEmpty(key) && record != null && record.Title == ResourceStringTable.GetString(176035))
                {
                    cacheValue = record.Status + ResourceStringTable.GetString(176024) + record.Schedule + ResourceStringTable.GetString(175966) + record.Source + ResourceStringTable.GetString(175956) + record.Target;
                    // Overwrites any existing entry for key.
                    FallbackValues[key] = cacheValue;
                }
            }
            bool result;
            try
            {
                result = AppAttachManager.ProcessAppvItem(record, key, argument, option, flag, skipCache);
            }
            finally
            {
                // Removes the pair only if the stored value still equals the one written here, so
                // an entry another call wrote for the same key in the meantime is left in place.
                if (cacheValue != null)
                {
                    ((ICollection<KeyValuePair<string, string>>)FallbackValues).Remove(new KeyValuePair<string, string>(key, cacheValue));
                }
            }
            return result;
        }
    }
}
