/*
 * Looks up domain information from Active Directory and from the local workstation service.
 * GetDomainServerName picks a root directory entry depending on AppState.IsRunning, reads one
 * property from it to build a search root, then searches for an entry matching the domain's own
 * directory path and returns one property of the result. WorkstationInfoReader calls netapi32 for
 * the local computer and returns the LAN group (domain or workgroup) name, logging failures and
 * returning null instead of throwing. SharedLists holds one process-wide list of
 * ConnectionSettings.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Runtime.InteropServices;
using System.Text;

namespace NorreVik
{
    internal static class DomainDirectoryExtensions
    {
        /// <summary>
        /// Returns null when the search finds nothing, otherwise a string taken from the loaded
        /// property of a search result.
        /// </summary>
        internal static string GetDomainServerName(this Domain Domain)
        {
            DirectoryEntry rootEntry;
            // While the app is running, the root is built from the current domain's name;
            // otherwise a fixed resource path is used.
            if (AppState.IsRunning)
            {
                rootEntry = new DirectoryEntry(string.Format(ResourceStringTable.GetString(107050), Domain.GetCurrentDomain().ToString() + ResourceStringTable.GetString(107029)));
            }
            else
            {
                rootEntry = new DirectoryEntry(ResourceStringTable.GetString(107026));
            }
            string prefix = ResourceStringTable.GetString(107009);
            object value = rootEntry.Properties[ResourceStringTable.GetString(108015)].Value;
            // A missing property leaves valueText null, so the search root becomes the prefix
            // alone.
            string valueText = value == null ? null : value.ToString();
            DirectoryEntry searchRoot = new DirectoryEntry(prefix + valueText);
            DirectoryEntry domainEntry = Domain.GetDirectoryEntry();
            // The filter embeds the domain entry's path with fixed text and the domain name
            // stripped out, so the search matches on the remaining part of the path.
            SearchResultCollection results = new DirectorySearcher(searchRoot)
            {
                Filter = ResourceStringTable.GetString(107975) + domainEntry.Path.Replace(ResourceStringTable.GetString(107939), string.Empty).Replace(Domain.Name + ResourceStringTable.GetString(107931), string.Empty) + ResourceStringTable.GetString(107925),
                SearchScope = (SearchScope)ConstantTable.e(6),
                PropertiesToLoad = { ResourceStringTable.GetString(107920) }
            }.FindAll();
            if (results.Count == 0)
            {
                return null;
            }
            return results[ConstantTable.e(2)].Properties[ResourceStringTable.GetString(107920)][ConstantTable.e(2)].ToString();
        }
    }
    internal class WorkstationInfoReader
    {
        [System.Runtime.InteropServices.DllImport("netapi32.dll", EntryPoint = "NetWkstaGetInfo", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern int NetWkstaGetInfo(string serverName, int levels, out IntPtr bufptr);
        [System.Runtime.InteropServices.DllImport("netapi32.dll", EntryPoint = "NetApiBufferFree")]
        private static extern int NetApiBufferFree(IntPtr bufptr);
        /// <summary>
        /// Sequential layout mirrors the native structure, so field order and types must not
        /// change.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private class WorkstationInfoRecord
        {
            public int PlatformId;
            [System.Runtime.InteropServices.MarshalAs(UnmanagedType.LPWStr)]
            public string ComputerName;
            [System.Runtime.InteropServices.MarshalAs(UnmanagedType.LPWStr)]
            public string LanGroup;
            public int VersionMajor;
            public int VersionMinor;
        }
        internal static string GetWorkstationDomain()
        {
            string result;
            int status;
            try
            {
                IntPtr bufptr = IntPtr.Zero;
                // A null server name queries the local computer.
                status = NetWkstaGetInfo(null, ConstantTable.e(205), out bufptr);
                // A nonzero status becomes a Win32Exception so the catch below logs it and returns
                // null.
                if (status != 0)
                {
                    throw new System.ComponentModel.Win32Exception(status);
                }
                string lanGroup = ((WorkstationInfoRecord)System.Runtime.InteropServices.Marshal.PtrToStructure(bufptr, typeof(WorkstationInfoRecord))).LanGroup;
                // The LanGroup string was already copied into managed memory by PtrToStructure, so
                // freeing the native buffer here is done after it is no longer needed.
                NetApiBufferFree(bufptr);
                result = lanGroup;
            }
            catch (Exception ex)
            {
                NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(107126) + ex.Message, (System.Diagnostics.EventLogEntryType)ConstantTable.e(5), ConstantTable.e(826));
                result = null;
            }
            return result;
        }
    }
    internal static class SharedLists
    {
        internal static List<ConnectionSettings> Items = new List<ConnectionSettings>();
    }
}
