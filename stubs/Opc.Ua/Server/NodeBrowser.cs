// Stand-in for the OPC Foundation UA .NET Standard SDK (Opc.Ua): INodeBrowser, NodeBrowser, TypeTable. Plain in-process behaviour.
namespace Opc.Ua
{
    public interface INodeBrowser : IDisposable
    {
        IReference Next();
        void Push(IReference reference);
    }

    /// <summary>Returns the references added to it that pass the browse direction and reference type filter.</summary>
    public partial class NodeBrowser : INodeBrowser
    {
        private readonly List<IReference> m_references = new();
        private readonly Stack<IReference> m_pushBack = new();
        private int m_index;

        public NodeBrowser(
            ISystemContext context, ViewDescription view, NodeId referenceType, bool includeSubtypes, BrowseDirection browseDirection,
            QualifiedName browseName, IEnumerable<IReference> additionalReferences, bool internalOnly)
        {
            SystemContext = context;
            View = view;
            ReferenceType = referenceType;
            IncludeSubtypes = includeSubtypes;
            BrowseDirection = browseDirection;
            BrowseName = browseName;
            InternalOnly = internalOnly;
            if (additionalReferences != null) m_references.AddRange(additionalReferences);
        }

        protected ISystemContext SystemContext { get; }
        protected ViewDescription View { get; }
        protected NodeId ReferenceType { get; }
        protected bool IncludeSubtypes { get; }
        protected BrowseDirection BrowseDirection { get; }
        protected QualifiedName BrowseName { get; }
        protected bool InternalOnly { get; }
        protected object DataLock { get; } = new object();

        public virtual IReference Next()
        {
            lock (DataLock)
            {
                if (m_pushBack.Count > 0) return m_pushBack.Pop();
                while (m_index < m_references.Count)
                {
                    IReference reference = m_references[m_index++];
                    if (IsRequired(reference.ReferenceTypeId, reference.IsInverse)) return reference;
                }
                return null;
            }
        }

        public void Push(IReference reference)
        {
            lock (DataLock) m_pushBack.Push(reference);
        }

        public void Add(IReference reference)
        {
            lock (DataLock) m_references.Add(reference);
        }

        /// <summary>True when a reference of this type and direction passes the filter.</summary>
        protected bool IsRequired(NodeId referenceType, bool isInverse)
        {
            if (BrowseDirection == (isInverse ? BrowseDirection.Forward : BrowseDirection.Inverse)) return false;
            if (NodeId.IsNull(ReferenceType) || Equals(ReferenceType, referenceType)) return true;
            return IncludeSubtypes && SystemContext?.TypeTable != null && SystemContext.TypeTable.IsTypeOf(referenceType, ReferenceType);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) { }
    }

    /// <summary>The known types and their supertypes; starts with the standard reference types and a few object types.</summary>
    public partial class TypeTable
    {
        // Subtype, supertype (0 = none): References, NonHierarchical, Hierarchical, HasChild, Organizes, HasEventSource,
        // HasModellingRule, HasEncoding, HasDescription, HasTypeDefinition, GeneratesEvent, Aggregates, HasSubtype,
        // HasProperty, HasComponent, HasNotifier, HasOrderedComponent; BaseObjectType, FolderType, ServerType,
        // BaseEventType, BaseModelChangeEventType, GeneralModelChangeEventType.
        private static readonly uint[] s_standardTypes =
        {
            31, 0, 32, 31, 33, 31, 34, 33, 35, 33, 36, 33, 37, 32, 38, 32, 39, 32, 40, 32, 41, 32, 44, 34,
            45, 34, 46, 44, 47, 44, 48, 36, 49, 47, 58, 0, 61, 58, 2004, 58, 2041, 58, 2132, 2041, 2133, 2132,
        };

        private readonly Dictionary<NodeId, NodeId> m_superTypes = new();

        /// <summary>
        /// The table starts with the pairs above already in it. The SDK's TypeTable takes a
        /// NamespaceTable in its constructor and starts empty; its types are added as nodes are
        /// loaded.
        /// </summary>
        public TypeTable()
        {
            for (int ii = 0; ii < s_standardTypes.Length; ii += 2)
            {
                AddSubtype(s_standardTypes[ii], s_standardTypes[ii + 1] == 0 ? null : (NodeId)s_standardTypes[ii + 1]);
            }
        }

        public bool IsKnown(NodeId typeId)
        {
            lock (m_superTypes) return typeId != null && m_superTypes.ContainsKey(typeId);
        }

        public void AddSubtype(NodeId subTypeId, NodeId superTypeId)
        {
            lock (m_superTypes) m_superTypes[subTypeId] = superTypeId;
        }

        public NodeId FindSuperType(NodeId typeId)
        {
            lock (m_superTypes) return typeId != null && m_superTypes.TryGetValue(typeId, out NodeId superType) ? superType : null;
        }

        public bool IsTypeOf(NodeId subTypeId, NodeId superTypeId)
        {
            for (int depth = 0; subTypeId != null && depth < 100; depth++, subTypeId = FindSuperType(subTypeId))
            {
                if (Equals(subTypeId, superTypeId)) return true;
            }
            return false;
        }
    }
}
