using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace NorreVik
{
    internal static class ConditionMatcher
    {
        internal static bool MatchesWildcardList(string value, string patternList)
        {
            try
            {
                if (string.IsNullOrEmpty(patternList))
                {
                    return true;
                }
                if (value == null)
                {
                    value = string.Empty;
                }
                var patterns = patternList.Split(new char[] { (char)ConstantTable.e(217) }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var entry in patterns)
                {
                    string pattern = entry.Trim();
                    if (!string.IsNullOrEmpty(pattern))
                    {
                        string regex = ResourceStringTable.GetString(135142) + Regex.Escape(pattern).Replace(ResourceStringTable.GetString(135124), ResourceStringTable.GetString(148159)).Replace(ResourceStringTable.GetString(148151), ResourceStringTable.GetString(148146)) + ResourceStringTable.GetString(148140);
                        if (Regex.IsMatch(value, regex, RegexOptions.IgnoreCase))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                NorreVik.ErrorLog.WriteEntryWithId(ResourceStringTable.GetString(148142) + patternList + ResourceStringTable.GetString(148091) + value + ResourceStringTable.GetString(148079) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(1250));
                return false;
            }
        }

        internal static bool MatchesMachineName(string patternList)
        {
            return MatchesWildcardList(Environment.MachineName, patternList);
        }

        internal static bool HasMatchingIpAddress(string patternList)
        {
            try
            {
                var interfaces = NetworkInterface.GetAllNetworkInterfaces();
                for (int index = 0; index < interfaces.Length; index++)
                {
                    NetworkInterface interfaceItem = interfaces[index];
                    if (interfaceItem.OperationalStatus == OperationalStatus.Up)
                    {
                        foreach (var address in interfaceItem.GetIPProperties().UnicastAddresses)
                        {
                            if (address.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                if (MatchesWildcardList(address.Address.ToString(), patternList))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                NorreVik.ErrorLog.WriteEntryWithId(ResourceStringTable.GetString(148933) + patternList + ResourceStringTable.GetString(148814) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(1252));
                return false;
            }
        }

        internal static bool MatchesUserRegistryValue(string sid, int index, string patternList)
        {
            try
            {
                if (string.IsNullOrEmpty(sid))
                {
                    return false;
                }
                string value = null;
                using (var indexedKey = Registry.Users.OpenSubKey(sid + ResourceStringTable.GetString(148662) + index.ToString()))
                    if (indexedKey != null)
                        value = indexedKey.GetValue(ResourceStringTable.GetString(148639)) as string;
                if (string.IsNullOrEmpty(value))
                {
                    using (var fallbackKey = Registry.Users.OpenSubKey(sid + ResourceStringTable.GetString(148528)))
                        if (fallbackKey != null)
                            value = fallbackKey.GetValue(ResourceStringTable.GetString(148639)) as string;
                }
                if (string.IsNullOrEmpty(value))
                {
                    return false;
                }
                return MatchesWildcardList(value, patternList);
            }
            catch (Exception ex)
            {
                NorreVik.ErrorLog.WriteEntryWithId(ResourceStringTable.GetString(148510) + patternList + ResourceStringTable.GetString(149477) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(1253));
                return false;
            }
        }

        internal static bool MatchesRegistryCondition(SettingItem item, string sid)
        {
            try
            {
                if (item == null || string.IsNullOrEmpty(item.Description))
                {
                    return false;
                }
                RegistryKey root = OpenRegistryRoot(item.Label, sid);
                if (root == null)
                {
                    return false;
                }
                using (RegistryKey key = root.OpenSubKey(item.Description))
                {
                    if (key == null)
                    {
                        return false;
                    }
                    if (string.IsNullOrEmpty(item.Category))
                    {
                        return true;
                    }
                    object data = key.GetValue(item.Category);
                    if (data == null)
                    {
                        return false;
                    }
                    if (string.IsNullOrEmpty(item.Tag))
                    {
                        return true;
                    }
                    return MatchesWildcardList(Convert.ToString(data), item.Tag);
                }
            }
            catch (Exception ex)
            {
                NorreVik.ErrorLog.WriteEntryWithId(ResourceStringTable.GetString(149392) + ((item != null) ? item.Description : ResourceStringTable.GetString(18628)) + ResourceStringTable.GetString(149177) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(1258));
                return false;
            }
        }

        private static RegistryKey OpenRegistryRoot(string hive, string sid)
        {
            string name = (hive != null) ? hive : ResourceStringTable.GetString(149133);
            string upper = name.Trim().ToUpperInvariant();
            if (upper == ResourceStringTable.GetString(175951) || upper == ResourceStringTable.GetString(175918))
            {
                if (string.IsNullOrEmpty(sid))
                {
                    return null;
                }
                return Registry.Users.OpenSubKey(sid);
            }
            return Registry.LocalMachine;
        }
    }
}
