using System.Collections.Generic;

namespace NorreVik
{
    /// <summary>
    /// The items of the inventory run in progress. Writers lock on Items.
    /// </summary>
    internal static class InventoryRegistry
    {
        internal static readonly List<InventoryItem> Items = new List<InventoryItem>();
    }
}
