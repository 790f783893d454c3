using System.Xml;

namespace NorreVik
{
    /// <summary>
    /// Decides whether a node of the package options file (ServiceFileManager.ReportFilePath)
    /// takes part in excluding items from the deploy and attach passes.
    /// </summary>
    internal static class ReportNodeFilter
    {
        /// <summary>
        /// A node applies unless it is empty; the file holds only the entries meant to exclude.
        /// </summary>
        internal static bool IsExcluded(XmlNode node)
        {
            return node != null && node.HasChildNodes;
        }
    }
}
