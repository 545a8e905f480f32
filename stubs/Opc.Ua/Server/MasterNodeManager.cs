// Stand-in for the OPC Foundation UA .NET Standard SDK (Opc.Ua.Server): INodeManager, MasterNodeManager, ContinuationPoint, OperationContext, RequestType. Plain in-process behaviour.
namespace Opc.Ua.Server
{
    public enum RequestType
    {
        Unknown, FindServers, GetEndpoints, CreateSession, ActivateSession, CloseSession, Cancel, Read, HistoryRead, Write,
        HistoryUpdate, Call, CreateMonitoredItems, ModifyMonitoredItems, SetMonitoringMode, SetTriggering, DeleteMonitoredItems,
        CreateSubscription, ModifySubscription, SetPublishingMode, Publish, Republish, TransferSubscriptions, DeleteSubscriptions,
        AddNodes, AddReferences, DeleteNodes, DeleteReferences, Browse, BrowseNext, TranslateBrowsePathsToNodeIds, QueryFirst,
        QueryNext, RegisterNodes, UnregisterNodes,
    }

    public partial class OperationContext
    {
        public OperationContext(RequestHeader requestHeader, RequestType requestType, IUserIdentity identity = null, Session session = null)
        {
            RequestType = requestType;
            Session = session;
            UserIdentity = identity ?? session?.Identity;
            DiagnosticsMask = (DiagnosticsMasks)(requestHeader?.ReturnDiagnostics ?? 0);
        }

        public RequestType RequestType { get; }
        public Session Session { get; }
        public IUserIdentity UserIdentity { get; }
        public DiagnosticsMasks DiagnosticsMask { get; }
        public StatusCode OperationStatus => StatusCodes.Good;
    }

    public partial class ContinuationPoint : IDisposable
    {
        public Guid Id { get; } = Guid.NewGuid();
        public INodeManager Manager { get; set; }
        public ViewDescription View { get; set; }
        public object NodeToBrowse { get; set; }
        public uint MaxResultsToReturn { get; set; }
        public BrowseDirection BrowseDirection { get; set; }
        public NodeId ReferenceTypeId { get; set; }
        public bool IncludeSubtypes { get; set; }
        public uint NodeClassMask { get; set; }
        public BrowseResultMask ResultMask { get; set; }
        public int Index { get; set; }
        public object Data { get; set; }

        public void Dispose()
        {
            (Data as IDisposable)?.Dispose();
            Data = null;
        }
    }

    public interface INodeManager
    {
        IEnumerable<string> NamespaceUris { get; }
        void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences);
        void DeleteAddressSpace();
        object GetManagerHandle(NodeId nodeId);
        void AddReferences(IDictionary<NodeId, IList<IReference>> references);
        void Browse(OperationContext context, ref ContinuationPoint continuationPoint, IList<ReferenceDescription> references);
        void Read(OperationContext context, double maxAge, IList<ReadValueId> nodesToRead, IList<DataValue> values, IList<ServiceResult> errors);
        void HistoryRead(OperationContext context, HistoryReadDetails details, TimestampsToReturn timestampsToReturn, bool releaseContinuationPoints, IList<HistoryReadValueId> nodesToRead, IList<HistoryReadResult> results, IList<ServiceResult> errors);
        void Write(OperationContext context, IList<WriteValue> nodesToWrite, IList<ServiceResult> errors);
        void Call(OperationContext context, IList<CallMethodRequest> methodsToCall, IList<CallMethodResult> results, IList<ServiceResult> errors);
        ServiceResult SubscribeToEvents(OperationContext context, object sourceId, uint subscriptionId, IEventMonitoredItem monitoredItem, bool unsubscribe);
        ServiceResult SubscribeToAllEvents(OperationContext context, uint subscriptionId, IEventMonitoredItem monitoredItem, bool unsubscribe);
        void CreateMonitoredItems(OperationContext context, uint subscriptionId, double publishingInterval, TimestampsToReturn timestampsToReturn, IList<MonitoredItemCreateRequest> itemsToCreate, IList<ServiceResult> errors, IList<MonitoringFilterResult> filterErrors, IList<IMonitoredItem> monitoredItems, bool createDurable, ref long globalIdCounter);
        void ModifyMonitoredItems(OperationContext context, TimestampsToReturn timestampsToReturn, IList<IMonitoredItem> monitoredItems, IList<MonitoredItemModifyRequest> itemsToModify, IList<ServiceResult> errors, IList<MonitoringFilterResult> filterErrors);
        void DeleteMonitoredItems(OperationContext context, IList<IMonitoredItem> monitoredItems, IList<bool> processedItems, IList<ServiceResult> errors);
        void SetMonitoringMode(OperationContext context, MonitoringMode monitoringMode, IList<IMonitoredItem> monitoredItems, IList<bool> processedItems, IList<ServiceResult> errors);
        NodeMetadata GetPermissionMetadata(OperationContext context, object targetHandle, BrowseResultMask resultMask, Dictionary<NodeId, List<object>> uniqueNodesServiceAttributesCache, bool permissionsOnly);
    }

    /// <summary>
    /// Owns the node managers (the first one holds namespace 0) and finds a node's manager by its namespace. Every
    /// manager gets the whole batch and marks the items it takes (Processed); items nobody took are unknown.
    /// </summary>
    public partial class MasterNodeManager
    {
        private readonly List<INodeManager> m_nodeManagers = new();
        private readonly Dictionary<string, List<INodeManager>> m_namespaceManagers = new();
        private long m_globalIdCounter;

        public MasterNodeManager(IServerInternal server, ApplicationConfiguration configuration, string dynamicNamespaceUri, params INodeManager[] additionalManagers)
        {
            Server = server ?? throw new ArgumentNullException(nameof(server));
            if (dynamicNamespaceUri != null) server.NamespaceUris.GetIndexOrAppend(dynamicNamespaceUri);
            m_nodeManagers.Add(DiagnosticsNodeManager = new DiagnosticsNodeManager(server, configuration));
            m_nodeManagers.AddRange((additionalManagers ?? Array.Empty<INodeManager>()).Where(m => m != null));
            foreach (INodeManager manager in m_nodeManagers)
            {
                foreach (string uri in manager.NamespaceUris) RegisterNamespaceManager(uri, manager);
            }
        }

        protected IServerInternal Server { get; }
        public DiagnosticsNodeManager DiagnosticsNodeManager { get; }
        public IList<INodeManager> NodeManagers => m_nodeManagers;

        /// <summary>Creates every address space, then gives each manager the references the others made to its nodes.</summary>
        public virtual void Startup()
        {
            var externalReferences = new Dictionary<NodeId, IList<IReference>>();
            m_nodeManagers.ToList().ForEach(m => m.CreateAddressSpace(externalReferences));
            m_nodeManagers.ToList().ForEach(m => m.AddReferences(externalReferences));
        }

        public virtual void Shutdown()
        {
            foreach (INodeManager manager in m_nodeManagers.ToList())
            {
                try
                {
                    manager.DeleteAddressSpace();
                    (manager as IDisposable)?.Dispose();
                }
                catch (Exception e)
                {
                    Utils.LogInfo(0, "Node manager shutdown failed: {0}", e.Message);
                }
            }
        }

        public void RegisterNamespaceManager(string namespaceUri, INodeManager nodeManager)
        {
            Server.NamespaceUris.GetIndexOrAppend(namespaceUri);
            lock (m_namespaceManagers)
            {
                if (!m_namespaceManagers.TryGetValue(namespaceUri, out List<INodeManager> managers)) m_namespaceManagers[namespaceUri] = managers = new();
                if (!managers.Contains(nodeManager)) managers.Add(nodeManager);
            }
        }

        public bool UnregisterNamespaceManager(string namespaceUri, INodeManager nodeManager)
        {
            lock (m_namespaceManagers)
            {
                return namespaceUri != null && m_namespaceManagers.TryGetValue(namespaceUri, out List<INodeManager> managers) && managers.Remove(nodeManager);
            }
        }

        /// <summary>Asks the managers registered for the node's namespace; the first handle wins.</summary>
        public virtual object GetManagerHandle(NodeId nodeId, out INodeManager nodeManager)
        {
            nodeManager = null;
            if (NodeId.IsNull(nodeId) || nodeId.NamespaceIndex >= Server.NamespaceUris.Count) return null;
            List<INodeManager> managers;
            lock (m_namespaceManagers)
            {
                string uri = Server.NamespaceUris.GetString(nodeId.NamespaceIndex);
                if (uri == null || !m_namespaceManagers.TryGetValue(uri, out managers)) return null;
                managers = managers.ToList();
            }
            foreach (INodeManager manager in managers)
            {
                object handle = manager.GetManagerHandle(nodeId);
                if (handle == null) continue;
                nodeManager = manager;
                return handle;
            }
            return null;
        }

        public virtual void Read(
            OperationContext context, double maxAge, TimestampsToReturn timestampsToReturn, ReadValueIdCollection nodesToRead,
            out DataValueCollection values, out DiagnosticInfoCollection diagnosticInfos)
        {
            if (nodesToRead == null) throw new ArgumentNullException(nameof(nodesToRead));
            // Unlike the SDK, which also rejects a timestampsToReturn value outside
            // Source..Neither with BadTimestampsToReturnInvalid, this stub checks only maxAge, and
            // it passes every ReadValueId to the managers without first validating its attribute
            // id or index range.
            if (maxAge < 0) throw new ServiceResultException(StatusCodes.BadMaxAgeInvalid);
            values = new DataValueCollection(nodesToRead.Count);
            diagnosticInfos = new DiagnosticInfoCollection(nodesToRead.Count);
            var errors = new List<ServiceResult>();
            foreach (ReadValueId nodeToRead in nodesToRead)
            {
                nodeToRead.Processed = false;
                values.Add(null);
                errors.Add(null);
            }
            foreach (INodeManager manager in m_nodeManagers.ToList()) manager.Read(context, maxAge, nodesToRead, values, errors);
            bool diagnosticsExist = false;
            for (int ii = 0; ii < nodesToRead.Count; ii++)
            {
                ServiceResult error = Result(nodesToRead[ii].Processed, errors[ii]);
                DataValue value = values[ii] ??= new DataValue(error.StatusCode, DateTime.UtcNow);
                if (ServiceResult.IsBad(error)) value.StatusCode = error.StatusCode;
                if (timestampsToReturn is TimestampsToReturn.Source or TimestampsToReturn.Neither) value.ServerTimestamp = DateTime.MinValue;
                if (timestampsToReturn is TimestampsToReturn.Server or TimestampsToReturn.Neither) value.SourceTimestamp = DateTime.MinValue;
                diagnosticsExist |= AddDiagnostics(context, diagnosticInfos, error);
            }
            UpdateDiagnostics(context, diagnosticsExist, ref diagnosticInfos);
        }

        public virtual void Write(OperationContext context, WriteValueCollection nodesToWrite, out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            // Unlike the SDK, this stub does not validate each WriteValue before handing the batch
            // to the managers, so malformed entries reach them instead of getting a per-item error
            // here.
            if (nodesToWrite == null) throw new ArgumentNullException(nameof(nodesToWrite));
            var errors = new List<ServiceResult>();
            foreach (WriteValue nodeToWrite in nodesToWrite)
            {
                nodeToWrite.Processed = false;
                errors.Add(null);
            }
            foreach (INodeManager manager in m_nodeManagers.ToList()) manager.Write(context, nodesToWrite, errors);
            results = new StatusCodeCollection();
            diagnosticInfos = new DiagnosticInfoCollection(nodesToWrite.Count);
            bool diagnosticsExist = false;
            for (int ii = 0; ii < nodesToWrite.Count; ii++)
            {
                ServiceResult error = Result(nodesToWrite[ii].Processed, errors[ii]);
                results.Add(error.StatusCode);
                diagnosticsExist |= AddDiagnostics(context, diagnosticInfos, error);
            }
            UpdateDiagnostics(context, diagnosticsExist, ref diagnosticInfos);
        }

        public virtual void Call(OperationContext context, CallMethodRequestCollection methodsToCall, out CallMethodResultCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            if (methodsToCall == null) throw new ArgumentNullException(nameof(methodsToCall));
            results = new CallMethodResultCollection();
            var errors = new List<ServiceResult>();
            foreach (CallMethodRequest methodToCall in methodsToCall)
            {
                methodToCall.Processed = false;
                results.Add(new CallMethodResult());
                errors.Add(null);
            }
            foreach (INodeManager manager in m_nodeManagers.ToList()) manager.Call(context, methodsToCall, results, errors);
            diagnosticInfos = new DiagnosticInfoCollection(methodsToCall.Count);
            bool diagnosticsExist = false;
            for (int ii = 0; ii < methodsToCall.Count; ii++)
            {
                ServiceResult error = Result(methodsToCall[ii].Processed, errors[ii]);
                (results[ii] ??= new CallMethodResult()).StatusCode = error.StatusCode;
                diagnosticsExist |= AddDiagnostics(context, diagnosticInfos, error);
            }
            UpdateDiagnostics(context, diagnosticsExist, ref diagnosticInfos);
        }

        public virtual void Browse(
            OperationContext context, ViewDescription view, uint maxReferencesPerNode, BrowseDescriptionCollection nodesToBrowse,
            out BrowseResultCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            if (nodesToBrowse == null) throw new ArgumentNullException(nameof(nodesToBrowse));
            results = new BrowseResultCollection(nodesToBrowse.Count);
            diagnosticInfos = new DiagnosticInfoCollection(nodesToBrowse.Count);
            bool diagnosticsExist = false;
            foreach (BrowseDescription nodeToBrowse in nodesToBrowse)
            {
                var result = new BrowseResult();
                results.Add(result);
                ServiceResult error = new ServiceResult(StatusCodes.BadNodeIdUnknown);
                object handle = GetManagerHandle(nodeToBrowse.NodeId, out INodeManager manager);
                if (handle != null)
                {
                    bool allTypes = NodeId.IsNull(nodeToBrowse.ReferenceTypeId);
                    var cp = new ContinuationPoint
                    {
                        Manager = manager,
                        View = view,
                        NodeToBrowse = handle,
                        MaxResultsToReturn = maxReferencesPerNode,
                        BrowseDirection = nodeToBrowse.BrowseDirection,
                        ReferenceTypeId = allTypes ? ReferenceTypeIds.References : nodeToBrowse.ReferenceTypeId,
                        IncludeSubtypes = allTypes || nodeToBrowse.IncludeSubtypes,
                        NodeClassMask = nodeToBrowse.NodeClassMask,
                        ResultMask = (BrowseResultMask)nodeToBrowse.ResultMask,
                    };
                    error = Fetch(context, cp, result);
                }
                result.StatusCode = error.StatusCode;
                diagnosticsExist |= AddDiagnostics(context, diagnosticInfos, error);
            }
            UpdateDiagnostics(context, diagnosticsExist, ref diagnosticInfos);
        }

        /// <summary>Continues the browses whose continuation points the session keeps; released ones are only freed.</summary>
        public virtual void BrowseNext(
            OperationContext context, bool releaseContinuationPoints, ByteStringCollection continuationPoints,
            out BrowseResultCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            if (continuationPoints == null) throw new ArgumentNullException(nameof(continuationPoints));
            results = new BrowseResultCollection(continuationPoints.Count);
            diagnosticInfos = new DiagnosticInfoCollection(continuationPoints.Count);
            bool diagnosticsExist = false;
            foreach (byte[] continuationPoint in continuationPoints)
            {
                var result = new BrowseResult();
                results.Add(result);
                ContinuationPoint cp = context?.Session?.RestoreContinuationPoint(continuationPoint);
                ServiceResult error = cp == null ? new ServiceResult(StatusCodes.BadContinuationPointInvalid) : ServiceResult.Good;
                if (cp != null && releaseContinuationPoints) cp.Dispose();
                else if (cp != null) error = Fetch(context, cp, result);
                result.StatusCode = error.StatusCode;
                diagnosticsExist |= AddDiagnostics(context, diagnosticInfos, error);
            }
            UpdateDiagnostics(context, diagnosticsExist, ref diagnosticInfos);
        }

        private ServiceResult Fetch(OperationContext context, ContinuationPoint cp, BrowseResult result)
        {
            ServiceResult error;
            ReferenceDescriptionCollection references = result.References;
            try
            {
                error = FetchReferences(context, true, ref cp, ref references);
            }
            catch (Exception e)
            {
                error = ServiceResult.Create(e, StatusCodes.BadUnexpectedError, "Unexpected error browsing node.");
            }
            result.References = references;
            if (cp != null) result.ContinuationPoint = cp.Id.ToByteArray();
            return error;
        }

        /// <summary>
        /// Browses through the continuation point's manager. References it left Unfiltered (target in another manager)
        /// are completed from the target's manager. A continuation point still open is kept in the session.
        /// </summary>
        protected ServiceResult FetchReferences(OperationContext context, bool assignContinuationPoint, ref ContinuationPoint cp, ref ReferenceDescriptionCollection references)
        {
            uint nodeClassMask = cp.NodeClassMask;
            BrowseResultMask resultMask = cp.ResultMask;
            var fetched = new List<ReferenceDescription>();
            cp.Manager.Browse(context, ref cp, fetched);
            references ??= new ReferenceDescriptionCollection();
            foreach (ReferenceDescription description in fetched)
            {
                if (!description.Unfiltered || Complete(description, nodeClassMask, resultMask)) references.Add(description);
            }
            if (cp == null) return ServiceResult.Good;
            if (!assignContinuationPoint)
            {
                cp.Dispose();
                cp = null;
                return new ServiceResult(StatusCodes.BadNoContinuationPoints);
            }
            context?.Session?.SaveContinuationPoint(cp);
            return ServiceResult.Good;
        }

        private bool Complete(ReferenceDescription description, uint nodeClassMask, BrowseResultMask resultMask)
        {
            NodeId targetId = ExpandedNodeId.ToNodeId(description.NodeId, Server.NamespaceUris);
            if (GetManagerHandle(targetId, out _) is not NodeHandle { Node: NodeState target }) return true;
            if (nodeClassMask != 0 && (nodeClassMask & (uint)target.NodeClass) == 0) return false;
            description.SetTargetAttributes(resultMask, target.NodeClass, target.BrowseName, target.DisplayName, (target as BaseInstanceState)?.TypeDefinitionId);
            description.Unfiltered = false;
            return true;
        }

        public virtual void CreateMonitoredItems(
            OperationContext context, uint subscriptionId, double publishingInterval, TimestampsToReturn timestampsToReturn,
            IList<MonitoredItemCreateRequest> itemsToCreate, IList<ServiceResult> errors, IList<MonitoringFilterResult> filterResults,
            IList<IMonitoredItem> monitoredItems, bool createDurable)
        {
            Fill(errors, itemsToCreate.Count);
            Fill(filterResults, itemsToCreate.Count);
            Fill(monitoredItems, itemsToCreate.Count);
            foreach (MonitoredItemCreateRequest itemToCreate in itemsToCreate) itemToCreate.Processed = false;
            foreach (INodeManager manager in m_nodeManagers.ToList())
            {
                manager.CreateMonitoredItems(context, subscriptionId, publishingInterval, timestampsToReturn, itemsToCreate, errors, filterResults, monitoredItems, createDurable, ref m_globalIdCounter);
            }
            for (int ii = 0; ii < itemsToCreate.Count; ii++)
            {
                if (!itemsToCreate[ii].Processed) errors[ii] = StatusCodes.BadNodeIdUnknown;
            }
        }

        public virtual void ModifyMonitoredItems(
            OperationContext context, TimestampsToReturn timestampsToReturn, IList<IMonitoredItem> monitoredItems,
            IList<MonitoredItemModifyRequest> itemsToModify, IList<ServiceResult> errors, IList<MonitoringFilterResult> filterResults)
        {
            Fill(errors, monitoredItems.Count);
            Fill(filterResults, monitoredItems.Count);
            foreach (INodeManager manager in Owners(monitoredItems))
            {
                manager.ModifyMonitoredItems(context, timestampsToReturn, monitoredItems, itemsToModify, errors, filterResults);
            }
        }

        public virtual void DeleteMonitoredItems(OperationContext context, uint subscriptionId, IList<IMonitoredItem> itemsToDelete, IList<ServiceResult> errors)
        {
            Fill(errors, itemsToDelete.Count);
            var processed = new List<bool>(new bool[itemsToDelete.Count]);
            foreach (INodeManager manager in Owners(itemsToDelete)) manager.DeleteMonitoredItems(context, itemsToDelete, processed, errors);
            SetUnprocessed(processed, errors);
        }

        public virtual void SetMonitoringMode(OperationContext context, MonitoringMode monitoringMode, IList<IMonitoredItem> itemsToModify, IList<ServiceResult> errors)
        {
            Fill(errors, itemsToModify.Count);
            var processed = new List<bool>(new bool[itemsToModify.Count]);
            foreach (INodeManager manager in Owners(itemsToModify)) manager.SetMonitoringMode(context, monitoringMode, itemsToModify, processed, errors);
            SetUnprocessed(processed, errors);
        }

        /// <summary>Nodes carry no role permissions here: any node with a handle may be accessed.</summary>
        protected ServiceResult ValidatePermissions(
            OperationContext context, INodeManager nodeManager, object nodeHandle, PermissionType requestedPermision,
            Dictionary<NodeId, List<object>> uniqueNodesServiceAttributes = null, bool permissionsOnly = false)
        {
            if (nodeHandle == null) return StatusCodes.BadNodeIdUnknown;
            return ServiceResult.Good;
        }

        protected void UpdateDiagnostics(OperationContext context, bool diagnosticsExist, ref DiagnosticInfoCollection diagnosticInfos)
        {
            if (!diagnosticsExist) diagnosticInfos?.Clear();
        }

        private bool AddDiagnostics(OperationContext context, DiagnosticInfoCollection diagnosticInfos, ServiceResult error)
        {
            if (context == null || (context.DiagnosticsMask & DiagnosticsMasks.OperationAll) == 0) return false;
            bool bad = ServiceResult.IsBad(error);
            diagnosticInfos.Add(bad ? ServerUtils.CreateDiagnosticInfo(Server, context, error) : null);
            return bad;
        }

        private static ServiceResult Result(bool processed, ServiceResult error) =>
            !processed ? new ServiceResult(StatusCodes.BadNodeIdUnknown) : error ?? ServiceResult.Good;

        private List<INodeManager> Owners(IList<IMonitoredItem> items) =>
            m_nodeManagers.Where(m => items.Any(item => item != null && item.NodeManager == m)).ToList();

        private static void SetUnprocessed(IList<bool> processed, IList<ServiceResult> errors)
        {
            for (int ii = 0; ii < processed.Count; ii++)
            {
                if (!processed[ii]) errors[ii] = StatusCodes.BadMonitoredItemIdInvalid;
            }
        }

        private static void Fill<T>(IList<T> list, int count)
        {
            while (list != null && list.Count < count) list.Add(default);
        }
    }
}
