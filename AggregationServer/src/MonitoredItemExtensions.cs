using Opc.Ua;
using Opc.Ua.Server;

namespace AggregationServer
{
    /// <summary>
    /// Extensions for an Opc.Ua.Server.MonitoredItem.
    /// </summary>
    internal static class MonitoredItemExtensions
    {
        /// <summary>
        /// Identifies a monitored item for node data changes.
        /// </summary>
        public static bool IsDataChangeItem(this MonitoredItem item)
        {
            // This is true when the DataChange bit is set, even if other type bits are set too.
            return (item.MonitoredItemType & MonitoredItemTypeMask.DataChange) != 0;
        }
    }
}
