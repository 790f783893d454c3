/*
 * Holds an app registration's object ID, app ID and display name as read-only values fixed at
 * construction, and formats them for display.
 */
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Applications.Item.AddKey;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Authentication;

namespace ValnoTix.CentralView.AzureAdmin
{
    /// <summary>
    /// Summary information about an App Registration in a tenant.
    /// </summary>
    public sealed class AppRegistrationSummary
    {
        /// <summary>
        /// Stores the arguments as given, with no null or empty checks.
        /// </summary>
        public AppRegistrationSummary(string objectId, string appId, string displayName)
        {
            ObjectId = objectId;
            AppId = appId;
            DisplayName = displayName;
        }

        public string ObjectId { get; }
        public string AppId { get; }
        public string DisplayName { get; }

        /// <summary>
        /// For display name Portal and app ID abc, yields "Portal (abc)".
        /// </summary>
        public override string ToString() => $"{DisplayName} ({AppId})";
    }
}
