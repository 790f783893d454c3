using System;
using System.Collections.Generic;
using System.IO;

namespace NorreVik
{
    /// <summary>
    /// The App Control (WDAC) policies that Windows has active on this machine.
    /// </summary>
    internal static partial class PolicyManager
    {
        /// <summary>
        /// One item per policy file in the CodeIntegrity folder of active policies (*.cip), with
        /// its path, time and SHA-256. The name is left empty, so the inventory names the item
        /// after the file (the policy id). A missing folder gives an empty list.
        /// </summary>
        internal static List<AppControlItem> GetAppControlItems()
        {
            List<AppControlItem> items = new List<AppControlItem>();
            string folder = Path.Combine(Environment.SystemDirectory, "CodeIntegrity", "CiPolicies", "Active");
            if (string.IsNullOrEmpty(Environment.SystemDirectory) || !Directory.Exists(folder))
                return items;

            foreach (string file in Directory.GetFiles(folder, "*.cip"))
            {
                AppControlItem item = new AppControlItem();
                item.CachedPath = file;
                item.PolicyType = "Active";
                item.LastWriteTime = File.GetLastWriteTime(file);
                item.Sha256 = AppControlDeployer.ComputeSha256(file);
                items.Add(item);
            }
            return items;
        }
    }
}
