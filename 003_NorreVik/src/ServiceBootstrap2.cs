using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml;
using NorreVik.Authentication;
using ValnoTix.Storage;
using ValnoTix.Storage.Security;

namespace NorreVik
{
    /// <summary>
    /// Loads the agent's settings file (ServiceFileManager.ConfigFilePath) at startup:
    /// &lt;NorreVik&gt;
    ///   &lt;LauncherPath/&gt; &lt;EncryptedPassword/&gt; &lt;AzureConfig/&gt; &lt;SessionMode/&gt;
    ///   &lt;Settings2&gt; one element per Settings2 property, named as the property &lt;/Settings2&gt;
    ///   &lt;SharedLists&gt; &lt;ConnectionSettings Host Endpoint Token Domain Timeout IsEnabled&gt;
    ///     &lt;RuleEntry Label IsActive/&gt; &lt;/ConnectionSettings&gt; &lt;/SharedLists&gt;
    /// &lt;/NorreVik&gt;
    /// A missing or broken file leaves the defaults and is logged. An empty launcher path means the
    /// agent's own data folder. AzureConfig holds the Azure storage settings (AzureConfigBlob),
    /// encrypted like the stored password; without it azure:// paths stay unconfigured. SessionMode
    /// is read at start by ServiceJobs.ReadConfigFile when Settings2.IsMirrored is set.
    /// </summary>
    internal static class ServiceBootstrap2
    {
        private static bool loaded;

        internal static void LoadStartupConfiguration()
        {
            loaded = false;
            try
            {
                XmlDocument document = new XmlDocument();
                document.Load(ServiceFileManager.ConfigFilePath);
                XmlElement root = document.DocumentElement;

                NorreVik.LauncherPath = ReadText(root, "LauncherPath");
                ServiceCredentials.EncryptedPassword = ReadText(root, "EncryptedPassword");
                ConfigureAzureStorage(ReadText(root, "AzureConfig"));

                XmlNode settings = root.SelectSingleNode("Settings2");
                if (settings != null)
                {
                    foreach (XmlNode node in settings.ChildNodes)
                    {
                        if (node.NodeType == XmlNodeType.Element)
                            ApplySetting(node.Name, node.InnerText.Trim());
                    }
                }

                List<ConnectionSettings> items = new List<ConnectionSettings>();
                foreach (XmlElement element in root.SelectNodes("SharedLists/ConnectionSettings"))
                    items.Add(ReadConnection(element));
                SharedLists.Items = items;

                loaded = true;
            }
            catch (Exception ex)
            {
                NorreVik.MainLog.WriteEntry(ServiceFileManager.ConfigFilePath + ": " + ex.Message, EventLogEntryType.Error);
            }

            if (string.IsNullOrEmpty(NorreVik.LauncherPath))
                NorreVik.LauncherPath = ServiceFileManager.DataDirectory;
        }

        internal static bool HasValidStoredConfiguration()
        {
            return loaded;
        }

        private static string ReadText(XmlNode root, string name)
        {
            XmlNode node = root.SelectSingleNode(name);
            return node == null ? null : node.InnerText.Trim();
        }

        private static void ApplySetting(string name, string value)
        {
            PropertyInfo property = typeof(Settings2).GetProperty(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            if (property == null || !property.CanWrite || (property.PropertyType != typeof(string) && !property.PropertyType.IsPrimitive))
            {
                NorreVik.MainLog.WriteEntry(ServiceFileManager.ConfigFilePath + ": Settings2/" + name + " is not a setting", EventLogEntryType.Warning);
                return;
            }
            property.SetValue(null, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
        }

        private static ConnectionSettings ReadConnection(XmlElement element)
        {
            ConnectionSettings settings = new ConnectionSettings
            {
                Host = element.GetAttribute("Host"),
                Endpoint = element.GetAttribute("Endpoint"),
                Token = element.GetAttribute("Token"),
                Domain = element.GetAttribute("Domain"),
                IsEnabled = ReadBool(element, "IsEnabled"),
                Entries = new List<RuleEntry>()
            };
            if (element.HasAttribute("Timeout"))
                settings.Timeout = int.Parse(element.GetAttribute("Timeout"), CultureInfo.InvariantCulture);
            foreach (XmlElement entry in element.SelectNodes("RuleEntry"))
                settings.Entries.Add(new RuleEntry { Label = entry.GetAttribute("Label"), IsActive = ReadBool(entry, "IsActive") });
            return settings;
        }

        /// <summary>
        /// SAS mode gives each of the four containers its own token; certificate mode signs in with
        /// the certificate of that thumbprint from the machine's store. Either way the machine
        /// groups container is probed once.
        /// </summary>
        private static void ConfigureAzureStorage(string payload)
        {
            if (string.IsNullOrEmpty(payload))
                return;
            AzureConfigBlob.AzureSettings azure;
            if (!AzureConfigBlob.TryUnpack(LicenseChecker.DecryptPayload(payload), out azure))
            {
                NorreVik.MainLog.WriteEntry(ServiceFileManager.ConfigFilePath + ": AzureConfig is not an Azure storage configuration", EventLogEntryType.Warning);
                return;
            }
            if (azure.Mode == AzureConfigBlob.AuthMode.Sas)
            {
                Dictionary<string, string> tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                tokens[azure.MachineGroupsContainer] = azure.MachineGroupsSas;
                tokens[azure.PublishingContainer] = azure.PublishingSas;
                tokens[azure.ContentContainer] = azure.ContentSas;
                if (!string.IsNullOrEmpty(azure.InventoryContainer))
                    tokens[azure.InventoryContainer] = azure.InventorySas;
                AzureStorageConfig.ConfigureSas((account, container) =>
                    string.Equals(account, azure.StorageAccount, StringComparison.OrdinalIgnoreCase) && tokens.TryGetValue(container, out string sas) ? sas : null);
                ReportAccess(() => StorageAccessResolver.ProbeSasAccess(azure.MachineGroupsSas, azure.MachineGroupsContainer, azure.StorageAccount));
                return;
            }
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindByThumbprint, azure.CertThumbprint, false);
                if (found.Count == 0)
                    NorreVik.MainLog.WriteEntry(ServiceFileManager.ConfigFilePath + ": AzureConfig certificate " + azure.CertThumbprint + " is not in the machine's store", EventLogEntryType.Warning);
                else
                {
                    AzureStorageConfig.ConfigureClientCertificate(azure.TenantId, azure.ClientId, found[0]);
                    ReportAccess(() => StorageAccessResolver.ProbeCertificateAccess(azure.ClientId, azure.TenantId, azure.CertThumbprint, azure.MachineGroupsContainer, azure.StorageAccount));
                }
            }
        }

        /// <summary>
        /// Runs the probe on its own thread, so the start does not wait on the network, and logs
        /// why the configured storage cannot be reached; a reachable one is not logged.
        /// </summary>
        internal static void ReportAccess(Func<StorageAccessResolver.AccessResult> probe)
        {
            new Thread(() =>
            {
                StorageAccessResolver.AccessResult access = probe();
                if (!access.Succeeded)
                    NorreVik.MainLog.WriteEntry(ServiceFileManager.ConfigFilePath + ": " + access.Message, EventLogEntryType.Warning);
            }) { IsBackground = true }.Start();
        }

        private static bool ReadBool(XmlElement element, string name)
        {
            return element.HasAttribute(name) && XmlConvert.ToBoolean(element.GetAttribute(name));
        }
    }
}
