using System.Collections.Generic;
using Opc.Ua;
using ISession = Opc.Ua.Client.ISession;

namespace AggregationServer
{
    /// <summary>
    /// Browses one node on the remote server and returns its references with local ids. The
    /// client interface's root folder (source null) stands for the remote Objects folder, so
    /// references to that folder point at the root instead.
    /// </summary>
    public class Browser : NodeBrowser
    {
        private readonly ISession m_session;
        private readonly NamespaceMapper m_mapper;
        private readonly NodeId m_source;
        private readonly NodeId m_rootId;
        private List<IReference> m_references;
        private int m_position;

        public Browser(
            ISystemContext context,
            ViewDescription view,
            NodeId referenceType,
            bool includeSubtypes,
            BrowseDirection browseDirection,
            QualifiedName browseName,
            IEnumerable<IReference> additionalReferences,
            bool internalOnly,
            ISession client,
            NamespaceMapper mapper,
            NodeId source,
            NodeId rootId)
            : base(context, view, referenceType, includeSubtypes, browseDirection, browseName, additionalReferences, internalOnly)
        {
            m_session = client;
            m_mapper = mapper;
            m_source = source;
            m_rootId = rootId;
        }

        /// <summary>
        /// Returns a pushed-back reference first; the remote browse runs on the first call.
        /// </summary>
        public override IReference Next()
        {
            IReference reference = base.Next();
            if (reference != null)
            {
                return reference;
            }

            if (m_references == null)
            {
                m_references = Fetch();
            }

            return m_position < m_references.Count ? m_references[m_position++] : null;
        }

        private List<IReference> Fetch()
        {
            NodeId remoteId = m_source == null ? ObjectIds.ObjectsFolder : m_mapper.ToRemoteId(m_source);
            ReferenceDescriptionCollection remote = BrowseAll(m_session, remoteId, BrowseDirection, m_mapper.ToRemoteId(ReferenceType), IncludeSubtypes);
            if (m_source == null)
            {
                // The root sits under the local Objects folder, not under the remote root.
                remote = remote.ExceptRootFolder();
            }

            var references = new List<IReference>();
            foreach (ReferenceDescription description in remote)
            {
                // Targets on other servers keep their absolute id; the remote Objects folder is the root.
                ExpandedNodeId targetId = description.NodeId.IsAbsolute ? description.NodeId
                    : ObjectIds.ObjectsFolder == description.NodeId ? m_rootId
                    : m_mapper.ToLocalId(description.NodeId);
                NodeId referenceTypeId = m_mapper.ToLocalId(description.ReferenceTypeId);
                NodeState target = description.NodeId.IsAbsolute ? null : CreateTarget(description, (NodeId)targetId);
                references.Add(target == null
                    ? new NodeStateReference(referenceTypeId, !description.IsForward, targetId)
                    : new NodeStateReference(referenceTypeId, !description.IsForward, target));
            }
            return references;
        }

        /// <summary>
        /// Instances get a placeholder filled from the browse result, so describing the reference
        /// needs no further remote read.
        /// </summary>
        private NodeState CreateTarget(ReferenceDescription description, NodeId targetId)
        {
            BaseInstanceState target;
            switch (description.NodeClass)
            {
                case NodeClass.Object: target = new BaseObjectState(null); break;
                case NodeClass.Variable: target = new BaseDataVariableState(null); break;
                case NodeClass.Method: target = new MethodState(null); break;
                default: return null;
            }

            target.NodeId = targetId;
            target.BrowseName = m_mapper.ToLocalName(description.BrowseName);
            target.DisplayName = description.DisplayName;
            if (description.TypeDefinition != null && !description.TypeDefinition.IsAbsolute)
            {
                target.TypeDefinitionId = (NodeId)m_mapper.ToLocalId(description.TypeDefinition);
            }
            return target;
        }

        /// <summary>
        /// Browses one remote node for all target attributes.
        /// </summary>
        internal static ReferenceDescriptionCollection BrowseAll(ISession session, NodeId nodeId, BrowseDirection browseDirection, NodeId referenceTypeId, bool includeSubtypes)
        {
            var nodesToBrowse = new BrowseDescriptionCollection
            {
                new BrowseDescription
                {
                    NodeId = nodeId,
                    BrowseDirection = browseDirection,
                    ReferenceTypeId = referenceTypeId,
                    IncludeSubtypes = includeSubtypes,
                    ResultMask = (uint)BrowseResultMask.All
                }
            };
            session.Browse(null, null, 0, nodesToBrowse, out BrowseResultCollection results, out DiagnosticInfoCollection diagnosticInfos);
            var references = new ReferenceDescriptionCollection();
            while (true)
            {
                ClientBase.ValidateResponse(results, nodesToBrowse);
                if (StatusCode.IsBad(results[0].StatusCode))
                {
                    throw new ServiceResultException(new ServiceResult(results[0].StatusCode));
                }
                references.AddRange(results[0].References);
                // The remote server may limit references per node; its continuation point fetches the rest.
                if (results[0].ContinuationPoint == null || results[0].ContinuationPoint.Length == 0)
                {
                    return references;
                }
                session.BrowseNext(null, false, new ByteStringCollection { results[0].ContinuationPoint }, out results, out diagnosticInfos);
            }
        }
    }
}
