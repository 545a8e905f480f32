// Stand-in for the OPC Foundation UA .NET Standard SDK (Opc.Ua.Server): CustomNodeManager2, DiagnosticsNodeManager, NodeHandle, NodeIdDictionary, NodeMetadata, MonitoredNode2. Plain in-process behaviour.
namespace Opc.Ua.Server
{
    public partial class NodeIdDictionary<T> : Dictionary<NodeId, T>
    {
    }

    /// <summary>A node manager's handle of a node; Validated once Node is known.</summary>
    public partial class NodeHandle
    {
        public NodeHandle() { }

        public NodeHandle(NodeId nodeId, NodeState node)
        {
            NodeId = nodeId;
            Node = node;
            Validated = true;
        }

        public NodeId NodeId { get; set; }
        public NodeState Node { get; set; }
        public bool Validated { get; set; }
        public int Index { get; set; }
        public MonitoredNode2 MonitoredNode { get; set; }
    }

    public partial class NodeMetadata
    {
        public NodeMetadata(object handle, NodeId nodeId)
        {
            Handle = handle;
            NodeId = nodeId;
        }

        public object Handle { get; }
        public NodeId NodeId { get; }
    }

    public partial class MonitoredNode2
    {
        public MonitoredNode2(CustomNodeManager2 nodeManager, NodeState node)
        {
            NodeManager = nodeManager;
            Node = node;
        }

        public CustomNodeManager2 NodeManager { get; }
        public NodeState Node { get; }
        public List<MonitoredItem> MonitoredItems { get; } = new();
        public bool HasMonitoredItems => MonitoredItems.Count > 0;

        /// <summary>
        /// Event items go into this same list as data change items, and this stub never passes them
        /// events. The SDK keeps event items in their own list and forwards reported events to
        /// them.
        /// </summary>
        public void Add(MonitoredItem datachangeItem)
        {
            if (MonitoredItems.Contains(datachangeItem)) return;
            if (!HasMonitoredItems) Node.StateChanged += OnNodeChanged;
            MonitoredItems.Add(datachangeItem);
        }

        public void Remove(MonitoredItem monitoredItem)
        {
            if (MonitoredItems.Remove(monitoredItem) && !HasMonitoredItems) Node.StateChanged -= OnNodeChanged;
        }

        /// <summary>Each data change item queues the current value of its attribute.</summary>
        private void OnNodeChanged(ISystemContext context, NodeState node)
        {
            lock (NodeManager.Lock)
            {
                foreach (MonitoredItem item in MonitoredItems.Where(i => (i.MonitoredItemType & MonitoredItemTypeMask.DataChange) != 0))
                {
                    var value = new DataValue(StatusCodes.Good, DateTime.UtcNow);
                    item.QueueValue(value, node.ReadAttribute(context, item.AttributeId, item.IndexRange, item.DataEncoding, value));
                }
            }
        }
    }

    /// <summary>
    /// A node manager for the namespaces given to its constructor, whose nodes are the predefined nodes. The public
    /// INodeManager calls take the unprocessed items in its namespaces, build NodeHandles, serve validated handles from
    /// their nodes and pass the others to the protected overloads.
    /// </summary>
    public partial class CustomNodeManager2 : INodeManager, INodeIdFactory, IDisposable
    {
        private readonly Dictionary<NodeId, (NodeState Node, int Uses)> m_componentCache = new();
        private ushort[] m_namespaceIndexes = Array.Empty<ushort>();
        private string[] m_namespaceUris = Array.Empty<string>();

        protected CustomNodeManager2(IServerInternal server, ApplicationConfiguration configuration, params string[] namespaceUris)
        {
            Server = server ?? throw new ArgumentNullException(nameof(server));
            SystemContext = new ServerSystemContext(server) { NodeIdFactory = this };
            SetNamespaceIndexes((namespaceUris ?? Array.Empty<string>()).Select(server.NamespaceUris.GetIndexOrAppend).ToArray());
            int maxQueueSize = configuration?.ServerConfiguration?.MaxNotificationQueueSize ?? 0;
            MaxQueueSize = maxQueueSize > 0 ? (uint)maxQueueSize : 1000;
        }

        public object Lock { get; } = new object();
        public IServerInternal Server { get; }
        public ServerSystemContext SystemContext { get; }
        public ushort NamespaceIndex => m_namespaceIndexes.Length > 0 ? m_namespaceIndexes[0] : (ushort)0;
        public IReadOnlyList<ushort> NamespaceIndexes => m_namespaceIndexes;
        public IEnumerable<string> NamespaceUris => m_namespaceUris;
        public uint MaxQueueSize { get; }
        /// <summary>
        /// This is a fixed value in this stub. The SDK reads it from the server configuration's
        /// MaxDurableNotificationQueueSize, the same way MaxQueueSize comes from
        /// MaxNotificationQueueSize.
        /// </summary>
        public uint MaxDurableQueueSize { get; } = 200000;
        protected NodeIdDictionary<NodeState> PredefinedNodes { get; } = new();
        protected NodeIdDictionary<MonitoredNode2> MonitoredNodes { get; } = new();

        protected void SetNamespaceIndexes(ushort[] namespaceIndexes)
        {
            lock (Lock)
            {
                m_namespaceIndexes = namespaceIndexes.ToArray();
                m_namespaceUris = namespaceIndexes.Select(index => Server.NamespaceUris.GetString(index)).ToArray();
            }
        }

        public virtual NodeId New(ISystemContext context, NodeState node) => node.NodeId;

        /// <summary>
        /// The body is empty in this stub, so nothing here calls LoadPredefinedNodes. The SDK's
        /// version calls LoadPredefinedNodes with SystemContext and externalReferences.
        /// </summary>
        public virtual void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences) { }

        /// <summary>
        /// The body is empty in this stub. The SDK's version adds each node from the collection
        /// returned by the LoadPredefinedNodes(ISystemContext) overload and records their
        /// references in externalReferences.
        /// </summary>
        protected virtual void LoadPredefinedNodes(ISystemContext context, IDictionary<NodeId, IList<IReference>> externalReferences) { }

        public virtual void DeleteAddressSpace()
        {
            lock (Lock)
            {
                PredefinedNodes.Clear();
                MonitoredNodes.Clear();
                m_componentCache.Clear();
            }
        }

        /// <summary>
        /// The node is stored as given. Type nodes are not added to the server's type tree here,
        /// whereas the SDK registers each BaseTypeState it adds.
        /// </summary>
        protected virtual void AddPredefinedNode(ISystemContext context, NodeState node)
        {
            lock (Lock)
            {
                PredefinedNodes[node.NodeId] = node;
                var children = new List<BaseInstanceState>();
                node.GetChildren(context, children);
                foreach (BaseInstanceState child in children.Where(c => !NodeId.IsNull(c.NodeId))) AddPredefinedNode(context, child);
            }
        }

        public virtual void AddReferences(IDictionary<NodeId, IList<IReference>> references)
        {
            lock (Lock)
            {
                foreach (KeyValuePair<NodeId, IList<IReference>> entry in references)
                {
                    if (!PredefinedNodes.TryGetValue(entry.Key, out NodeState source)) continue;
                    foreach (IReference reference in entry.Value) source.AddReference(reference.ReferenceTypeId, reference.IsInverse, reference.TargetId);
                }
            }
        }

        public NodeState FindPredefinedNode(NodeId nodeId, Type expectedType)
        {
            lock (Lock)
            {
                return nodeId != null && PredefinedNodes.TryGetValue(nodeId, out NodeState node) && (expectedType?.IsInstanceOfType(node) ?? true) ? node : null;
            }
        }

        public NodeState FindNodeInAddressSpace(NodeId nodeId)
        {
            lock (Lock) return GetManagerHandle(SystemContext, nodeId, null)?.Node;
        }

        protected virtual bool IsNodeIdInNamespace(NodeId nodeId) => !NodeId.IsNull(nodeId) && m_namespaceIndexes.Contains(nodeId.NamespaceIndex);

        protected virtual NodeHandle IsHandleInNamespace(object managerHandle) =>
            managerHandle is NodeHandle handle && IsNodeIdInNamespace(handle.NodeId) ? handle : null;

        public virtual object GetManagerHandle(NodeId nodeId)
        {
            lock (Lock) return GetManagerHandle(SystemContext, nodeId, null);
        }

        protected virtual NodeHandle GetManagerHandle(ServerSystemContext context, NodeId nodeId, IDictionary<NodeId, NodeState> cache)
        {
            if (!IsNodeIdInNamespace(nodeId)) return null;
            return PredefinedNodes.TryGetValue(nodeId, out NodeState node) ? new NodeHandle(nodeId, node) : null;
        }

        protected virtual NodeState ValidateNode(ServerSystemContext context, NodeHandle handle, IDictionary<NodeId, NodeState> cache)
        {
            if (handle == null) return null;
            if (!handle.Validated)
            {
                handle.Node = FindNodeInCache(context, handle, cache);
                handle.Validated = handle.Node != null;
            }
            return handle.Node;
        }

        protected virtual NodeState FindNodeInCache(ServerSystemContext context, NodeHandle handle, IDictionary<NodeId, NodeState> cache) =>
            cache != null && cache.TryGetValue(handle.NodeId, out NodeState node) ? node : LookupNodeInComponentCache(context, handle);

        protected NodeState LookupNodeInComponentCache(ISystemContext context, NodeHandle handle)
        {
            lock (Lock) return m_componentCache.TryGetValue(handle.NodeId, out var entry) ? entry.Node : null;
        }

        /// <summary>Caches the node, or counts one more use of the node already cached, which is returned.</summary>
        protected NodeState AddNodeToComponentCache(ISystemContext context, NodeHandle handle, NodeState node)
        {
            lock (Lock)
            {
                if (m_componentCache.TryGetValue(handle.NodeId, out var entry)) node = entry.Node;
                m_componentCache[handle.NodeId] = (node, entry.Uses + 1);
                return node;
            }
        }

        protected void RemoveNodeFromComponentCache(ISystemContext context, NodeHandle handle)
        {
            lock (Lock)
            {
                if (!m_componentCache.TryGetValue(handle.NodeId, out var entry)) return;
                if (entry.Uses > 1) m_componentCache[handle.NodeId] = (entry.Node, entry.Uses - 1);
                else m_componentCache.Remove(handle.NodeId);
            }
        }

        public virtual void Browse(OperationContext context, ref ContinuationPoint continuationPoint, IList<ReferenceDescription> references)
        {
            ServerSystemContext systemContext = SystemContext.Copy(context);
            ValidateViewDescription(systemContext, continuationPoint.View);
            NodeHandle handle = IsHandleInNamespace(continuationPoint.NodeToBrowse) ?? throw new ServiceResultException(StatusCodes.BadNodeIdUnknown);
            INodeBrowser browser;
            lock (Lock)
            {
                NodeState source = ValidateNode(systemContext, handle, null) ?? throw new ServiceResultException(StatusCodes.BadNodeIdUnknown);
                if (!IsNodeInView(systemContext, continuationPoint, source)) throw new ServiceResultException(StatusCodes.BadNodeNotInView);
                browser = continuationPoint.Data as INodeBrowser;
                continuationPoint.Data = browser ??= source.CreateBrowser(
                    systemContext, continuationPoint.View, continuationPoint.ReferenceTypeId, continuationPoint.IncludeSubtypes,
                    continuationPoint.BrowseDirection, null, null, false);
            }
            lock (browser)
            {
                var cache = new Dictionary<NodeId, NodeState>();
                for (IReference reference = browser.Next(); reference != null; reference = browser.Next())
                {
                    ReferenceDescription description = GetReferenceDescription(systemContext, cache, reference, continuationPoint);
                    if (description == null) continue;
                    if (continuationPoint.MaxResultsToReturn > 0 && references.Count >= continuationPoint.MaxResultsToReturn)
                    {
                        browser.Push(reference);
                        return;
                    }
                    references.Add(description);
                }
                continuationPoint.Dispose();
                continuationPoint = null;
            }
        }

        /// <summary>Describes the reference; a target this manager does not own is left Unfiltered for the master to complete.</summary>
        protected virtual ReferenceDescription GetReferenceDescription(ServerSystemContext context, Dictionary<NodeId, NodeState> cache, IReference reference, ContinuationPoint continuationPoint)
        {
            var description = new ReferenceDescription { NodeId = reference.TargetId };
            description.SetReferenceType(continuationPoint.ResultMask, reference.ReferenceTypeId, !reference.IsInverse);
            if (!IsReferenceInView(context, continuationPoint, reference)) return null;
            if (NodeId.IsNull(reference.TargetId) || reference.TargetId.IsAbsolute) return description;
            NodeState target = (reference as NodeStateReference)?.Target;
            if (target == null)
            {
                NodeHandle handle = GetManagerHandle(context, ExpandedNodeId.ToNodeId(reference.TargetId, Server.NamespaceUris), cache);
                description.Unfiltered = handle == null;
                if (handle == null) return description;
                if ((target = ValidateNode(context, handle, cache)) == null) return null;
            }
            if (continuationPoint.NodeClassMask != 0 && (continuationPoint.NodeClassMask & (uint)target.NodeClass) == 0) return null;
            description.SetTargetAttributes(continuationPoint.ResultMask, target.NodeClass, target.BrowseName, target.DisplayName, (target as BaseInstanceState)?.TypeDefinitionId);
            return description;
        }

        protected virtual void ValidateViewDescription(ServerSystemContext context, ViewDescription view)
        {
            if (view != null && !NodeId.IsNull(view.ViewId) && FindPredefinedNode(view.ViewId, typeof(ViewState)) == null)
            {
                throw new ServiceResultException(StatusCodes.BadViewIdUnknown);
            }
        }

        protected virtual bool IsNodeInView(ServerSystemContext context, ContinuationPoint continuationPoint, NodeState node) => true;

        protected virtual bool IsReferenceInView(ServerSystemContext context, ContinuationPoint continuationPoint, IReference reference) => true;

        public virtual void Read(OperationContext context, double maxAge, IList<ReadValueId> nodesToRead, IList<DataValue> values, IList<ServiceResult> errors)
        {
            ServerSystemContext systemContext = SystemContext.Copy(context);
            var cache = new NodeIdDictionary<NodeState>();
            var nodesToValidate = new List<NodeHandle>();
            lock (Lock)
            {
                for (int ii = 0; ii < nodesToRead.Count; ii++)
                {
                    ReadValueId nodeToRead = nodesToRead[ii];
                    NodeHandle handle = nodeToRead.Processed ? null : GetManagerHandle(systemContext, nodeToRead.NodeId, cache);
                    if (handle == null) continue;
                    nodeToRead.Processed = true;
                    values[ii] = new DataValue(StatusCodes.Good, DateTime.UtcNow);
                    handle.Index = ii;
                    if (!handle.Validated) AddNodeToValidate(handle, errors, nodesToValidate);
                    else errors[ii] = handle.Node.ReadAttribute(systemContext, nodeToRead.AttributeId, nodeToRead.ParsedIndexRange, nodeToRead.DataEncoding, values[ii]);
                }
            }
            if (nodesToValidate.Count > 0) Read(systemContext, nodesToRead, values, errors, nodesToValidate, cache);
        }

        protected virtual void Read(ServerSystemContext context, IList<ReadValueId> nodesToRead, IList<DataValue> values, IList<ServiceResult> errors, List<NodeHandle> nodesToValidate, IDictionary<NodeId, NodeState> cache)
        {
            foreach (NodeHandle handle in nodesToValidate)
            {
                ReadValueId nodeToRead = nodesToRead[handle.Index];
                lock (Lock)
                {
                    NodeState node = ValidateNode(context, handle, cache);
                    errors[handle.Index] = node == null ? new ServiceResult(StatusCodes.BadNodeIdUnknown)
                        : node.ReadAttribute(context, nodeToRead.AttributeId, nodeToRead.ParsedIndexRange, nodeToRead.DataEncoding, values[handle.Index]);
                }
            }
        }

        public virtual void Write(OperationContext context, IList<WriteValue> nodesToWrite, IList<ServiceResult> errors)
        {
            ServerSystemContext systemContext = SystemContext.Copy(context);
            var cache = new NodeIdDictionary<NodeState>();
            var nodesToValidate = new List<NodeHandle>();
            lock (Lock)
            {
                for (int ii = 0; ii < nodesToWrite.Count; ii++)
                {
                    WriteValue nodeToWrite = nodesToWrite[ii];
                    NodeHandle handle = nodeToWrite.Processed ? null : GetManagerHandle(systemContext, nodeToWrite.NodeId, cache);
                    if (handle == null) continue;
                    nodeToWrite.Processed = true;
                    handle.Index = ii;
                    if (!handle.Validated) AddNodeToValidate(handle, errors, nodesToValidate);
                    else errors[ii] = WriteNode(systemContext, handle.Node, nodeToWrite);
                }
            }
            if (nodesToValidate.Count > 0) Write(systemContext, nodesToWrite, errors, nodesToValidate, cache);
        }

        protected virtual void Write(ServerSystemContext context, IList<WriteValue> nodesToWrite, IList<ServiceResult> errors, List<NodeHandle> nodesToValidate, IDictionary<NodeId, NodeState> cache)
        {
            foreach (NodeHandle handle in nodesToValidate)
            {
                lock (Lock)
                {
                    NodeState node = ValidateNode(context, handle, cache);
                    errors[handle.Index] = node == null ? new ServiceResult(StatusCodes.BadNodeIdUnknown) : WriteNode(context, node, nodesToWrite[handle.Index]);
                }
            }
        }

        /// <summary>An item passed on for validation and left unanswered there is unknown.</summary>
        private static void AddNodeToValidate(NodeHandle handle, IList<ServiceResult> errors, List<NodeHandle> nodesToValidate)
        {
            errors[handle.Index] = StatusCodes.BadNodeIdUnknown;
            nodesToValidate.Add(handle);
        }

        private static ServiceResult WriteNode(ISystemContext context, NodeState node, WriteValue nodeToWrite)
        {
            ServiceResult error = node.WriteAttribute(context, nodeToWrite.AttributeId, nodeToWrite.ParsedIndexRange, nodeToWrite.Value);
            node.ClearChangeMasks(context, false);
            return error;
        }

        public virtual void HistoryRead(OperationContext context, HistoryReadDetails details, TimestampsToReturn timestampsToReturn, bool releaseContinuationPoints, IList<HistoryReadValueId> nodesToRead, IList<HistoryReadResult> results, IList<ServiceResult> errors)
        {
            ServerSystemContext systemContext = SystemContext.Copy(context);
            var cache = new NodeIdDictionary<NodeState>();
            var nodesToProcess = new List<NodeHandle>();
            lock (Lock)
            {
                for (int ii = 0; ii < nodesToRead.Count; ii++)
                {
                    NodeHandle handle = nodesToRead[ii].Processed ? null : GetManagerHandle(systemContext, nodesToRead[ii].NodeId, cache);
                    if (handle == null) continue;
                    nodesToRead[ii].Processed = true;
                    handle.Index = ii;
                    nodesToProcess.Add(handle);
                }
            }
            if (nodesToProcess.Count > 0) HistoryRead(systemContext, details, timestampsToReturn, releaseContinuationPoints, nodesToRead, results, errors, nodesToProcess, cache);
        }

        /// <summary>No node keeps a history here.</summary>
        protected virtual void HistoryRead(ServerSystemContext context, HistoryReadDetails details, TimestampsToReturn timestampsToReturn, bool releaseContinuationPoints, IList<HistoryReadValueId> nodesToRead, IList<HistoryReadResult> results, IList<ServiceResult> errors, List<NodeHandle> nodesToProcess, IDictionary<NodeId, NodeState> cache)
        {
            foreach (NodeHandle handle in nodesToProcess) errors[handle.Index] = StatusCodes.BadHistoryOperationUnsupported;
        }

        public virtual void Call(OperationContext context, IList<CallMethodRequest> methodsToCall, IList<CallMethodResult> results, IList<ServiceResult> errors)
        {
            ServerSystemContext systemContext = SystemContext.Copy(context);
            var cache = new NodeIdDictionary<NodeState>();
            for (int ii = 0; ii < methodsToCall.Count; ii++)
            {
                CallMethodRequest methodToCall = methodsToCall[ii];
                MethodState method;
                lock (Lock)
                {
                    NodeHandle handle = methodToCall.Processed ? null : GetManagerHandle(systemContext, methodToCall.ObjectId, cache);
                    if (handle == null) continue;
                    methodToCall.Processed = true;
                    NodeState source = ValidateNode(systemContext, handle, cache);
                    method = source?.FindMethod(systemContext, methodToCall.MethodId);
                    if (method == null && source != null && source.ReferenceExists(ReferenceTypeIds.HasComponent, false, methodToCall.MethodId))
                    {
                        method = FindPredefinedNode(methodToCall.MethodId, typeof(MethodState)) as MethodState;
                    }
                    if (method == null)
                    {
                        errors[ii] = source == null ? StatusCodes.BadNodeIdUnknown : StatusCodes.BadMethodInvalid;
                        continue;
                    }
                }
                errors[ii] = Call(systemContext, methodToCall, method, results[ii] ??= new CallMethodResult());
            }
        }

        protected virtual ServiceResult Call(ISystemContext context, CallMethodRequest methodToCall, MethodState method, CallMethodResult result)
        {
            if (!method.Executable) return StatusCodes.BadNotExecutable;
            return method.Call(context, methodToCall.ObjectId, methodToCall.InputArguments, result.OutputArguments);
        }

        /// <summary>Adds the item to (or removes it from) the monitored node of the event source.</summary>
        public virtual ServiceResult SubscribeToEvents(OperationContext context, object sourceId, uint subscriptionId, IEventMonitoredItem monitoredItem, bool unsubscribe)
        {
            NodeHandle handle = IsHandleInNamespace(sourceId);
            // No check of the node's EventNotifier is made here, so every known node of this
            // manager accepts event items. The SDK returns BadNotSupported for a node that does
            // not allow event subscription.
            if (handle?.Node == null) return StatusCodes.BadNodeIdUnknown;
            lock (Lock)
            {
                if (!MonitoredNodes.TryGetValue(handle.NodeId, out MonitoredNode2 monitoredNode))
                {
                    if (unsubscribe) return ServiceResult.Good;
                    MonitoredNodes[handle.NodeId] = monitoredNode = new MonitoredNode2(this, handle.Node);
                }
                if (monitoredItem is not MonitoredItem item) return ServiceResult.Good;
                if (unsubscribe) monitoredNode.Remove(item);
                else monitoredNode.Add(item);
            }
            return ServiceResult.Good;
        }

        /// <summary>
        /// This stub subscribes the item to nothing and ignores every argument. The SDK also
        /// subscribes the item to the root notifiers this manager keeps.
        /// </summary>
        public virtual ServiceResult SubscribeToAllEvents(OperationContext context, uint subscriptionId, IEventMonitoredItem monitoredItem, bool unsubscribe) => ServiceResult.Good;

        public virtual void CreateMonitoredItems(
            OperationContext context, uint subscriptionId, double publishingInterval, TimestampsToReturn timestampsToReturn,
            IList<MonitoredItemCreateRequest> itemsToCreate, IList<ServiceResult> errors, IList<MonitoringFilterResult> filterErrors,
            IList<IMonitoredItem> monitoredItems, bool createDurable, ref long globalIdCounter)
        {
            ServerSystemContext systemContext = SystemContext.Copy(context);
            var cache = new NodeIdDictionary<NodeState>();
            lock (Lock)
            {
                for (int ii = 0; ii < itemsToCreate.Count; ii++)
                {
                    MonitoredItemCreateRequest itemToCreate = itemsToCreate[ii];
                    NodeHandle handle = itemToCreate.Processed ? null : GetManagerHandle(systemContext, itemToCreate.ItemToMonitor.NodeId, cache);
                    if (handle == null) continue;
                    itemToCreate.Processed = true;
                    handle.Index = ii;
                    if (ValidateNode(systemContext, handle, cache) == null)
                    {
                        errors[ii] = StatusCodes.BadNodeIdUnknown;
                        continue;
                    }
                    errors[ii] = CreateItem(systemContext, handle, subscriptionId, timestampsToReturn, itemToCreate, createDurable, ref globalIdCounter, out MonitoringFilterResult filterResult, out MonitoredItem monitoredItem);
                    filterErrors[ii] = filterResult;
                    monitoredItems[ii] = monitoredItem;
                }
            }
        }

        private ServiceResult CreateItem(ServerSystemContext context, NodeHandle handle, uint subscriptionId, TimestampsToReturn timestampsToReturn, MonitoredItemCreateRequest itemToCreate, bool createDurable, ref long globalIdCounter, out MonitoringFilterResult filterResult, out MonitoredItem monitoredItem)
        {
            monitoredItem = null;
            filterResult = null;
            ReadValueId itemToMonitor = itemToCreate.ItemToMonitor;
            MonitoringParameters parameters = itemToCreate.RequestedParameters;
            if (!Attributes.IsValid(handle.Node.NodeClass, itemToMonitor.AttributeId)) return StatusCodes.BadAttributeIdInvalid;
            ServiceResult error = ValidateMonitoringFilter(context, handle, itemToMonitor.AttributeId, parameters.SamplingInterval, parameters.QueueSize, parameters.Filter, out MonitoringFilter filterToUse, out Range range, out filterResult);
            if (ServiceResult.IsBad(error)) return error;
            if (!MonitoredNodes.TryGetValue(handle.NodeId, out MonitoredNode2 monitoredNode))
            {
                MonitoredNodes[handle.NodeId] = monitoredNode = new MonitoredNode2(this, AddNodeToComponentCache(context, handle, handle.Node));
            }
            handle.Node = monitoredNode.Node;
            handle.MonitoredNode = monitoredNode;
            // The requested sampling interval is passed on unchanged, and publishingInterval is
            // never used. The SDK replaces a negative interval with the publishing interval and
            // raises it to the variable's MinimumSamplingInterval.
            monitoredItem = new MonitoredItem(
                Server, this, handle, subscriptionId, Utils.IncrementIdentifier(ref globalIdCounter), itemToMonitor, context.OperationContext?.DiagnosticsMask ?? 0,
                timestampsToReturn, itemToCreate.MonitoringMode, parameters.ClientHandle, filterToUse, filterToUse, range, parameters.SamplingInterval,
                Math.Min(parameters.QueueSize, createDurable ? MaxDurableQueueSize : MaxQueueSize), parameters.DiscardOldest, 0, createDurable);
            ReadInitialValue(context, handle, monitoredItem);
            monitoredNode.Add(monitoredItem);
            OnMonitoredItemCreated(context, handle, monitoredItem);
            return ServiceResult.Good;
        }

        /// <summary>The filter is used as given; no deadband or event filter is evaluated here.</summary>
        protected virtual StatusCode ValidateMonitoringFilter(ServerSystemContext context, NodeHandle handle, uint attributeId, double samplingInterval, uint queueSize, ExtensionObject filter, out MonitoringFilter filterToUse, out Range range, out MonitoringFilterResult result)
        {
            filterToUse = filter?.Body as MonitoringFilter;
            range = null;
            result = null;
            return StatusCodes.Good;
        }

        /// <summary>Reads the monitored attribute of the node and queues it as the item's first value.</summary>
        protected virtual ServiceResult ReadInitialValue(ISystemContext context, NodeHandle handle, IDataChangeMonitoredItem2 monitoredItem)
        {
            var value = new DataValue(StatusCodes.Good, DateTime.UtcNow);
            ServiceResult error = handle.Node.ReadAttribute(context, monitoredItem.AttributeId, monitoredItem.IndexRange, monitoredItem.DataEncoding, value);
            monitoredItem.QueueValue(value, error);
            return error;
        }

        protected virtual void OnMonitoredItemCreated(ServerSystemContext context, NodeHandle handle, MonitoredItem monitoredItem) { }

        public virtual void ModifyMonitoredItems(OperationContext context, TimestampsToReturn timestampsToReturn, IList<IMonitoredItem> monitoredItems, IList<MonitoredItemModifyRequest> itemsToModify, IList<ServiceResult> errors, IList<MonitoringFilterResult> filterErrors)
        {
            ServerSystemContext systemContext = SystemContext.Copy(context);
            for (int ii = 0; ii < monitoredItems.Count; ii++)
            {
                if (monitoredItems[ii] is not MonitoredItem item || item.NodeManager != this) continue;
                MonitoringParameters parameters = itemsToModify[ii].RequestedParameters;
                errors[ii] = ValidateMonitoringFilter(systemContext, item.ManagerHandle as NodeHandle, item.AttributeId, parameters.SamplingInterval, parameters.QueueSize, parameters.Filter, out MonitoringFilter filterToUse, out Range range, out MonitoringFilterResult filterResult);
                filterErrors[ii] = filterResult;
                if (ServiceResult.IsBad(errors[ii])) continue;
                errors[ii] = item.ModifyAttributes(
                    context?.DiagnosticsMask ?? 0, timestampsToReturn, parameters.ClientHandle, filterToUse, filterToUse, range, parameters.SamplingInterval,
                    Math.Min(parameters.QueueSize, item.IsDurable ? MaxDurableQueueSize : MaxQueueSize), parameters.DiscardOldest);
            }
        }

        public virtual void DeleteMonitoredItems(OperationContext context, IList<IMonitoredItem> monitoredItems, IList<bool> processedItems, IList<ServiceResult> errors)
        {
            ServerSystemContext systemContext = SystemContext.Copy(context);
            var deleted = new List<IMonitoredItem>();
            for (int ii = 0; ii < monitoredItems.Count; ii++)
            {
                NodeHandle handle = processedItems[ii] || monitoredItems[ii]?.NodeManager != this ? null : IsHandleInNamespace(monitoredItems[ii].ManagerHandle);
                if (handle == null) continue;
                processedItems[ii] = true;
                lock (Lock)
                {
                    if (MonitoredNodes.TryGetValue(handle.NodeId, out MonitoredNode2 monitoredNode))
                    {
                        monitoredNode.Remove(monitoredItems[ii] as MonitoredItem);
                        if (!monitoredNode.HasMonitoredItems)
                        {
                            MonitoredNodes.Remove(handle.NodeId);
                            RemoveNodeFromComponentCache(systemContext, handle);
                        }
                    }
                }
                OnMonitoredItemDeleted(systemContext, handle, monitoredItems[ii] as MonitoredItem);
                errors[ii] = ServiceResult.Good;
                deleted.Add(monitoredItems[ii]);
            }
            OnDeleteMonitoredItemsComplete(systemContext, deleted);
        }

        protected virtual void OnMonitoredItemDeleted(ServerSystemContext context, NodeHandle handle, MonitoredItem monitoredItem) { }

        protected virtual void OnDeleteMonitoredItemsComplete(ServerSystemContext context, IList<IMonitoredItem> monitoredItems) { }

        public virtual void SetMonitoringMode(OperationContext context, MonitoringMode monitoringMode, IList<IMonitoredItem> monitoredItems, IList<bool> processedItems, IList<ServiceResult> errors)
        {
            var changed = new List<IMonitoredItem>();
            for (int ii = 0; ii < monitoredItems.Count; ii++)
            {
                if (processedItems[ii] || monitoredItems[ii]?.NodeManager != this) continue;
                processedItems[ii] = true;
                monitoredItems[ii].SetMonitoringMode(monitoringMode);
                errors[ii] = ServiceResult.Good;
                changed.Add(monitoredItems[ii]);
            }
            OnSetMonitoringModeComplete(SystemContext.Copy(context), changed);
        }

        protected virtual void OnSetMonitoringModeComplete(ServerSystemContext context, IList<IMonitoredItem> monitoredItems) { }

        /// <summary>
        /// This stub fills in only the handle and NodeId. It ignores the result mask, the cache and
        /// permissionsOnly, whereas the SDK also reads the node's role permission and access
        /// restriction attributes into the metadata.
        /// </summary>
        public virtual NodeMetadata GetPermissionMetadata(OperationContext context, object targetHandle, BrowseResultMask resultMask, Dictionary<NodeId, List<object>> uniqueNodesServiceAttributesCache, bool permissionsOnly) =>
            targetHandle is NodeHandle handle ? new NodeMetadata(handle, handle.NodeId) : null;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The body is empty in this stub. The SDK's version disposes the predefined nodes and
        /// clears them.
        /// </summary>
        protected virtual void Dispose(bool disposing) { }
    }

    /// <summary>
    /// Holds the standard nodes of namespace 0: the Root, Objects, Types and Views folders, the Server object and the
    /// roots of the object and reference type trees.
    /// </summary>
    public partial class DiagnosticsNodeManager : CustomNodeManager2
    {
        public DiagnosticsNodeManager(IServerInternal server, ApplicationConfiguration configuration) : base(server, configuration, "http://opcfoundation.org/UA/") { }

        /// <summary>
        /// This stub creates seven nodes: the Root, Objects, Types and Views folders, the Server
        /// object and the two type roots. The SDK's version loads the full predefined namespace 0
        /// address space instead.
        /// </summary>
        public override void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences)
        {
            lock (Lock)
            {
                NodeState root = AddNode(null, new FolderState(null), ObjectIds.RootFolder, BrowseNames.Root);
                NodeState objects = AddNode(root, new FolderState(null), ObjectIds.ObjectsFolder, BrowseNames.Objects);
                AddNode(root, new FolderState(null), ObjectIds.TypesFolder, BrowseNames.Types);
                AddNode(root, new FolderState(null), ObjectIds.ViewsFolder, BrowseNames.Views);
                // The Server object is a plain BaseObjectState with no children here. The SDK's
                // version is a ServerObjectState with its standard components, such as
                // ServerStatus and NamespaceArray.
                var server = new BaseObjectState(null) { TypeDefinitionId = ObjectTypeIds.ServerType, EventNotifier = EventNotifiers.SubscribeToEvents };
                AddNode(objects, server, ObjectIds.Server, BrowseNames.Server);
                AddPredefinedNode(SystemContext, new BaseObjectTypeState { NodeId = ObjectTypeIds.BaseObjectType, BrowseName = new QualifiedName("BaseObjectType") });
                AddPredefinedNode(SystemContext, new ReferenceTypeState { NodeId = ReferenceTypeIds.References, BrowseName = new QualifiedName("References") });
            }
        }

        private NodeState AddNode(NodeState parent, BaseInstanceState node, NodeId nodeId, string name)
        {
            node.NodeId = nodeId;
            node.BrowseName = new QualifiedName(name);
            node.DisplayName = name;
            if (parent != null)
            {
                parent.AddReference(ReferenceTypeIds.Organizes, false, nodeId);
                node.AddReference(ReferenceTypeIds.Organizes, true, parent.NodeId);
            }
            AddPredefinedNode(SystemContext, node);
            return node;
        }
    }
}
