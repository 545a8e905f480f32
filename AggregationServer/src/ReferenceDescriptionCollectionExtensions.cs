/*
 * Filter browse results into new ReferenceDescriptionCollections, leaving out references that
 * target the root folder or that are HasTypeDefinition references, while keeping the input's
 * order.
 */
using Opc.Ua;
using System.Linq;

namespace AggregationServer
{
    internal static class ReferenceDescriptionCollectionExtensions
    {
        public static ReferenceDescriptionCollection ExceptRootFolder(this ReferenceDescriptionCollection collection)
        {
            // Filters on each reference's target node, so every other reference to the root folder
            // is dropped too.
            return new ReferenceDescriptionCollection(
                collection.Where(x => ObjectIds.RootFolder != x.NodeId)
            );
        }

        public static ReferenceDescriptionCollection ExceptHasTypeDefinition(this ReferenceDescriptionCollection collection)
        {
            return new ReferenceDescriptionCollection(
                collection.Where(x => ReferenceTypeIds.HasTypeDefinition != x.ReferenceTypeId)
            );
        }
    }
}
