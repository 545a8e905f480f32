using System;
using System.Linq;
using Opc.Ua;

namespace AggregationServer
{
    /// <summary>
    /// Maps namespace indexes between a remote server's namespace table and the local one. Remote
    /// URIs are held locally as applicationUri + ":" + uri, except index 0 and the type-system
    /// URIs, which keep their own URI. An index outside the remote table is left as is.
    /// </summary>
    public class NamespaceMapper
    {
        public string[] TypeSystemNamespaceUris { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Entry i holds the local index of remote index i.
        /// </summary>
        public int[] LocalNamespaceIndexes { get; private set; } = Array.Empty<int>();

        /// <summary>
        /// The combined local table returned by Initialize.
        /// </summary>
        public NamespaceTable LocalNamespaceUris { get; private set; } = new NamespaceTable(Array.Empty<string>());

        public NamespaceTable RemoteNamespaceUris { get; private set; } = new NamespaceTable(Array.Empty<string>());

        /// <summary>
        /// Merges the remote namespace table into a copy of the local one and returns the
        /// combined table; the given tables are not changed.
        /// </summary>
        public StringTable Initialize(NamespaceTable localNamespaceUris, NamespaceTable remoteNamespaceUris, string applicationUri)
        {
            LocalNamespaceUris = new NamespaceTable(localNamespaceUris.ToArray());
            RemoteNamespaceUris = new NamespaceTable(remoteNamespaceUris.ToArray());
            var indexes = new int[RemoteNamespaceUris.Count];
            for (uint ii = 0; ii < indexes.Length; ii++)
            {
                string uri = RemoteNamespaceUris.GetString(ii);
                if (ii != 0 && !TypeSystemNamespaceUris.Contains(uri))
                {
                    uri = applicationUri + ":" + uri;
                }
                indexes[ii] = LocalNamespaceUris.GetIndexOrAppend(uri);
            }
            LocalNamespaceIndexes = indexes;
            return LocalNamespaceUris;
        }

        public NodeId ToLocalId(NodeId nodeId) => MapId(nodeId, ToLocalIndex);

        public NodeId ToRemoteId(NodeId nodeId) => MapId(nodeId, ToRemoteIndex);

        public QualifiedName ToLocalName(QualifiedName name) => MapName(name, ToLocalIndex);

        public QualifiedName ToRemoteName(QualifiedName name) => MapName(name, ToRemoteIndex);

        public Variant ToLocalVariant(Variant value) => MapVariant(value, ToLocalIndex);

        public Variant ToRemoteVariant(Variant value) => MapVariant(value, ToRemoteIndex);

        public object ToLocalValue(object value) => MapValue(value, ToLocalIndex);

        internal ExpandedNodeId ToLocalId(ExpandedNodeId nodeId) => (ExpandedNodeId)MapValue(nodeId, ToLocalIndex);

        private ushort ToLocalIndex(ushort index)
        {
            return index < LocalNamespaceIndexes.Length ? (ushort)LocalNamespaceIndexes[index] : index;
        }

        private ushort ToRemoteIndex(ushort index)
        {
            int remote = Array.IndexOf(LocalNamespaceIndexes, (int)index);
            return remote < 0 ? index : (ushort)remote;
        }

        private static NodeId MapId(NodeId nodeId, Func<ushort, ushort> map)
        {
            if (nodeId == null || map(nodeId.NamespaceIndex) == nodeId.NamespaceIndex)
            {
                return nodeId;
            }
            return new NodeId(nodeId.Identifier, map(nodeId.NamespaceIndex));
        }

        private static QualifiedName MapName(QualifiedName name, Func<ushort, ushort> map)
        {
            return name == null ? null : new QualifiedName(name.Name, map(name.NamespaceIndex));
        }

        /// <summary>
        /// A variant is rebuilt only when its value holds ids or names, so other values keep
        /// their type information.
        /// </summary>
        private static Variant MapVariant(Variant value, Func<ushort, ushort> map)
        {
            object mapped = MapValue(value.Value, map);
            return ReferenceEquals(mapped, value.Value) ? value : new Variant(mapped);
        }

        private static object MapValue(object value, Func<ushort, ushort> map)
        {
            switch (value)
            {
                // Ids on another server or given by URI keep their meaning.
                case ExpandedNodeId id: return id.IsAbsolute ? id : (ExpandedNodeId)MapId((NodeId)id, map);
                case NodeId id: return MapId(id, map);
                case QualifiedName name: return MapName(name, map);
                case ExpandedNodeId[] ids: return Array.ConvertAll(ids, x => (ExpandedNodeId)MapValue(x, map));
                case NodeId[] ids: return Array.ConvertAll(ids, x => MapId(x, map));
                case QualifiedName[] names: return Array.ConvertAll(names, x => MapName(x, map));
                case Variant[] values: return Array.ConvertAll(values, x => MapVariant(x, map));
                default: return value;
            }
        }
    }
}
