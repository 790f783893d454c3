using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Xml;

namespace NorreVik
{
    /// <summary>
    /// Loads the agent's settings file (ServiceFileManager.ConfigFilePath) at startup:
    /// &lt;NorreVik&gt;
    ///   &lt;LauncherPath/&gt; &lt;EncryptedPassword/&gt;
    ///   &lt;Settings2&gt; one element per Settings2 property, named as the property &lt;/Settings2&gt;
    ///   &lt;SharedLists&gt; &lt;ConnectionSettings Host Endpoint Token Domain Timeout IsEnabled&gt;
    ///     &lt;RuleEntry Label IsActive/&gt; &lt;/ConnectionSettings&gt; &lt;/SharedLists&gt;
    /// &lt;/NorreVik&gt;
    /// A missing or broken file leaves the defaults and is logged. An empty launcher path means the
    /// agent's own data folder.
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

        private static bool ReadBool(XmlElement element, string name)
        {
            return element.HasAttribute(name) && XmlConvert.ToBoolean(element.GetAttribute(name));
        }
    }
}
