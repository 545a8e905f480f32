using System.Collections.Generic;

namespace AggregationServer
{
    /// <summary>
    /// Interface- implementations will serialize and deserialize local namespace table index:namespace URI value pairs.
    /// </summary>
    public interface INamespaceURICacheSerializer
    {
        /// <summary>
        /// Receives the full cache each time, so implementations should replace the stored copy
        /// rather than append.
        /// </summary>
        void Serialize(Dictionary<uint, string> namespaceURICache);
        void Deserialize(out Dictionary<uint, string> namespaceURICache);
    }
}
