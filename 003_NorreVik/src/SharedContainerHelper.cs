/*
 * Wraps the Windows shared package container API behind a presence check that runs once and is
 * then cached, so callers can list, create and delete containers on systems that may lack the API.
 * Each public entry point consults that check first and returns an empty list or a fixed
 * unsupported result when the API is absent; otherwise it hands off to a private method that picks
 * a manager scope (provisioning, default, or a given user SID). Create and delete outcomes pass
 * through one converter into SharedContainerOperationResult. Separately, the class reads and
 * writes an XML definition holding a container name plus its package family names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace NorreVik
{
    internal static class SharedContainerHelper
    {
        /// <summary>
        /// Null until the first presence probe, then holds its result for every later call; there
        /// is no locking, so concurrent first calls may each run the probe.
        /// </summary>
        private static bool? _isSupported;

        /// <summary>
        /// The probe asks ApiInformation.IsTypePresent about a type name from the resource table;
        /// if that throws, the value falls back to the same expression used before the try, and
        /// that fallback is cached too, so a failed probe is never retried.
        /// </summary>
        internal static bool IsSharedContainerApiPresent()
        {
            if (_isSupported.HasValue) {
                return _isSupported.Value;
            }

            var result = ConstantTable.e(2) != 0;
            try
            {
                result = Windows.Foundation.Metadata.ApiInformation.IsTypePresent(ResourceStringTable.GetString(39635));
            }
            catch
            {
                result = ConstantTable.e(2) != 0;
            }

            _isSupported = result;
            return result;
        }

        /// <summary>
        /// The platform calls live in separate private methods so they are only reached after the
        /// presence check passes; when it fails this returns a new, empty list rather than null.
        /// </summary>
        internal static List<SharedContainerInfo> GetProvisioningContainers()
        {
            if (!IsSharedContainerApiPresent()) {
                return new List<SharedContainerInfo>();
            }

            return ListProvisioningContainers();
        }

        internal static List<SharedContainerInfo> GetDefaultContainers()
        {
            if (!IsSharedContainerApiPresent()) {
                return new List<SharedContainerInfo>();
            }

            return ListCurrentUserContainers();
        }

        /// <summary>
        /// userSid is handed unchanged to SharedPackageContainerManager.GetForUser; no validation
        /// happens here.
        /// </summary>
        internal static List<SharedContainerInfo> GetUserContainers(string userSid)
        {
            if (!IsSharedContainerApiPresent()) {
                return new List<SharedContainerInfo>();
            }

            return ListUserContainersCore(userSid);
        }

        /// <summary>
        /// allowOverwrite only selects the collision option passed to the platform; names are
        /// filtered and trimmed in CreateSystemContainerCore, not here.
        /// </summary>
        internal static SharedContainerOperationResult CreateContainer(string containerName, IList<string> packageFamilyNames, bool allowOverwrite)
        {
            if (!IsSharedContainerApiPresent()) {
                return UnsupportedResult();
            }

            return CreateSystemContainerCore(containerName, packageFamilyNames, allowOverwrite);
        }

        internal static SharedContainerOperationResult DeleteProvisioningContainer(string containerName)
        {
            if (!IsSharedContainerApiPresent()) {
                return UnsupportedResult();
            }

            return DeleteSystemContainerCore(containerName);
        }

        internal static SharedContainerOperationResult DeleteDefaultContainer(string containerName)
        {
            if (!IsSharedContainerApiPresent()) {
                return UnsupportedResult();
            }

            return DeleteCurrentUserContainerCore(containerName);
        }

        internal static SharedContainerOperationResult DeleteUserContainer(string userSid, string containerName)
        {
            if (!IsSharedContainerApiPresent()) {
                return UnsupportedResult();
            }

            return DeleteUserContainerCore(userSid, containerName);
        }

        /// <summary>
        /// Null inputs count as empty, blank entries are dropped, the rest are trimmed and compared
        /// case-insensitively with duplicates collapsed; for example { " A ", "b", "" } and { "a",
        /// "B", "b" } both become {A, b}, so the result is true, and null versus { "  " } is also
        /// true.
        /// </summary>
        internal static bool AreFamilyNameSetsEqual(IEnumerable<string> left, IEnumerable<string> right)
        {
            var leftSet = new HashSet<string>((left ?? Enumerable.Empty<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()), StringComparer.OrdinalIgnoreCase);
            var rightSet = new HashSet<string>((right ?? Enumerable.Empty<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()), StringComparer.OrdinalIgnoreCase);
            return leftSet.SetEquals(rightSet);
        }

        internal static SharedContainerDefinition ReadDefinition(Stream stream)
        {
            // With XmlResolver set to null, external resources referenced by the document are not
            // fetched while loading; the stream is not disposed here, so the caller keeps
            // ownership of it.
            var doc = new XmlDocument { XmlResolver = null };
            doc.Load(stream);
            return ParseDefinition(doc);
        }

        /// <summary>
        /// Throws InvalidDataException when the container node is missing, when its trimmed name
        /// attribute is null or empty, or when no usable package family name is found, so a
        /// returned definition always has a name and at least one entry.
        /// </summary>
        internal static SharedContainerDefinition ParseDefinition(XmlDocument doc)
        {
            var containerNode = doc.SelectSingleNode(ResourceStringTable.GetString(40386));
            if (containerNode == null) {
                throw new InvalidDataException(ResourceStringTable.GetString(40281));
            }

            var definition = new SharedContainerDefinition
            {
                Name = containerNode.Attributes?[ResourceStringTable.GetString(40193)]?.Value?.Trim(),
            };

            if (string.IsNullOrEmpty(definition.Name)) {
                throw new InvalidDataException(ResourceStringTable.GetString(40190));
            }

            // For each matched node, up to three attributes are tried in order and the first that
            // is not blank wins; a node whose first attribute is empty but whose second is "X "
            // contributes "X", and a node with all three blank is skipped.
            foreach (XmlNode node in containerNode.SelectNodes(ResourceStringTable.GetString(40133))) {
                var value = node.Attributes?[ResourceStringTable.GetString(40193)]?.Value;
                if (string.IsNullOrWhiteSpace(value)) {
                    value = node.Attributes?[ResourceStringTable.GetString(40123)]?.Value;
                }

                if (string.IsNullOrWhiteSpace(value)) {
                    value = node.Attributes?[ResourceStringTable.GetString(40118)]?.Value;
                }

                if (string.IsNullOrWhiteSpace(value)) {
                    continue;
                }

                var trimmed = value.Trim();
                // Duplicates are detected case-insensitively with a linear scan and the first
                // spelling is kept, so "Foo" followed by "foo" leaves only "Foo".
                if (definition.PackageFamilyNames.Contains(trimmed, StringComparer.OrdinalIgnoreCase)) {
                    continue;
                }

                definition.PackageFamilyNames.Add(trimmed);
            }

            if (definition.PackageFamilyNames.Count == 0) {
                // The message is formed by placing the container name between two resource
                // strings.
                throw new InvalidDataException(ResourceStringTable.GetString(40712) + definition.Name + ResourceStringTable.GetString(40681));
            }

            return definition;
        }

        /// <summary>
        /// Produces, in order, an XML declaration, a comment and a root element carrying the name
        /// attribute, with one child element per package family name; names are written exactly as
        /// stored, with no trimming or deduplication, and the name attribute key is reused on each
        /// child.
        /// </summary>
        internal static XmlDocument BuildDefinitionXml(SharedContainerDefinition definition)
        {
            var xml = new XmlDocument();
            xml.AppendChild(xml.CreateXmlDeclaration(ResourceStringTable.GetString(33415), ResourceStringTable.GetString(33382), null));
            xml.AppendChild(xml.CreateComment(ResourceStringTable.GetString(33330)));

            var root = xml.CreateElement(ResourceStringTable.GetString(33352));
            var nameAttr = xml.CreateAttribute(ResourceStringTable.GetString(33559));
            nameAttr.Value = definition.Name;
            root.Attributes.Append(nameAttr);

            foreach (var packageFamilyName in definition.PackageFamilyNames) {
                var package = xml.CreateElement(ResourceStringTable.GetString(34266));
                var familyNameAttr = xml.CreateAttribute(ResourceStringTable.GetString(33559));
                familyNameAttr.Value = packageFamilyName;
                package.Attributes.Append(familyNameAttr);
                root.AppendChild(package);
            }

            xml.AppendChild(root);
            return xml;
        }

        /// <summary>
        /// Success is computed from the same ConstantTable expression the presence probe uses as
        /// its fallback; HResult is left at its default.
        /// </summary>
        private static SharedContainerOperationResult UnsupportedResult()
        {
            return new SharedContainerOperationResult
            {
                Success = ConstantTable.e(2) != 0,
                Status = ResourceStringTable.GetString(34614),
                ErrorMessage = ResourceStringTable.GetString(35822),
            };
        }

        private static List<SharedContainerInfo> ListProvisioningContainers()
        {
            var manager = Windows.Management.Deployment.SharedPackageContainerManager.GetForProvisioning();
            return ConvertContainers(manager.FindContainers());
        }

        private static List<SharedContainerInfo> ListCurrentUserContainers()
        {
            var manager = Windows.Management.Deployment.SharedPackageContainerManager.GetDefault();
            return ConvertContainers(manager.FindContainers());
        }

        private static List<SharedContainerInfo> ListUserContainersCore(string userSid)
        {
            var manager = Windows.Management.Deployment.SharedPackageContainerManager.GetForUser(userSid);
            return ConvertContainers(manager.FindContainers());
        }

        /// <summary>
        /// A null sequence yields an empty list and null containers are skipped; every non-null
        /// container is added even if reading its members fails.
        /// </summary>
        private static List<SharedContainerInfo> ConvertContainers(IEnumerable<Windows.Management.Deployment.SharedPackageContainer> containers)
        {
            var result = new List<SharedContainerInfo>();
            if (containers == null) {
                return result;
            }

            foreach (var container in containers) {
                if (container == null) {
                    continue;
                }

                var info = new SharedContainerInfo
                {
                    Id = container.Id,
                    Name = container.Name,
                };

                try
                {
                    // Empty family names are skipped; if GetMembers or the enumeration throws, the
                    // exception is swallowed and the container keeps whatever names were gathered
                    // before the failure, possibly none.
                    foreach (var member in container.GetMembers()) {
                        if (member == null) {
                            continue;
                        }

                        if (!string.IsNullOrEmpty(member.PackageFamilyName)) {
                            info.PackageFamilyNames.Add(member.PackageFamilyName);
                        }
                    }
                }
                catch
                {
                }

                result.Add(info);
            }

            return result;
        }

        private static SharedContainerOperationResult CreateSystemContainerCore(string containerName, IList<string> packageFamilyNames, bool allowOverwrite)
        {
            var manager = Windows.Management.Deployment.SharedPackageContainerManager.GetForProvisioning();
            var options = new Windows.Management.Deployment.CreateSharedPackageContainerOptions();
            // Blank names are skipped and the rest are trimmed but not deduplicated; if every name
            // is blank, the options go to CreateContainer with no members.
            foreach (var packageFamilyName in packageFamilyNames) {
                if (string.IsNullOrWhiteSpace(packageFamilyName)) {
                    continue;
                }

                options.Members.Add(new Windows.Management.Deployment.SharedPackageContainerMember(packageFamilyName.Trim()));
            }

            options.ForceAppShutdown = ConstantTable.e(2) != 0;
            // The collision option is one of two ConstantTable values cast to the platform enum,
            // chosen only by allowOverwrite.
            options.CreateCollisionOption = (Windows.Management.Deployment.SharedPackageContainerCreationCollisionOptions)(allowOverwrite ? ConstantTable.e(6) : ConstantTable.e(2));

            var result = manager.CreateContainer(containerName, options);
            return ConvertSharedPackageContainerOperationResult(result.Status, result.ExtendedError);
        }

        /// <summary>
        /// The three delete methods set identical options and differ only in the manager they
        /// obtain: provisioning, default, or the given user.
        /// </summary>
        private static SharedContainerOperationResult DeleteSystemContainerCore(string containerName)
        {
            var manager = Windows.Management.Deployment.SharedPackageContainerManager.GetForProvisioning();
            var options = new Windows.Management.Deployment.DeleteSharedPackageContainerOptions();
            options.AllUsers = ConstantTable.e(2) != 0;
            options.ForceAppShutdown = ConstantTable.e(2) != 0;

            var result = manager.DeleteContainer(containerName, options);
            return ConvertSharedPackageContainerOperationResult(result.Status, result.ExtendedError);
        }

        private static SharedContainerOperationResult DeleteCurrentUserContainerCore(string containerName)
        {
            var manager = Windows.Management.Deployment.SharedPackageContainerManager.GetDefault();
            var options = new Windows.Management.Deployment.DeleteSharedPackageContainerOptions();
            options.AllUsers = ConstantTable.e(2) != 0;
            options.ForceAppShutdown = ConstantTable.e(2) != 0;

            var result = manager.DeleteContainer(containerName, options);
            return ConvertSharedPackageContainerOperationResult(result.Status, result.ExtendedError);
        }

        private static SharedContainerOperationResult DeleteUserContainerCore(string userSid, string containerName)
        {
            var manager = Windows.Management.Deployment.SharedPackageContainerManager.GetForUser(userSid);
            var options = new Windows.Management.Deployment.DeleteSharedPackageContainerOptions();
            options.AllUsers = ConstantTable.e(2) != 0;
            options.ForceAppShutdown = ConstantTable.e(2) != 0;

            var result = manager.DeleteContainer(containerName, options);
            return ConvertSharedPackageContainerOperationResult(result.Status, result.ExtendedError);
        }

        private static SharedContainerOperationResult ConvertSharedPackageContainerOperationResult(Windows.Management.Deployment.SharedPackageContainerOperationStatus status, Exception extendedError)
        {
            var result = new SharedContainerOperationResult();
            result.Status = status.ToString();
            // Success is true only when the status's integer value equals ConstantTable.e(2), and
            // Status keeps the enum member name as text; HResult and ErrorMessage are filled only
            // when an extended error is present, otherwise they stay at their defaults.
            result.Success = (int)status == ConstantTable.e(2);
            if (extendedError != null) {
                result.HResult = extendedError.HResult;
                result.ErrorMessage = extendedError.Message;
            }

            return result;
        }
    }
}
