using System.Collections.Generic;
using Opc.Ua;
using Opc.Ua.Server;
using ISession = Opc.Ua.Client.ISession;

namespace AggregationServer
{
    /// <summary>
    /// Holds the remote server's object, event and reference types with local ids, and makes the
    /// ones the local server lacks known to its type tree, so event filters and browse filters on
    /// remote types validate locally.
    /// </summary>
    internal class AggregatedTypeCache
    {
        public NodeIdDictionary<ReferenceDescription> TypeNodes { get; set; } = new NodeIdDictionary<ReferenceDescription>();

        public void LoadTypes(ISession session, IServerInternal server, NamespaceMapper mapper)
        {
            var typeNodes = new NodeIdDictionary<ReferenceDescription>();
            // Each entry pairs a remote type id with its local id.
            var toBrowse = new Queue<(NodeId Remote, NodeId Local)>();
            toBrowse.Enqueue((ObjectTypeIds.BaseObjectType, ObjectTypeIds.BaseObjectType));
            toBrowse.Enqueue((ReferenceTypeIds.References, ReferenceTypeIds.References));

            while (toBrowse.Count > 0)
            {
                var (remoteId, localId) = toBrowse.Dequeue();
                foreach (ReferenceDescription subtype in Browser.BrowseAll(session, remoteId, BrowseDirection.Forward, ReferenceTypeIds.HasSubtype, false))
                {
                    if (subtype.NodeId == null || subtype.NodeId.IsAbsolute)
                    {
                        continue;
                    }

                    var remoteSubtypeId = (NodeId)subtype.NodeId;
                    NodeId localSubtypeId = mapper.ToLocalId(remoteSubtypeId);
                    if (typeNodes.ContainsKey(localSubtypeId))
                    {
                        continue;
                    }

                    if (!server.TypeTree.IsKnown(localSubtypeId))
                    {
                        server.TypeTree.AddSubtype(localSubtypeId, localId);
                    }

                    subtype.NodeId = localSubtypeId;
                    subtype.BrowseName = mapper.ToLocalName(subtype.BrowseName);
                    typeNodes[localSubtypeId] = subtype;
                    toBrowse.Enqueue((remoteSubtypeId, localSubtypeId));
                }
            }

            TypeNodes = typeNodes;
        }
    }
}
