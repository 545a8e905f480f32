/*
 * Exposes a remote OPC UA server's address space under one folder of this server. Read, Write,
 * Call, Browse and monitored-item requests are forwarded through a single client session, with
 * node ids, names and variants mapped between the two namespace tables. Nodes held in
 * PredefinedNodes are served from local state; any other id in a namespace this manager owns is
 * fetched from the remote server on demand and turned into a placeholder NodeState. Each local
 * monitored item is paired with a client-side item that shares one global id as its client handle,
 * and the session manager groups those items into downstream subscriptions. A one-shot timer
 * started in CreateAddressSpace rebuilds the namespace mapper and type cache, and until its first
 * success GetClientInterfaceSession refuses every caller except that timer with BadNotConnected.
 * Lock guards node state, and the session object is locked while downstream subscriptions are
 * changed.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
using Opc.Ua;
using Opc.Ua.Client;
using Opc.Ua.Server;
using ISession = Opc.Ua.Client.ISession;
using MonitoredItem = Opc.Ua.Server.MonitoredItem;
using Range = Opc.Ua.Range;
using Subscription = Opc.Ua.Client.Subscription;
#endregion

#nullable enable

namespace AggregationServer
{
    /// <summary>
    /// Node manager registered for the gateway namespace and, after each metadata update, for every
    /// local namespace index that the mapper assigns to the remote server's URIs.
    /// </summary>
    public class ClientInterfaceNodeManager : CustomNodeManager2
    {
        #region Public Delegates
        /// <summary>
        /// Hook the host sets to decide whether an identity may read, write or browse. When the
        /// field stays null, CheckUserIdentityPermissions grants every request.
        /// </summary>
        public delegate bool CheckUserPermissionsDelegate(IUserIdentity userIdentity, PermissionType permissionType);
        public CheckUserPermissionsDelegate? CheckUserPermissions;
        #endregion

        #region Private Fields
        /// <summary>
        /// Back-off for metadata refresh. Each successful update multiplies the previous period by
        /// this factor and clamps the result between the minimum and maximum below. Starting from a
        /// period of 0, the updates run after 30 s, then 180 s (30 s × 6), then 300 s, because
        /// 1,080 s is clamped to the maximum.
        /// </summary>
        private const int MetadataRefreshMultiple = 6;
        private const int MetadataRefreshMax_ms = 5 * 60 * 1000; // 5 minutes
        private const int MetadataRefreshMin_ms = 30 * 1000; // 30 seconds
        /// <summary>
        /// Delay before the first metadata update. It is also the retry delay after a failed
        /// update, because DoMetadataUpdate starts from m_initialDelay_ms and only lengthens the
        /// period on success.
        /// </summary>
        private const int DefaultMetadataInitDelay_ms = 5000;

        private readonly Log m_log;

        /// <summary>
        /// When true, CreateAddressSpace loads the predefined type nodes, and DoMetadataUpdate
        /// sizes the namespace index array one slot larger.
        /// </summary>
        private bool m_ownsTypeModel;
        private ApplicationConfiguration m_configuration;
        private ConfiguredEndpoint m_endpoint;

        /// <summary>
        /// Owns the downstream session and its subscriptions. Every remote call in this class goes
        /// through it via GetClientInterfaceSession.
        /// </summary>
        private ClientInterfaceSessionManager m_clientInterfaceSessionManager;

        private AggregatedTypeCache? m_typeCache;
        /// <summary>
        /// Becomes true after the first successful metadata update. Until then
        /// GetClientInterfaceSession throws BadNotConnected for every caller that does not pass
        /// allowCreateSession.
        /// </summary>
        private bool m_typeCacheInitialized = false;
        /// <summary>
        /// One-shot timer. It is created with an infinite period and rearmed by DoMetadataUpdate at
        /// the end of each run, so only one update runs at a time.
        /// </summary>
        private Timer? m_metadataUpdateTimer;
        /// <summary>
        /// Starts at 0, so the first successful update clamps the next period up to
        /// MetadataRefreshMin_ms.
        /// </summary>
        private int m_timerPeriod_ms;
        private int m_initialDelay_ms;

        private ClientInterfaceConfiguration.Settings m_settings;
        private WaitCallback? m_metadataUpdateCallback;
        /// <summary>
        /// Translates ids, names and variants between local and remote namespace indexes. The
        /// constructor's empty instance is replaced as a whole by each metadata update.
        /// </summary>
        private NamespaceMapper? m_mapper;
        /// <summary>
        /// Folder created in CreateAddressSpace under Objects. GetClientInterfaceSession rewrites
        /// its display name to show connection status.
        /// </summary>
        private FolderState m_root;
        /// <summary>
        /// False on the first metadata update, because the session has just loaded its namespace
        /// table; set true afterwards so later updates refetch it before remapping.
        /// </summary>
        private bool m_refetchNamespaceTable;
        /// <summary>
        /// Optional shared cache, updated with each new mapper and the server URN.
        /// </summary>
        private NamespaceURICache? m_namespaceURICache;
        #endregion

        #region Event
        /// <summary>
        /// Raised from GetClientInterfaceSession each time a session cannot be obtained, carrying
        /// the endpoint URL, message and status code.
        /// </summary>
        public event EventHandler<ClientInterfaceStatusEventArgs>? ClientInterfaceStatusEvent;
        #endregion

        #region Properties

        /// <summary>
        /// The internal setter lets the host swap in another session manager after construction.
        /// </summary>
        public ClientInterfaceSessionManager ClientInterfaceSessionManager
        {
            get => m_clientInterfaceSessionManager;
            internal set => m_clientInterfaceSessionManager = value;
        }

        public ConfiguredEndpoint Endpoint => m_endpoint;

        public ClientInterfaceConfiguration.Settings Settings => m_settings;

        internal ApplicationConfiguration Configuration => m_configuration;
        #endregion

        #region Constructor
        public ClientInterfaceNodeManager(
            IServerInternal server,
            ApplicationConfiguration configuration,
            ConfiguredEndpoint endpoint,
            ReverseConnectManager reverseConnectManager,
            bool ownsTypeModel,
            ClientInterfaceConfiguration.Settings settings,
            NamespaceURICache namespaceURICache)
        :
            base(server, configuration, "http://gateway.example/UA_Gateway")
        {
            m_log = new();

            // Registers this manager as the NodeIdFactory, so New below assigns the ids of nodes
            // created in its SystemContext.
            SystemContext.NodeIdFactory = this;

            m_configuration = configuration;
            m_endpoint = endpoint;
            // A reverse-connect endpoint cannot work without the reverse connect manager, so a
            // null one is refused only in that case.
            if (endpoint.ReverseConnect != null &&
                endpoint.ReverseConnect.Enabled)
            {
                ArgumentNullException.ThrowIfNull(reverseConnectManager, nameof(reverseConnectManager));
            }
            m_ownsTypeModel = ownsTypeModel;
            m_mapper = new NamespaceMapper();
            m_settings = settings;
            // An empty name defaults to "Root". GenerateBrowseName later replaces "Root" with the
            // remote server's application name.
            m_settings.Name = string.IsNullOrEmpty(settings.Name) ? "Root" : settings.Name;
            m_namespaceURICache = namespaceURICache;

            // SubscriptionBuilder gets ToLocalVariantHandler instead of the mapper itself. Because
            // that handler reads m_mapper at each call, notifications convert with whichever
            // mapper the latest metadata update installed.
            m_clientInterfaceSessionManager = new ClientInterfaceSessionManager(
                m_settings,
                m_configuration,
                m_endpoint,
                reverseConnectManager,
                new SubscriptionBuilder(ToLocalVariantHandler, m_settings));
        }
        #endregion

        #region IDisposable Members
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
        #endregion

        #region INodeIdFactory Members
        /// <summary>
        /// Instance nodes that have a parent, such as children instantiated from a type, get a
        /// fresh GUID id in this manager's namespace. Every other node keeps the id it already
        /// carries.
        /// </summary>
        public override NodeId New(ISystemContext context, NodeState node)
        {
            if (node is BaseInstanceState instance)
            {
                if (instance.Parent != null)
                {
                    return GenerateNodeId();
                }
            }

            return node.NodeId;
        }
        #endregion

        #region INodeManager Members
        public override void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences)
        {
            m_log.LogContextualTrace(Log.InOut.Enter);

            lock (Lock)
            {
                // Base setup runs first so PredefinedNodes exists before the type model and root
                // folder are added to it.
                base.CreateAddressSpace(externalReferences);

                // load the type model.
                if (m_ownsTypeModel)
                {
                    LoadPredefinedNodes(SystemContext, externalReferences);
                }

                // m_root is the single entry point into the remote address space. Browse, event
                // subscriptions and status display all key on its NodeId.
                FolderState root = m_root = new FolderState(null);
                // A new GUID is generated at each start, so the root's id is not stable across
                // restarts.
                root.NodeId = GenerateNodeId();
                root.BrowseName = GenerateBrowseName();
                root.DisplayName = root.BrowseName.Name;
                root.TypeDefinitionId = ObjectTypeIds.FolderType;
                // Lets clients subscribe to events on the root. SubscribeToEvents maps the root to
                // the remote Server object.
                root.EventNotifier = EventNotifiers.SubscribeToEvents;
                // Browsing the root goes through OnCreateBrowser, which builds a remote Browser
                // instead of listing local children.
                root.OnCreateBrowser = OnCreateBrowser;

                AddPredefinedNode(SystemContext, root);

                // externalReferences is shared by all node managers, so the list for the Objects
                // folder is created only when no earlier manager has added one.
                if (!externalReferences.TryGetValue(ObjectIds.ObjectsFolder, out IList<IReference>? references))
                {
                    externalReferences[ObjectIds.ObjectsFolder] = references = new List<IReference>();
                }

                // The reference is added on both sides: forward Organizes from Objects to the
                // root, and the matching inverse on the root. Without both, browsing would find
                // the link in one direction only.
                references.Add(new NodeStateReference(ReferenceTypeIds.Organizes, false, root.NodeId));
                root.AddReference(ReferenceTypeIds.Organizes, true, ObjectIds.ObjectsFolder);

                // Likewise, links the root to the Server object through HasNotifier in both
                // directions, so events from the root reach subscribers of the Server object.
                if (!externalReferences.TryGetValue(ObjectIds.Server, out references))
                {
                    externalReferences[ObjectIds.Server] = references = new List<IReference>();
                }

                references.Add(new NodeStateReference(ReferenceTypeIds.HasNotifier, false, root.NodeId));
                root.AddReference(ReferenceTypeIds.HasNotifier, true, ObjectIds.Server);

                // The first metadata update runs 5 seconds after start-up. Until it succeeds,
                // remote requests fail with BadNotConnected.
                StartMetadataUpdates(DoMetadataUpdate, null, DefaultMetadataInitDelay_ms);

                m_log.LogContextualTrace(Log.InOut.Exit);
            }
        }

        public override void DeleteAddressSpace()
        {
            m_log.LogContextualTrace(Log.InOut.Enter);
            lock (Lock)
            {
                // The timer is stopped first so that no metadata update runs against the session
                // being closed.
                CleanupTimer();

                IEnumerable<Subscription>? subs = ClientInterfaceSessionManager.GetSubscriptions();
                if (subs != null)
                {
                    // Iterates a snapshot, so RemoveSubscription can change the set being
                    // enumerated without breaking the loop.
                    foreach (Subscription sub in subs.ToList())
                    {
                        ClientInterfaceSessionManager.RemoveSubscription(sub);
                    }
                }
                // The session is closed only after its subscriptions are removed, then the base
                // clears the predefined nodes.
                ClientInterfaceSessionManager.CloseSession();
                base.DeleteAddressSpace();
            }
            m_log.LogContextualTrace(Log.InOut.Exit);
        }

        /// <summary>
        /// Decides whether this manager handles nodeId. It checks the namespace filter, then the
        /// request cache, then PredefinedNodes. Ids in the gateway's own index that are not
        /// predefined are refused, and ids in mapped remote namespaces get an unvalidated handle.
        /// </summary>
        protected override NodeHandle? GetManagerHandle(ServerSystemContext context, NodeId nodeId, IDictionary<NodeId, NodeState>? cache)
        {
            m_log.LogContextualTrace(Log.InOut.Enter);
            lock (Lock)
            {
                // quickly exclude nodes that are not in the namespace.
                if (!IsNodeIdInNamespace(nodeId))
                {
                    m_log.LogContextualTrace(Log.InOut.Exit, "Node not in namespace");
                    return null;
                }

                // check cache.
                if (cache != null)
                {
                    if (cache.TryGetValue(nodeId, out NodeState? node))
                    {
                        m_log.LogContextualTrace(Log.InOut.Exit, "Node in cache");
                        return new NodeHandle(nodeId, node);
                    }
                }

                // check predefined nodes.
                if (PredefinedNodes != null)
                {
                    if (PredefinedNodes.TryGetValue(nodeId, out NodeState? node))
                    {
                        NodeHandle handlePredefined = new NodeHandle(nodeId, node);

                        if (cache != null)
                        {
                            m_log.LogContextualTrace("Add node to cache");
                            // Caches the predefined node so later operations in the same request
                            // find it without another dictionary lookup.
                            cache.Add(nodeId, node);
                        }

                        m_log.LogContextualTrace(Log.InOut.Exit, "Node predefined");
                        return handlePredefined;
                    }
                }

                // nodeId is in our namespace, but is neither an existing NodeState
                //  Expired (invalid) nodeid with namespace == m_namespaceIndex
                //  or a new NodeId (not present in predefinednodes)
                if (nodeId.NamespaceIndex == NamespaceIndex)
                {
                    // The gateway's own namespace holds only predefined nodes, so any other id
                    // there has no remote counterpart and is left to other managers as unknown.
                    m_log.LogContextualTrace(Log.InOut.Exit, "Shared Namespace");
                    return null;
                }

                // this will either get the node from the client or create a NodeState
                // for the first time a node is referenced it won't be in the cache.
                // these will need to be fetched from the server.
                m_log.LogContextualTrace(Log.InOut.Exit, "NewNode");
                // The handle has no Node yet. ValidateNode fills it by reading the node from the
                // remote server the first time it is needed.
                return new NodeHandle()
                {
                    NodeId = nodeId,
                    Validated = false,
                };
            }
        }

        /// <summary>
        /// Reads the specified nodes.
        /// </summary>
        protected override void Read(
            ServerSystemContext context,
            IList<ReadValueId> nodesToRead,
            IList<DataValue> values,
            IList<ServiceResult> errors,
            List<NodeHandle> nodesToValidate,
            IDictionary<NodeId, NodeState>? cache)
        {
            // Splits the batch. Predefined nodes are read from local state inside Lock; all others
            // are cloned, mapped and sent in one remote Read, and an index list records where each
            // result goes.
            m_log.LogContextualTrace(Log.InOut.Enter);

            // the nodes that we need to read.
            ReadValueIdCollection? nodesToReadFromClient = new ReadValueIdCollection();
            List<int> nodesToReadFromClientIndexes = new List<int>();

            // validate each node.
            for (int ii = 0; ii < nodesToValidate.Count; ii++)
            {
                var handle = nodesToValidate[ii];
                // handle.Index points into the caller's request, value and error lists, which all
                // share one order.
                var nodeToRead = nodesToRead[handle.Index];
                var value = values[handle.Index];

                lock (Lock)
                {
                    if (PredefinedNodes != null && PredefinedNodes.ContainsKey(handle.NodeId))
                    {
                        // A null node leaves that item's error as the caller set it.
                        NodeState node = ValidateNode(context, handle, cache);
                        if (node == null)
                        {
                            continue;
                        }

                        // read from cache.
                        errors[handle.Index] = node.ReadAttribute(context, nodeToRead.AttributeId, nodeToRead.ParsedIndexRange, nodeToRead.DataEncoding, value);
                        continue;
                    }

                    // A denied permission ends the whole Read, including nodes not yet visited,
                    // and sends nothing remote.
                    if (!CheckUserIdentityPermissions(context.OperationContext))
                    {
                        return;
                    }

                    // need to read from the client because older information.
                    var nodeToReadId = (ReadValueId)nodeToRead.MemberwiseClone();
                    nodeToReadId.NodeId = m_mapper!.ToRemoteId(nodeToRead.NodeId);
                    // The data encoding is a QualifiedName whose namespace index must also be
                    // translated to the remote table.
                    nodeToReadId.DataEncoding = m_mapper!.ToRemoteName(nodeToRead.DataEncoding);
                    nodesToReadFromClient.Add(nodeToReadId);
                    nodesToReadFromClientIndexes.Add(handle.Index);
                }
            }

            // With only predefined nodes, the method returns before touching the session, so those
            // reads work even before the type cache is loaded.
            if (!nodesToReadFromClient.Any())
            {
                m_log.LogContextualTrace(Log.InOut.Exit, "No work after validation");
                return;
            }
            try
            {
                // read from the client.
                ISession session = GetClientInterfaceSession();

                // read from remote,session.
                ResponseHeader responseHeader = session.Read(
                    null,
                    0,
                    TimestampsToReturn.Both,
                    nodesToReadFromClient,
                    out DataValueCollection? valuesRead,
                    out DiagnosticInfoCollection? diagnosticInfos);

                // validate response.
                ClientBase.ValidateResponse(valuesRead, nodesToReadFromClient);
                ClientBase.ValidateDiagnosticInfos(diagnosticInfos, nodesToReadFromClient);

                // copy to the real request.
                for (int ii = 0; ii < nodesToReadFromClient.Count; ii++)
                {
                    // Results are scattered back through the index list. With indexes [2, 5],
                    // valuesRead[0] goes to values[2] and valuesRead[1] to values[5].
                    values[nodesToReadFromClientIndexes[ii]] = valuesRead[ii];
                    // Converts the value back to local namespace indexes, for example a NodeId
                    // value that names a remote namespace.
                    values[nodesToReadFromClientIndexes[ii]].WrappedValue = m_mapper!.ToLocalVariant(valuesRead[ii].WrappedValue);
                    errors[nodesToReadFromClientIndexes[ii]] = ServiceResult.Good;

                    // update error.
                    if (valuesRead[ii].StatusCode != StatusCodes.Good)
                    {
                        // Builds the error from the remote status and the diagnostic info at the
                        // same position ii in the remote response.
                        errors[nodesToReadFromClientIndexes[ii]] = new ServiceResult(valuesRead[ii].StatusCode, ii, diagnosticInfos, responseHeader.StringTable);
                    }
                }
            }
            catch (Exception e)
            {
                // A single failure (not connected, mismatched response or transport error) gives
                // every remote item the same error. Results already written for predefined nodes
                // are left as they are.
                ServiceResult error = ServiceResult.Create(e, StatusCodes.BadUnexpectedError, "Could not access external system.");
                // could not connect to the remote server.
                for (int ii = 0; ii < nodesToReadFromClient.Count; ii++)
                {
                    errors[nodesToReadFromClientIndexes[ii]] = error;
                }
            }
            m_log.LogContextualTrace(Log.InOut.Exit);
        }

        /// <summary>
        /// Writes the specified nodes.
        /// </summary>
        protected override void Write(
            ServerSystemContext context,
            IList<WriteValue> nodesToWrite,
            IList<ServiceResult> errors,
            List<NodeHandle> nodesToValidate,
            IDictionary<NodeId, NodeState>? cache)
        {
            // Mirrors Read. Items are validated under Lock, converted to remote ids and variants,
            // sent in one Write call, and each remote status is copied back through the index
            // list.
            m_log.LogContextualTrace(Log.InOut.Enter);
            // the nodes that we need to write.
            WriteValueCollection nodesToWriteToClient = new WriteValueCollection();
            List<int> nodesToWriteToClientIndexes = new List<int>();

            // validate each node.
            for (int ii = 0; ii < nodesToValidate.Count; ii++)
            {
                var handle = nodesToValidate[ii];
                var nodeToWrite = nodesToWrite[handle.Index];

                lock (Lock)
                {
                    if (PredefinedNodes != null && PredefinedNodes.ContainsKey(handle.NodeId))
                    {
                        NodeState node = ValidateNode(context, handle, cache);
                        if (node == null)
                        {
                            continue;
                        }

                        // write to cache.
                        errors[handle.Index] = node.WriteAttribute(context, nodeToWrite.AttributeId, nodeToWrite.ParsedIndexRange, nodeToWrite.Value);
                        // Clearing the change masks pushes the written value to monitored items on
                        // that local node.
                        node.ClearChangeMasks(context, false);
                    }
                    else
                    {
                        // A denied permission ends the whole Write, and nothing is sent remotely.
                        if (!CheckUserIdentityPermissions(context.OperationContext))
                        {
                            return;
                        }
                    }

                    // need to write to the client.
                    var nodeToWriteId = (WriteValue)nodeToWrite.MemberwiseClone();
                    // The node id and value are translated to the remote namespace table before
                    // sending.
                    nodeToWriteId.NodeId = m_mapper!.ToRemoteId(nodeToWrite.NodeId);
                    nodeToWriteId.Value.WrappedValue = m_mapper!.ToRemoteVariant(nodeToWrite.Value.WrappedValue);
                    nodesToWriteToClient.Add(nodeToWriteId);
                    nodesToWriteToClientIndexes.Add(handle.Index);
                }
            }

            if (!nodesToWriteToClient.Any())
            {
                m_log.LogContextualTrace(Log.InOut.Exit, "No work after validation");
                return;
            }

            try
            {
                // write to the client.
                ISession session = GetClientInterfaceSession();

                ResponseHeader responseHeader = session.Write(
                    null, // use default.
                    nodesToWriteToClient,
                    out StatusCodeCollection? statusCodes,
                    out DiagnosticInfoCollection? diagnosticInfos);

                // validate response.
                ClientBase.ValidateResponse(statusCodes, nodesToWriteToClient);
                ClientBase.ValidateDiagnosticInfos(diagnosticInfos, nodesToWriteToClient);

                // copy to the real request.
                for (int ii = 0; ii < nodesToWriteToClient.Count; ii++)
                {
                    // Results are copied back as in Read: Good by default, replaced by a
                    // ServiceResult carrying the remote diagnostics when the status is not Good.
                    errors[nodesToWriteToClientIndexes[ii]] = ServiceResult.Good;

                    // update error.
                    if (statusCodes[ii] != StatusCodes.Good)
                    {
                        errors[nodesToWriteToClientIndexes[ii]] = new ServiceResult(statusCodes[ii], ii, diagnosticInfos, responseHeader.StringTable);
                    }
                }
            }
            catch (Exception e)
            {
                // Every remote item gets the same error when the session cannot be reached or the
                // response fails validation.
                ServiceResult error = ServiceResult.Create(e, StatusCodes.BadUnexpectedError, "Could not access external system.");
                // could not connect to the remote server.
                for (int ii = 0; ii < nodesToWriteToClient.Count; ii++)
                {
                    errors[nodesToWriteToClientIndexes[ii]] = error;
                }
            }
            m_log.LogContextualTrace(Log.InOut.Exit);
        }

        /// <summary>
        /// Calls the specified methods.
        /// </summary>
        public override void Call(
            OperationContext context,
            IList<CallMethodRequest> methodsToCall,
            IList<CallMethodResult> results,
            IList<ServiceResult> errors)
        {
            m_log.LogContextualTrace(Log.InOut.Enter);
            // A per-call cache lets repeated lookups of the same object within this request reuse
            // the node found first.
            ServerSystemContext systemContext = SystemContext.Copy(context);
            IDictionary<NodeId, NodeState> cache = new NodeIdDictionary<NodeState>();
            CallMethodRequestCollection methodsToCallFromClient = new CallMethodRequestCollection();
            List<int> methodsToCallFromClientIndexes = new List<int>();

            // Permission is checked once for the whole batch with the Write permission type. A
            // denial returns before any method is marked processed.
            if (!CheckUserIdentityPermissions(context))
            {
                return;
            }

            // call each method.
            for (int ii = 0; ii < methodsToCall.Count; ii++)
            {
                CallMethodRequest call = methodsToCall[ii];

                // skip items that have already been processed.
                if (call.Processed)
                {
                    continue;
                }

                MethodState? method = null;

                lock (Lock)
                {
                    // A null handle means the object belongs to another manager, so the item stays
                    // unprocessed for them.
                    NodeHandle handle = GetManagerHandle(systemContext, call.ObjectId, cache);

                    if (handle == null)
                    {
                        continue;
                    }

                    // mark item as processed.
                    call.Processed = true;

                    // owned by this node manager.
                    if (PredefinedNodes != null && PredefinedNodes.ContainsKey(handle.NodeId))
                    {
                        // must validate all information before trust 
                        NodeState node = ValidateNode(systemContext, handle, cache);
                        if (node == null)
                        {
                            errors[ii] = StatusCodes.BadNodeIdUnknown;
                            continue;
                        }

                        // verify that the specified node is a valid method.
                        method = node.FindMethod(systemContext, call.MethodId);

                        // look up the target node in the predefined nodes.
                        if (method == null)
                        {
                            if (node.ReferenceExists(ReferenceTypeIds.HasComponent, false, call.MethodId))
                            {
                                method = (MethodState)FindPredefinedNode(call.MethodId, typeof(MethodState));
                            }

                            if (method == null)
                            {
                                errors[ii] = StatusCodes.BadMethodInvalid;
                                continue;
                            }
                        }
                    }
                }

                // A method found locally is executed by the base Call with a fresh result object.
                // Any other object falls through to the remote batch.
                if (method != null)
                {
                    // allocate the new result.
                    CallMethodResult? result = results[ii] = new CallMethodResult();

                    // owned by this node manager.
                    errors[ii] = Call(systemContext, call, method, result);
                    continue;
                }

                {
                    // need to call on the client.
                    var callRemote = (CallMethodRequest)call.MemberwiseClone();

                    // map the local ids used to remote ids assuming that the remote
                    // server was configured in the same order as the local server.
                    callRemote.ObjectId = m_mapper!.ToRemoteId(call.ObjectId);
                    callRemote.MethodId = m_mapper!.ToRemoteId(call.MethodId);

                    // convert local variants to remote variants.
                    for (var jj = 0; jj < callRemote.InputArguments.Count; jj++)
                    {
                        callRemote.InputArguments[jj] = m_mapper!.ToRemoteVariant(call.InputArguments[jj]);
                    }

                    // add request.
                    methodsToCallFromClient.Add(callRemote);

                    // save the index so we know which target maps to which object.
                    methodsToCallFromClientIndexes.Add(ii);
                }

            }

            if (!methodsToCallFromClient.Any())
            {
                m_log.LogContextualTrace(Log.InOut.Exit, "No work after validation");
                return;
            }
            try
            {
                // call the remote server.
                ISession session = GetClientInterfaceSession();

                ResponseHeader responseHeader = session.Call(
                    null,
                    methodsToCallFromClient,
                    out CallMethodResultCollection? resultsFromClient,
                    out DiagnosticInfoCollection? diagnosticInfos);

                // fix up references.
                ClientBase.ValidateResponse(resultsFromClient, methodsToCallFromClient);
                ClientBase.ValidateDiagnosticInfos(diagnosticInfos, methodsToCallFromClient);

                // copy results.
                for (int ii = 0; ii < methodsToCallFromClient.Count; ii++)
                {
                    // Output arguments are converted back to local namespaces only for Good
                    // results. A failed result keeps its error and is returned as received.
                    results[methodsToCallFromClientIndexes[ii]] = resultsFromClient[ii];
                    errors[methodsToCallFromClientIndexes[ii]] = ServiceResult.Good;

                    // update error.
                    if (resultsFromClient[ii].StatusCode != StatusCodes.Good)
                    {
                        errors[methodsToCallFromClientIndexes[ii]] = new ServiceResult(resultsFromClient[ii].StatusCode, ii, diagnosticInfos, responseHeader.StringTable);
                        continue;
                    }

                    // convert remote variants to local variants.
                    for (var jj = 0; jj < resultsFromClient[ii].OutputArguments.Count; jj++)
                    {
                        resultsFromClient[ii].OutputArguments[jj] = m_mapper!.ToLocalVariant(resultsFromClient[ii].OutputArguments[jj]);
                    }
                }
            }
            catch (Exception e)
            {
                // Every remote method gets the same error when the remote call cannot be made or
                // its response fails validation.
                ServiceResult error = ServiceResult.Create(e, StatusCodes.BadUnexpectedError, "Could not access external system.");

                // could not connect to the remote server.
                for (var ii = 0; ii < methodsToCallFromClient.Count; ii++)
                {
                    errors[methodsToCallFromClientIndexes[ii]] = error;
                }
            }
            m_log.LogContextualTrace(Log.InOut.Exit);
        }

        /// <summary>
        /// Reads the initial value and creates a local copy of the node
        /// </summary>
        protected void ReadInitialValues(
            ISystemContext context,
            IList<NodeHandle> handles,
            IList<IMonitoredItem> localMonitoredItems)
        {
            // Maps each handle's id to the remote id, reads all values in one ReadValues call,
            // copies each value into the handle's node and then seeds the local monitored item
            // through ReadInitialValue. Values are paired with handles by position, so
            // valuesRead[i] belongs to handles[i]. Any exception, including BadNotConnected from
            // the session getter, is swallowed and leaves the items without an initial value.
            m_log.LogContextualTrace(Log.InOut.Enter);
            try
            {
                // read from the client.
                ISession session = GetClientInterfaceSession();
                IEnumerable<NodeId> nodesToRead = handles.Select(x => x.NodeId);

                IList<NodeId> remoteNodesRead = new List<NodeId>();
                foreach (var nodeId in nodesToRead)
                {
                    NodeId remoteNodeId = m_mapper!.ToRemoteId(nodeId);
                    remoteNodesRead.Add(remoteNodeId);
                }
                session.ReadValues(remoteNodesRead, out DataValueCollection valuesRead, out IList<ServiceResult> serviceResults);

                int index = 0;
                foreach (DataValue value in valuesRead)
                {
                    NodeHandle handle = handles[index++];
                    // localMonitoredItems is indexed by request position, so handle.Index is used
                    // here and not the loop position.
                    MonitoredItem localMonitoredItem = localMonitoredItems[handle.Index] as MonitoredItem;
                    // A handle whose local item was not created has no value to take.
                    if (localMonitoredItem == null)
                    {
                        continue;
                    }
                    // create local copy by updating the value.
                    BaseDataVariableState? localAttributes = handle.Node as BaseDataVariableState;
                    // Variable nodes take the remote value converted to local namespaces. The
                    // status is overwritten only when it is not Good, so a Good read keeps the
                    // node's existing status.
                    if (localAttributes != null)
                    {
                        localAttributes.Value = value.Value;
                        localAttributes.WrappedValue = ToLocalVariantHandler(value.WrappedValue);
                        if (value.StatusCode != StatusCodes.Good)
                        {
                            localAttributes.StatusCode = value.StatusCode;
                        }
                    }
                    else
                    {
                        // Variable-type nodes take the value too, but they have no status to
                        // update.
                        BaseVariableTypeState localAttributesType = handle.Node as BaseVariableTypeState;
                        if (localAttributesType != null)
                        {
                            localAttributesType.Value = value.Value;
                            localAttributesType.WrappedValue = ToLocalVariantHandler(value.WrappedValue);
                        }
                    }
                    // The monitored item's initial value is read from the node just updated, not
                    // from the remote server again.
                    ReadInitialValue(context, handle, localMonitoredItem);
                }
            }
            catch
            {
                // Allow the create to fail normally
            }
            m_log.LogContextualTrace(Log.InOut.Exit);
        }

        /// <summary>
        /// Creates the monitored items.
        /// </summary>
        public override void CreateMonitoredItems(
            OperationContext context,
            uint subscriptionId,
            double publishingInterval,
            TimestampsToReturn timestampsToReturn,
            IList<MonitoredItemCreateRequest> itemsToCreate,
            IList<ServiceResult> errors,
            IList<MonitoringFilterResult> filterErrors,
            IList<IMonitoredItem> monitoredItems,
            bool createDurable,
            ref long globalIdCounter)
        {
            // Claims the requests that target this manager and builds one downstream client item
            // per request. Those items are added to the session's subscriptions and applied, then
            // the matching local monitored items are created. Each pair shares a global id, which
            // is the local item Id and the downstream client handle.
            m_log.LogContextualTrace(Log.InOut.Enter);

            if (!CheckUserIdentityPermissions(context))
            {
                return;
            }

            List<NodeHandle>? nodesToProcess;
            // Returns false when no request belongs here. Claimed items have their error preset to
            // BadNodeIdUnknown.
            if (!GetNodesToProcessInThisNodeManager(context, itemsToCreate, errors, out nodesToProcess))
            {
                return;
            }

            Dictionary<int, uint> indexesToGlobalIds;
            // Each downstream item gets a new global id from globalIdCounter, and
            // indexesToGlobalIds maps each request position to its id.
            List<Opc.Ua.Client.MonitoredItem>? monItemsToCreate = BuildCreateMonitoredItemsRequestsForServer(nodesToProcess, itemsToCreate, createDurable, ref globalIdCounter, out indexesToGlobalIds);

            // there is nothing to do.
            if (!monItemsToCreate.Any())
            {
                m_log.LogContextualTrace(Log.InOut.Exit, "No work after validation");
                return;
            }

            try
            {
                ISession session = GetClientInterfaceSession();
                // Locking the session serialises changes to downstream subscriptions with the
                // modify, delete and monitoring-mode paths, which lock the same object.
                lock (session)
                {

                    for (int ii = 0; ii < monItemsToCreate.Count; ii++)
                    {
                        // The session manager chooses the subscription for each item, so one batch
                        // can be spread over several subscriptions.
                        ClientInterfaceSessionManager.GetNextAvailableSubscription()
                            .AddItem(monItemsToCreate[ii]);
                    }

                    // Only subscriptions with pending changes are applied, and only those are
                    // handed on, so CreateLocalMonitoredItems searches just the items created in
                    // this batch.
                    IEnumerable<Subscription> subsToApplyChanges = session.Subscriptions.Where(sub => sub.ChangesPending);
                    List<Subscription> subs = new List<Subscription>();
                    foreach (Subscription sub in subsToApplyChanges)
                    {
                        sub.ApplyChanges();
                        subs.Add(sub);
                    }

                    CreateLocalMonitoredItems(context, subs, subscriptionId, itemsToCreate, nodesToProcess,
                        createDurable, errors, filterErrors, monitoredItems, publishingInterval, timestampsToReturn, indexesToGlobalIds);
                }
            }
            catch (Exception e)
            {
                // Items that already have a local monitored item get the error as a sampling
                // error. Those not yet created get it as their create result.
                ServiceResult error = ServiceResult.Create(e, StatusCodes.BadUnexpectedError, "Could not access external system.");
                // could not connect to the remote server. An item that was not created yet gets the
                // error as its result.
                for (int ii = 0; ii < nodesToProcess.Count; ii++)
                {
                    if (monitoredItems[nodesToProcess[ii].Index] is MonitoredItem monitoredItem)
                    {
                        monitoredItem.SetSamplingError(error);
                    }
                    else
                    {
                        errors[nodesToProcess[ii].Index] = error;
                    }
                }
            }
            m_log.LogContextualTrace(Log.InOut.Exit);
        }

        public override void ModifyMonitoredItems(
            OperationContext context,
            TimestampsToReturn timestampsToReturn,
            IList<IMonitoredItem> monitoredItems,
            IList<MonitoredItemModifyRequest> itemsToModify,
            IList<ServiceResult> errors,
            IList<MonitoringFilterResult> filterErrors)
        {
            // Recomputes queue settings for each of this manager's items, reapplies them to the
            // local item and copies mode, queue size, discard policy and any new sampling interval
            // to the downstream twin. All changed subscriptions are then applied in one pass.
            m_log.LogContextualTrace(Log.InOut.Enter);
            // identify any items for this node manager.
            IEnumerable<IMonitoredItem>? applicableItems = monitoredItems.Where(x => x.NodeManager.Equals(this));
            if (applicableItems == null)
            {
                return;
            }

            // Probes the session first. When none is available the failure is only logged, and the
            // downstream items are left unchanged.
            try
            {
                GetClientInterfaceSession();
            }
            catch
            {
                m_log.Do.LogError("Client Interface Session not returned. Failed to modify monitored items for '" + m_settings.Name + "'");
                return;
            }

            List<Opc.Ua.Client.MonitoredItem> downstreamItemsToModify = new List<Opc.Ua.Client.MonitoredItem>();

            lock (GetClientInterfaceSession())
            {
                // With no downstream subscriptions there are no twins to modify.
                if (ClientInterfaceSessionManager.GetSubscriptions() == null)
                {
                    m_log.LogContextualTrace(Log.InOut.Exit, "No subscriptions");
                    return;
                }

                // handle modifications.
                for (int ii = 0; ii < monitoredItems.Count; ii++)
                {
                    MonitoredItemModifyRequest modifyItem = itemsToModify[ii];
                    MonitoredItem monitoredItem = monitoredItems[ii] as MonitoredItem;

                    // Items of other node managers share the list and are skipped.
                    if (monitoredItem == null || monitoredItem.NodeManager != this)
                    {
                        continue;
                    }

                    // upstream modify logic.
                    SetQueueSizeAndDiscardPolicy(monitoredItem.IsDurable, modifyItem.RequestedParameters, out uint queueSize, out bool discardOldest);

                    // call base implementation.
                    base.ModifyMonitoredItems(context,
                        timestampsToReturn,
                        monitoredItems,
                        itemsToModify,
                        errors,
                        filterErrors);

                    // modify attributes.
                    try
                    {
                        // The item's existing filter and client handle are kept, and only
                        // timestamps, queue size and discard policy change locally.
                        monitoredItem.ModifyAttributes(monitoredItem.DiagnosticsMasks,
                            timestampsToReturn,
                            monitoredItem.ClientHandle,
                            monitoredItem.Filter,
                            monitoredItem.Filter,
                            null,
                            0,
                            queueSize,
                            discardOldest);
                    }
                    catch (Exception e)
                    {
                        m_log.Do.LogError($"Could not modify Monitored Item with UA Gateway Configuration: {e}");

                        ServiceResult error = ServiceResult.Create(e, StatusCodes.BadUnexpectedError, "Could not modify Monitored Item with UA Gateway Configuration.");

                        errors[ii] = error;
                        continue;
                    }

                    // check if local node monitored item, and return early if so.
                    lock (Lock)
                    {
                        // Predefined nodes are sampled locally and have no downstream twin.
                        if (PredefinedNodes.ContainsKey(monitoredItem.NodeId))
                        {
                            continue;
                        }

                        // modify the downstream monitored item.
                        Opc.Ua.Client.MonitoredItem downstreamMonitoredItem = ClientInterfaceSessionManager.FindCorrespondingDownstreamMonitoredItem(monitoredItem);

                        if (downstreamMonitoredItem == null)
                        {
                            continue;
                        }

                        // modification logic.
                        downstreamMonitoredItem.MonitoringMode = monitoredItem.MonitoringMode;
                        downstreamMonitoredItem.QueueSize = queueSize;
                        downstreamMonitoredItem.DiscardOldest = discardOldest;
                        // A requested sampling interval of 0 leaves the downstream interval
                        // unchanged. A request of 500 sets 500 ms, and fractional values are
                        // truncated by the int cast.
                        if (modifyItem.RequestedParameters.SamplingInterval != 0)
                        {
                            downstreamMonitoredItem.SamplingInterval = (int)modifyItem.RequestedParameters.SamplingInterval;
                        }

                        downstreamItemsToModify.Add(downstreamMonitoredItem);
                    }
                }

                if (!downstreamItemsToModify.Any())
                {
                    m_log.LogContextualTrace(Log.InOut.Exit, "No work after validation");
                    return;
                }

                try
                {
                    // modify the remote items
                    IEnumerable<Subscription> subsToApplyChanges = ClientInterfaceSessionManager.GetSubscriptions().Where(x => x.ChangesPending);
                    foreach (Subscription subscription in subsToApplyChanges)
                    {
                        subscription.ApplyChanges();
                    }

                    foreach (Opc.Ua.Client.MonitoredItem mi in downstreamItemsToModify)
                    {
                        // The downstream Handle is the local item (set in
                        // CreateLocalMonitoredItems). A bad status is queued to data-change items
                        // as a value with that error, so the client sees the failure.
                        if (ServiceResult.IsBad(mi.Status.Error))
                        {
                            MonitoredItem localMonitoredItem = (MonitoredItem)mi.Handle;

                            if (localMonitoredItem.IsDataChangeItem())
                            {
                                localMonitoredItem.QueueValue(null, mi.Status.Error);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // A transport failure is queued in the same way to every data-change item that
                    // was being modified.
                    ServiceResult error = ServiceResult.Create(e, StatusCodes.BadUnexpectedError, "Could not access external system.");
                    // could not connect to the remote server.
                    foreach (Opc.Ua.Client.MonitoredItem downstreamItem in downstreamItemsToModify)
                    {
                        MonitoredItem localMonitoredItem = (MonitoredItem)downstreamItem.Handle;

                        if (localMonitoredItem.IsDataChangeItem())
                        {
                            localMonitoredItem.QueueValue(null, error);
                        }
                    }
                }
            }
            m_log.LogContextualTrace(Log.InOut.Exit);
        }

        protected override void OnMonitoredItemDeleted(ServerSystemContext context, NodeHandle handle, MonitoredItem monitoredItem)
        {
            // Marks the downstream twin of a deleted local item for removal. The removal reaches
            // the remote server only when OnDeleteMonitoredItemsComplete applies the pending
            // changes.
            m_log.LogContextualTrace(Log.InOut.Enter);
            lock (GetClientInterfaceSession())
            {
                if (monitoredItem == null || monitoredItem.NodeManager != this)
                {
                    m_log.LogContextualTrace(Log.InOut.Exit, "No monitored item");
                    return;
                }

                IEnumerable<Subscription>? subscriptions = ClientInterfaceSessionManager.GetSubscriptions();
                if (subscriptions == null)
                {
                    m_log.Do.LogError("Client Interface Supscriptions not returned. Failed to delete monitored items for '" + m_settings.Name + "'");
                    return;
                }

                // The downstream client handle equals the local item's Id, because both were
                // created from the same global id.
                Subscription? subscription = subscriptions.Where(x => x.FindItemByClientHandle(monitoredItem.Id) != null).FirstOrDefault();
                if (subscription == null)
                {
                    m_log.Do.LogError("Client Interface Supscription not returned. Failed to delete monitored items for '" + m_settings.Name + "'");
                    return;
                }

                // check if local node monitored item.
                lock (Lock)
                {
                    // Local predefined items have no downstream twin to remove.
                    if (PredefinedNodes.ContainsKey(monitoredItem.NodeId))
                    {
                        m_log.LogContextualTrace(Log.InOut.Exit, "Local node");
                        return;
                    }

                    Opc.Ua.Client.MonitoredItem downstreamMonitoredItem = subscription.FindItemByClientHandle(monitoredItem.Id);

                    if (downstreamMonitoredItem == null)
                    {
                        m_log.Do.LogError($"Failed to delete monitored item from server '{m_settings.Name}': monitored item not found for nodeid={monitoredItem.NodeId}");
                        return;
                    }

                    // RemoveItem only marks the item; the remote call happens in
                    // OnDeleteMonitoredItemsComplete.
                    subscription.RemoveItem(downstreamMonitoredItem);
                }
            }
            m_log.LogContextualTrace(Log.InOut.Exit);
        }

        protected override void OnDeleteMonitoredItemsComplete(ServerSystemContext context, IList<IMonitoredItem> monitoredItems)
        {
            m_log.LogContextualTrace(Log.InOut.Enter);

            // identify any items for this node manager.
            if (!monitoredItems.Where(x => x.NodeManager.Equals(this)).Any())
            {
                m_log.LogContextualTrace(Log.InOut.Exit, "No items");
                return;
            }
            try
            {
                GetClientInterfaceSession();
            }
            catch
            {
                m_log.Do.LogError("Client Interface Session not returned. Failed to delete monitored items for '" + m_settings.Name + "'");
                return;
            }

            lock (GetClientInterfaceSession())
            {
                IEnumerable<Subscription>? subscriptions = ClientInterfaceSessionManager.GetSubscriptions();
                if (subscriptions == null)
                {
                    m_log.Do.LogError($"Failed to delete monitored item from server '{m_settings.Name}': no subscriptions found for client interface connection '{m_settings.Name}'");
                    return;
                }
                // Only subscriptions with removals marked by OnMonitoredItemDeleted have pending
                // changes, and no such subscription counts as a failure that is only logged.
                IEnumerable<Subscription> subToApplyChanges = subscriptions.Where(x => x.ChangesPending);
                if (!subToApplyChanges.Any())
                {
                    m_log.Do.LogError("Failed to delete monitored item from server '" + m_settings.Name + "': subscription not found");
                    return;
                }
                try
                {
                    // A snapshot is taken so RemoveSubscription can change the underlying set
                    // during the loop.
                    IEnumerable<Subscription> subs = subToApplyChanges.ToList();
                    foreach (Subscription subscription in subs)
                    {
                        subscription.ApplyChanges();
                        // A subscription left empty after its removals is deleted as well, so the
                        // remote server keeps no idle subscriptions.
                        if (subscription.MonitoredItemCount == 0)
                        {
                            ClientInterfaceSessionManager.RemoveSubscription(subscription);
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failure here is only traced, because the local items are already deleted
                    // and there is nothing to report back.
                    m_log.Do.LogTrace(e, "Could not access external system.");
                }
            }
            m_log.LogContextualTrace(Log.InOut.Exit);
        }

        protected override void OnSetMonitoringModeComplete(ServerSystemContext context, IList<IMonitoredItem> monitoredItems)
        {
            m_log.LogContextualTrace(Log.InOut.Enter);
            // Copies each local item's monitoring mode to its downstream twin, collects the
            // affected subscriptions without duplicates, and sends SetMonitoringMode once per
            // subscription with the twins it holds.
            IEnumerable<IMonitoredItem> applicableIMonitoredItems = monitoredItems.Where(x => x.NodeManager.Equals(this));

            // identify any items for this node manager.
            if (applicableIMonitoredItems == null)
            {
                return;
            }

            try
            {
                GetClientInterfaceSession();
            }
            catch
            {
                m_log.Do.LogError("Client Interface Session not returned. Failed to set monitoring mode for monitored items for '" + m_settings.Name + "'");
                return;
            }

            List<Opc.Ua.Client.MonitoredItem> remoteItemsToModify = new List<Opc.Ua.Client.MonitoredItem>();
            List<Subscription> subsToModify = new List<Subscription>();

            lock (GetClientInterfaceSession())
            {
                // handle modifications.
                for (int ii = 0; ii < monitoredItems.Count; ii++)
                {
                    MonitoredItem monitoredItem = monitoredItems[ii] as MonitoredItem;

                    if (monitoredItem == null || monitoredItem.NodeManager != this)
                    {
                        continue;
                    }

                    // modify the downstream monitored item
                    Subscription downstreamSubscription = ClientInterfaceSessionManager.GetSubscriptions()
                        .Where(x => x == ClientInterfaceSessionManager.FindCorrespondingDownstreamMonitoredItem(monitoredItem)?.Subscription).SingleOrDefault();

                    if (downstreamSubscription != null)
                    {
                        if (!subsToModify.Contains(downstreamSubscription))
                        {
                            subsToModify.Add(downstreamSubscription);
                        }
                        // check if local node monitored item.
                        lock (Lock)
                        {
                            if (PredefinedNodes.ContainsKey(monitoredItem.NodeId))
                            {
                                continue;
                            }

                            Opc.Ua.Client.MonitoredItem downstreamMonitoredItem = ClientInterfaceSessionManager.FindCorrespondingDownstreamMonitoredItem(monitoredItem);

                            if (downstreamMonitoredItem == null)
                            {
                                continue;
                            }

                            downstreamMonitoredItem.MonitoringMode = monitoredItem.MonitoringMode;
                            remoteItemsToModify.Add(downstreamMonitoredItem);
                        }
                    }
                }

                if (!remoteItemsToModify.Any())
                {
                    m_log.LogContextualTrace(Log.InOut.Exit, "No work after validation");
                    return;
                }

                try
                {
                    for (int i = 0; i < subsToModify.Count; ++i)
                    {
                        Subscription target = subsToModify[i];
                        // Each subscription receives only its own twins, so items spread over
                        // several subscriptions are each updated in their own subscription.
                        target.SetMonitoringMode(remoteItemsToModify[0].MonitoringMode, remoteItemsToModify.Where(x => x.Subscription == target).ToList());
                    }

                    foreach (Opc.Ua.Client.MonitoredItem mi in remoteItemsToModify)
                    {
                        // A bad per-item status is queued to data-change items as an error value,
                        // since the service results for this call are already decided.
                        if (ServiceResult.IsBad(mi.Status.Error))
                        {
                            m_log.LogContextualTrace("SetMonitoringMode returned bad status for item", $"{mi}");
                            MonitoredItem localMonitoredItem = (MonitoredItem)mi.Handle;

                            if (localMonitoredItem.IsDataChangeItem())
                            {
                                localMonitoredItem.QueueValue(null, mi.Status.Error);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // When the remote call fails, the same error is queued to every affected
                    // data-change item.
                    ServiceResult error = ServiceResult.Create(e, StatusCodes.BadUnexpectedError, "Could not access external system.");

                    // could not connect to the remote server.
                    foreach (Opc.Ua.Client.MonitoredItem downstreamItem in remoteItemsToModify)
                    {
                        MonitoredItem localMonitoredItem = (MonitoredItem)downstreamItem.Handle;
                        if (localMonitoredItem.IsDataChangeItem())
                        {
                            localMonitoredItem.QueueValue(null, error);
                        }
                    }
                }
            }
            m_log.LogContextualTrace(Log.InOut.Exit);
        }

        public override ServiceResult SubscribeToAllEvents(
            OperationContext context,
            uint subscriptionId,
            IEventMonitoredItem monitoredItem,
            bool unsubscribe)
        {
            // A null source means the root, which SubscribeToEvents maps to the remote Server
            // object.
            return SubscribeToEvents(context, null, subscriptionId, monitoredItem, unsubscribe);
        }

        public override ServiceResult SubscribeToEvents(
            OperationContext context,
            object sourceId,
            uint subscriptionId,
            IEventMonitoredItem monitoredItem,
            bool unsubscribe)
        {
            // Creates or removes a downstream event item paired with a local event monitored item.
            // Every path returns Good, and failures are only traced, so a northbound event item
            // can exist without a downstream twin.
            m_log.LogContextualTrace(Log.InOut.Enter);
            ServerSystemContext systemContext = SystemContext.Copy(context);

            try
            {
                MonitoredItem localMonitoredItem = monitoredItem as MonitoredItem;

                if (localMonitoredItem == null)
                {
                    m_log.LogContextualTrace(Log.InOut.Exit, "No local item");
                    return ServiceResult.Good;
                }

                ISession session = GetClientInterfaceSession();

                if (unsubscribe)
                {
                    lock (session)
                    {
                        // On unsubscribe, the twin is removed and applied at once, and the
                        // subscription is dropped when it becomes empty.
                        Opc.Ua.Client.MonitoredItem remoteItem = ClientInterfaceSessionManager.FindCorrespondingDownstreamMonitoredItem(monitoredItem);
                        if (remoteItem == null)
                        {
                            m_log.LogContextualTrace(Log.InOut.Exit, "No remote item");
                            return ServiceResult.Good;
                        }
                        Subscription? sub = ClientInterfaceSessionManager.GetSubscriptions().Where(x => x == remoteItem.Subscription).Single();
                        if (sub == null)
                        {
                            m_log.LogContextualTrace(Log.InOut.Exit, "No target");
                            return ServiceResult.Good;
                        }
                        sub.RemoveItem(remoteItem);
                        sub.ApplyChanges();

                        if (sub.MonitoredItemCount == 0)
                        {
                            ClientInterfaceSessionManager.RemoveSubscription(sub);
                        }
                    }

                    m_log.LogContextualTrace(Log.InOut.Exit, "Unsubscribed");
                    return ServiceResult.Good;
                }

                // The local item's Id becomes the downstream client handle, matching how data
                // items are paired.
                Opc.Ua.Client.MonitoredItem remoteEvent = new Opc.Ua.Client.MonitoredItem(localMonitoredItem.Id);

                // server is included to match most other servers default subscribe filter behaviour.
                if (localMonitoredItem.NodeId == ObjectIds.Server ||
                    localMonitoredItem.NodeId == m_root.NodeId)
                {
                    remoteEvent.StartNodeId = ObjectIds.Server;
                }
                else
                {
                    remoteEvent.StartNodeId = m_mapper!.ToRemoteId(localMonitoredItem.NodeId);
                }

                // Monitoring the EventNotifier attribute is what makes this an event item; the
                // local item's filter selects the event fields.
                remoteEvent.AttributeId = Attributes.EventNotifier;
                remoteEvent.MonitoringMode = localMonitoredItem.MonitoringMode;
                remoteEvent.SamplingInterval = (int)localMonitoredItem.SamplingInterval;
                remoteEvent.QueueSize = localMonitoredItem.QueueSize;
                remoteEvent.DiscardOldest = true;
                remoteEvent.Filter = localMonitoredItem.Filter;
                // The Handle is the local item, so notifications can be delivered to it.
                remoteEvent.Handle = localMonitoredItem;

                Server.SubscriptionManager.GetSubscriptions().Where(s => s.Id == subscriptionId).First();
                lock (session)
                {
                    // add item.
                    Subscription downstreamSub = ClientInterfaceSessionManager.GetNextAvailableSubscription();

                    if (downstreamSub == null)
                    {
                        m_log.LogContextualTrace(Log.InOut.Exit, "No downstream subscription");
                        return ServiceResult.Good;
                    }

                    downstreamSub.AddItem(remoteEvent);
                    // The item is applied at once so its status can be checked below.
                    downstreamSub.ApplyChanges();

                    // A rejected event item is removed again, and an empty subscription is
                    // dropped, so no failed item stays on the remote server.
                    if (ServiceResult.IsBad(remoteEvent.Status.Error))
                    {
                        downstreamSub.RemoveItem(remoteEvent);
                        downstreamSub.ApplyChanges();
                        if (downstreamSub.MonitoredItemCount == 0)
                        {
                            ClientInterfaceSessionManager.RemoveSubscription(downstreamSub);
                        }
                        m_log.Do.LogTrace("Could not create event item. {0}", remoteEvent.Status.Error.ToLongString());
                    }
                }
            }
            catch (Exception e)
            {
                m_log.Do.LogTrace(e, "Could not access external system.");
            }
            m_log.LogContextualTrace(Log.InOut.Exit);
            return ServiceResult.Good;
        }

        /// <summary>
        /// Validates the node and applies any updates received from the underlying system.
        /// </summary>
        protected override NodeState ValidateNode(
            ServerSystemContext context,
            NodeHandle handle,
            IDictionary<NodeId, NodeState> cache)
        {
            // Returns the NodeState for a handle, building a placeholder from the remote server
            // when it is not yet known. The placeholder is cached in the request cache and, for
            // CreateMonitoredItems, in the component cache. Null means not accessible or not
            // found.
            m_log.LogContextualTrace($"{Log.InOut.Enter} for '{context.OperationContext.RequestType}'");

            // can return null if the node is not accessible or does not exist.
            switch (context.OperationContext.RequestType)
            {
                case RequestType.Browse:
                case RequestType.BrowseNext:
                case RequestType.TranslateBrowsePathsToNodeIds:
                case RequestType.Read:
                case RequestType.Write:
                case RequestType.Call:
                case RequestType.CreateMonitoredItems:
                    break;
                default:
                    m_log.LogContextualTrace($"{Log.InOut.Exit} - return null for request type '{context.OperationContext.RequestType}'");
                    return null;
            }

            // check user can access the node
            if (!CheckUserIdentityPermissions(context.OperationContext))
            {
                m_log.LogContextualTrace($"{Log.InOut.Exit} for '{context.OperationContext.RequestType}'", "No Permission");
                return null;
            }

            if (handle == null)
            {
                m_log.LogContextualTrace($"{Log.InOut.Exit} for '{context.OperationContext.RequestType}'", "No Root");
                return null;
            }

            // A handle validated earlier in this request already carries its node.
            if (handle.Validated)
            {
                m_log.LogContextualTrace($"{Log.InOut.Exit} for '{context.OperationContext.RequestType}'", "Validated");
                return handle.Node;
            }

            // Nodes already resolved, such as those in the component cache, are reused without a
            // remote read.
            NodeState node = FindNodeInCache(context, handle, cache);
            if (node != null)
            {
                handle.Node = node;
                handle.Validated = true;
                m_log.LogContextualTrace($"{Log.InOut.Exit} for '{context.OperationContext.RequestType}'", "Valid target");
                return handle.Node;
            }

            try
            {
                ISession session = GetClientInterfaceSession();
                // fetch the target node from the server..
                // note that diag nodes are part of shared namespace..
                NodeId remoteId = m_mapper!.ToRemoteId(handle.NodeId);

                // nodes on the server.
                ILocalNode remote = session.ReadNode(remoteId);

                if (remote == null)
                {
                    m_log.LogContextualTrace($"{Log.InOut.Exit} for '{context.OperationContext.RequestType}'", "No node");
                    return null;
                }

                // create a placeholder node.
                switch (remote.NodeClass)
                {
                    case NodeClass.ObjectType:
                        {
                            node = new BaseObjectTypeState()
                            {
                                IsAbstract = ((IObjectType)remote).IsAbstract
                            };
                            break;
                        }

                    case NodeClass.VariableType:
                        {
                            node = new BaseDataVariableTypeState()
                            {
                                IsAbstract = ((IVariableType)remote).IsAbstract,
                                Value = m_mapper!.ToLocalValue(((IVariableType)remote).Value),
                                DataType = m_mapper!.ToLocalId(((IVariableType)remote).DataType),
                                ValueRank = ((IVariableType)remote).ValueRank,
                                ArrayDimensions = new ReadOnlyList<uint>(((IVariableType)remote).ArrayDimensions)
                            };
                            break;
                        }

                    case NodeClass.DataType:
                        {
                            node = new DataTypeState()
                            {
                                IsAbstract = ((IDataType)remote).IsAbstract
                            };
                            break;
                        }

                    case NodeClass.ReferenceType:
                        {
                            node = new ReferenceTypeState()
                            {
                                IsAbstract = ((IReferenceType)remote).IsAbstract,
                                InverseName = ((IReferenceType)remote).InverseName,
                                Symmetric = ((IReferenceType)remote).Symmetric
                            };
                            break;
                        }

                    case NodeClass.Object:
                        {
                            node = new BaseObjectState(null)
                            {
                                EventNotifier = ((IObject)remote).EventNotifier
                            };
                            break;
                        }

                    case NodeClass.Variable:
                        {
                            node = new BaseDataVariableState(null)
                            {
                                Value = m_mapper!.ToLocalValue(((IVariable)remote).Value),
                                DataType = m_mapper!.ToLocalId(((IVariable)remote).DataType),
                                ValueRank = ((IVariable)remote).ValueRank,
                                ArrayDimensions = new ReadOnlyList<uint>(((IVariable)remote).ArrayDimensions),
                                AccessLevel = ((IVariable)remote).AccessLevel,
                                UserAccessLevel = ((IVariable)remote).UserAccessLevel,
                                Historizing = ((IVariable)remote).Historizing,
                                MinimumSamplingInterval = ((IVariable)remote).MinimumSamplingInterval
                            };
                            break;
                        }

                    case NodeClass.Method:
                        {
                            node = new MethodState(null)
                            {
                                Executable = ((IMethod)remote).Executable,
                                UserExecutable = ((IMethod)remote).UserExecutable
                            };
                            break;
                        }

                    case NodeClass.View:
                        {
                            node = new ViewState()
                            {
                                ContainsNoLoops = ((IView)remote).ContainsNoLoops
                            };
                            break;
                        }
                }

                // update other common attributes.
                node.NodeId = handle.NodeId;
                node.BrowseName = m_mapper!.ToLocalName(remote.BrowseName);
                node.DisplayName = remote.DisplayName;
                node.Description = remote.Description;
                node.WriteMask = remote.WriteMask;
                node.UserWriteMask = remote.UserWriteMask;
                node.Handle = remote;
                node.OnCreateBrowser = OnCreateBrowser;
            }
            catch
            {
                m_log.LogContextualTrace($"{Log.InOut.Exit} for '{context.OperationContext.RequestType}'", "Error Allowed");
                return null;
            }

            // Caching the placeholder lets later operations in the same request skip the remote
            // read.
            if (cache != null)
            {
                cache[handle.NodeId] = node;
            }

            handle.Node = node;
            handle.Validated = true;

            // add to component cache.
            if (context.OperationContext.RequestType == RequestType.CreateMonitoredItems)
            {
                if (LookupNodeInComponentCache(context, handle) == null)
                {
                    AddNodeToComponentCache(context, handle, node);
                }
            }

            m_log.LogContextualTrace($"{Log.InOut.Exit} for '{context.OperationContext.RequestType}'");
            return handle.Node;
        }

        protected override ReferenceDescription GetReferenceDescription(
            ServerSystemContext context,
            Dictionary<NodeId, NodeState> cache,
            IReference reference,
            ContinuationPoint continuationPoint)
        {
            // Builds the browse result for one reference. Targets that are not BaseInstanceState
            // go to the base implementation; for the rest the view, absolute-target and node-class
            // checks run here. A null result means the reference is filtered out.
            m_log.LogContextualTrace(Log.InOut.Enter);

            var nodeStateReference = reference as NodeStateReference;

            var node = nodeStateReference.Target;

            using var target = node as BaseInstanceState;
            if (target == null)
            {
                return base.GetReferenceDescription(context, cache, reference, continuationPoint);
            }

            SystemContext.Copy(context);

            var description = new ReferenceDescription
            {
                NodeId = reference.TargetId
            };

            // The reference type is set before filtering, so the same description object can be
            // returned for absolute targets.
            description.SetReferenceType(continuationPoint.ResultMask, reference.ReferenceTypeId, !reference.IsInverse);

            // check if nodeclass matches mask.
            if (!IsReferenceInView(context, continuationPoint, reference))
            {
                return null;
            }

            // check if reference type has subtype requested
            if (reference.TargetId.IsAbsolute)
            {
                if (continuationPoint.NodeClassMask != 0)
                {
                    return null;
                }

                return description;
            }

            // Filters by class bit. A Variable (2) with a mask of 1 (Object) gives 2 & 1 = 0 and
            // is excluded, and a mask of 0 accepts every class.
            if (continuationPoint.NodeClassMask != 0 && (continuationPoint.NodeClassMask & (uint)node.NodeClass) == 0)
            {
                return null;
            }

            // owned by this node manager.
            NodeId typeDefinitionId = null;

            if (target != null)
            {
                typeDefinitionId = target.TypeDefinitionId;
            }

            // Only the attributes allowed by ResultMask are filled in from the target node.
            description.SetTargetAttributes(
                continuationPoint.ResultMask,
                node.NodeClass,
                node.BrowseName,
                node.DisplayName,
                typeDefinitionId);

            description.Unfiltered = false;

            m_log.LogContextualTrace(Log.InOut.Exit);
            // all done.
            return description;
        }

        public override NodeMetadata GetPermissionMetadata(
            OperationContext context,
            object targetHandle,
            BrowseResultMask resultMask,
            Dictionary<NodeId, List<object>> uniqueNodesServiceAttributesCache,
            bool permissionsOnly)
        {
            // Returns null for every handle. Access for this manager is decided by
            // CheckUserIdentityPermissions.
            return null;
        }

        protected override void HistoryRead(
            ServerSystemContext context,
            HistoryReadDetails details,
            TimestampsToReturn timestampsToReturn,
            bool releaseContinuationPoints,
            IList<HistoryReadValueId> nodesToRead,
            IList<HistoryReadResult> results,
            IList<ServiceResult> errors,
            List<NodeHandle> nodesToProcess,
            IDictionary<NodeId, NodeState> cache)
        {
            // No history is read. Items already bad are turned into
            // BadHistoryOperationUnsupported, and all others keep the error they came in with.
            SystemContext.Copy(context);

            // perform read operation.
            for (int ii = 0; ii < nodesToProcess.Count; ii++)
            {
                NodeHandle handle = nodesToProcess[ii];

                if (ServiceResult.IsBad(errors[handle.Index]))
                {
                    errors[handle.Index] = StatusCodes.BadHistoryOperationUnsupported;
                    continue;
                }
            }
        }

        /// <summary>
        /// Returns the node state for the node being browsed.
        /// </summary>
        /// <remarks>
        /// Overrides the base class method to allow browsing for the remote nodes.
        /// </remarks>
        public NodeBrowser OnCreateBrowser(
            ISystemContext context,
            NodeState node,
            ViewDescription view,
            NodeId referenceType,
            bool includeSubtypes,
            BrowseDirection browseDirection,
            QualifiedName browseName,
            IEnumerable<IReference> additionalReferences,
            bool internalOnly)
        {
            // Installed on the root and on placeholder nodes, so browsing any of them goes to the
            // remote server through CreateBrowser.
            m_log.LogContextualTrace(Log.InOut.Enter);
            var browser = CreateBrowser(
                context,
                node.NodeId,
                view,
                referenceType,
                includeSubtypes,
                browseDirection,
                browseName,
                additionalReferences,
                internalOnly);
            m_log.LogContextualTrace(Log.InOut.Exit);
            return browser;
        }

        /// <summary>
        /// Returns a node browser that can browse the remote server for nodes matching the specified criteria.
        /// </summary>
        private NodeBrowser CreateBrowser(
            ISystemContext context,
            NodeId nodeId,
            ViewDescription view,
            NodeId referenceType,
            bool includeSubtypes,
            BrowseDirection browseDirection,
            QualifiedName browseName,
            IEnumerable<IReference> additionalReferences,
            bool internalOnly)
        {
            m_log.LogContextualTrace(Log.InOut.Enter);
            // The root has no remote counterpart, so the Browser gets null in its place.
            var systemNode = nodeId == m_root.NodeId ? null : nodeId;
            // Needs a live session; GetClientInterfaceSession throws BadNotConnected before the
            // first metadata update or on connection failure.
            var browser = new Browser(context, view, referenceType, includeSubtypes, browseDirection, browseName, null, false, GetClientInterfaceSession(), m_mapper, systemNode, m_root.NodeId);
            m_log.LogContextualTrace(Log.InOut.Exit);
            return browser;
        }

        public override void Browse(
           OperationContext context,
           ref ContinuationPoint continuationPoint,
           IList<ReferenceDescription> references)
        {
            // Forward browses use a remote Browser. Inverse and both-direction browses use the
            // validated node's own browser. References are collected until MaxResultsToReturn is
            // reached, and otherwise the continuation point is released.
            m_log.LogContextualTrace(Log.InOut.Enter);

            if (continuationPoint == null)
            {
                throw new ArgumentNullException(nameof(continuationPoint));
            }

            if (references == null)
            {
                throw new ArgumentNullException(nameof(references));
            }

            ServerSystemContext systemContext = SystemContext.Copy(context);

            ValidateViewDescription(systemContext, continuationPoint.View);

            INodeBrowser? nodeBrowser = null;
            // Ids outside this manager's namespaces are rejected as unknown.
            NodeHandle? handle = IsHandleInNamespace(continuationPoint.NodeToBrowse);
            if (handle == null)
            {
                throw new ServiceResultException(StatusCodes.BadNodeIdUnknown);
            }
            lock (Lock)
            {
                // Non-forward browses need the node itself, so it is validated, which may read it
                // remotely, and checked against the view first.
                if (continuationPoint.BrowseDirection != BrowseDirection.Forward)
                {
                    NodeState node = ValidateNode(systemContext, handle, null);
                    if (node == null)
                    {
                        throw new ServiceResultException(StatusCodes.BadNodeIdUnknown);
                    }

                    if (!IsNodeInView(systemContext, continuationPoint, node))
                    {
                        throw new ServiceResultException(StatusCodes.BadNodeNotInView);
                    }

                    // A resumed browse reuses the browser stored in the continuation point, so
                    // BrowseNext continues where the last call stopped.
                    nodeBrowser = continuationPoint.Data as INodeBrowser;

                    if (nodeBrowser == null)
                    {
                        continuationPoint.Data = nodeBrowser = node.CreateBrowser(
                            systemContext,
                            continuationPoint.View,
                            continuationPoint.ReferenceTypeId,
                            continuationPoint.IncludeSubtypes,
                            continuationPoint.BrowseDirection,
                            null,
                            null,
                            false);
                    }
                }
                else
                {
                    // A denied forward browse returns with no references and leaves the
                    // continuation point in place.
                    if (!CheckUserIdentityPermissions(context))
                    {
                        return;
                    }

                    nodeBrowser = continuationPoint.Data as INodeBrowser;

                    if (nodeBrowser == null)
                    {
                        continuationPoint.Data = nodeBrowser = CreateBrowser(
                            systemContext,
                            handle.NodeId,
                            continuationPoint.View,
                            continuationPoint.ReferenceTypeId,
                            continuationPoint.IncludeSubtypes,
                            continuationPoint.BrowseDirection,
                            null,
                            null,
                            false);
                    }
                }
            }

            // The browser is locked because a continuation point can be resumed while another call
            // still holds it.
            lock (nodeBrowser)
            {
                Dictionary<NodeId, NodeState> uniqueNodesServiceAttributesCache = new Dictionary<NodeId, NodeState>();
                IReference? reference = nodeBrowser.Next();
                while (reference != null)
                {
                    ReferenceDescription description = GetReferenceDescription(systemContext, uniqueNodesServiceAttributesCache, reference, continuationPoint);
                    if (description != null)
                    {
                        // check if maximum reached.
                        if (continuationPoint.MaxResultsToReturn > 0 && (references.Count >= continuationPoint.MaxResultsToReturn))
                        {
                            nodeBrowser.Push(reference);
                            return;
                        }

                        references.Add(description);
                    }

                    reference = nodeBrowser.Next();
                }

                // check if browsing is complete.
                continuationPoint.Dispose();
                continuationPoint = null;
            }
            m_log.LogContextualTrace(Log.InOut.Exit);
        }
        #endregion

        #region Private Methods
        private NodeId GenerateNodeId()
        {
            // GUID ids in the gateway namespace cannot collide with each other or with mapped
            // remote ids.
            return new NodeId(Guid.NewGuid(), NamespaceIndex);
        }

        /// <summary>
        /// The configured name "Root" is replaced by the remote server's application name when the
        /// endpoint description has one. For example, an application named "Line1" gives the browse
        /// name "Line1".
        /// </summary>
        private QualifiedName GenerateBrowseName()
        {
            string name = m_settings.Name;
            if (name!.Equals("Root", StringComparison.Ordinal))
            {
                name = m_endpoint.Description?.Server?.ApplicationName?.Text ?? "Root";
            }
            return new QualifiedName(name, NamespaceIndex);
        }

        public string GenerateServerUrn()
        {
            // Combines the remote ApplicationUri and the browse name, so "urn:remote" and "Line1"
            // give "urn:remote:Line1". The mapper and URI cache use it to tell connections apart.
            return m_endpoint.Description.Server.ApplicationUri + ":" + GenerateBrowseName().Name;
        }

        /// <summary>
        /// Reads m_mapper at each call, so callers holding this delegate always use the current
        /// mapper.
        /// </summary>
        private Variant ToLocalVariantHandler(Variant value)
        {
            return m_mapper!.ToLocalVariant(value);
        }

        /// <summary>
        /// Any existing timer is disposed first, so only one timer exists. The new one fires once
        /// after initialDelay_ms, and DoMetadataUpdate rearms it.
        /// </summary>
        private void StartMetadataUpdates(WaitCallback callback, object? callbackData, int initialDelay_ms)
        {
            m_log.LogContextualTrace(Log.InOut.Enter);
            lock (Lock)
            {
                CleanupTimer();
                m_metadataUpdateCallback = callback;
                m_initialDelay_ms = initialDelay_ms;

                // set timer to trigger a metadata update.
                m_metadataUpdateTimer = new Timer(
                    DoMetadataUpdate,
                    callbackData,
                    initialDelay_ms,
                    Timeout.Infinite);
            }
            m_log.LogContextualTrace(Log.InOut.Exit);
        }

        private void CleanupTimer()
        {
            m_log.LogContextualTrace(Log.InOut.Enter);
            lock (Lock)
            {
                if (m_metadataUpdateTimer != null)
                {
                    // Disposing and nulling the timer also stops the rearm in DoMetadataUpdate's
                    // finally block, which checks for null.
                    m_metadataUpdateTimer.Dispose();
                    m_metadataUpdateTimer = null;
                }
            }
            m_log.LogContextualTrace(Log.InOut.Exit);
        }

        /// <summary>
        /// Connects if needed, rebuilds the namespace mapping, re-registers this manager for the
        /// new indexes, loads the remote types and backs off the next run. On failure it retries
        /// after the initial delay, and the finally block always rearms the one-shot timer.
        /// </summary>
        private void DoMetadataUpdate(object? state)
        {
            m_log.LogContextualTrace(Log.InOut.Enter);
            // by default check in 5 seconds
            int timerRepeat = m_initialDelay_ms;
            try
            {
                // check if application has shutdown.
                if (!Server.IsRunning)
                {
                    return;
                }

                // get the current inbound connection.
                ISession session = GetClientInterfaceSession(true);

                if (session == null)
                {
                    return;
                }

                // check for updates to the namespace table.
                if (m_refetchNamespaceTable)
                {
                    session.FetchNamespaceTables();
                }

                m_refetchNamespaceTable = true;

                // update namespaces.
                string[] namespaceUris = new string[]
                {
                    Namespaces.OpcUaDiagnostics
                };

                // update namespace tables.
                lock (Server.DiagnosticsLock)
                {
                    // Every currently registered index is unregistered first, because
                    // SetNamespaceIndexes below replaces the set that NamespaceIndexes returns.
                    foreach (ushort index in NamespaceIndexes)
                    {
                        if (!Server.NodeManager.UnregisterNamespaceManager(Server.NamespaceUris.GetString(index), this))
                        {
                            m_log.Do.LogError($"Unexpected error unregistering node manager for '{m_settings.Name}' with '{m_settings.PublishingInterval}'");
                        }
                    }
                    ushort[] namespaceIndexes = null;
                    lock (Lock)
                    {
                        NamespaceMapper mapper = new NamespaceMapper();
                        mapper.TypeSystemNamespaceUris = namespaceUris;

                        // Initialize merges the remote URIs into the server table under this
                        // connection's URN, and the merged table is written back to the server.
                        StringTable newStringTable = mapper.Initialize(Server.NamespaceUris, session.NamespaceUris, GenerateServerUrn());
                        Server.NamespaceUris.Update(newStringTable.ToArray());
                        namespaceIndexes = new ushort[mapper.LocalNamespaceIndexes.Length + (m_ownsTypeModel ? 1 : 0)];
                        int jj = 0;
                        // Slot 0 is the gateway namespace; the mapper's local indexes from
                        // position 1 onward follow.
                        namespaceIndexes[jj++] = (ushort)Server.NamespaceUris.GetIndex("http://gateway.example/UA_Gateway");
                        for (int ii = 1; ii < mapper.LocalNamespaceIndexes.Length; ii++)
                        {
                            namespaceIndexes[jj++] = (ushort)mapper.LocalNamespaceIndexes[ii];
                        }
                        // The new mapper and index set are installed under Lock, so request code
                        // reading them under Lock sees both from the same update.
                        m_mapper = mapper;
                        m_namespaceURICache?.Update(mapper, GenerateServerUrn());
                        SetNamespaceIndexes(namespaceIndexes);
                    }
                    // set new namespace indexes.
                    for (int ii = 0; ii < namespaceIndexes.Length; ii++)
                    {
                        // Registering each index routes requests for those namespaces to this
                        // manager again.
                        Server.NodeManager.RegisterNamespaceManager(Server.NamespaceUris.GetString(namespaceIndexes[ii]), this);
                    }
                }

                // fetch metadata.
                AggregatedTypeCache newTypeCache = new AggregatedTypeCache();
                // Types are loaded outside Lock because loading makes remote calls.
                newTypeCache.LoadTypes(session, Server, m_mapper);

                // process event types.
                lock (Lock)
                {
                    // The first cache object is kept and later updates only replace its TypeNodes,
                    // so references to m_typeCache stay valid.
                    if (m_typeCache == null)
                    {
                        m_typeCache = newTypeCache;
                    }
                    m_typeCache.TypeNodes = newTypeCache.TypeNodes;
                }

                // slow the update rate each time to avoid continually checking for a change that has
                // never occurred.
                timerRepeat = m_timerPeriod_ms = Math.Clamp(m_timerPeriod_ms * MetadataRefreshMultiple, MetadataRefreshMin_ms, MetadataRefreshMax_ms);
                // Opens the gate in GetClientInterfaceSession for all other callers.
                m_typeCacheInitialized = true;
            }
            catch (Exception e)
            {
                m_log.Do.LogTrace(e, "Unexpected error updating event type cache.");
            }
            finally
            {
                lock (Lock)
                {
                    // The timer is rearmed as a one-shot again; after CleanupTimer it is null and
                    // nothing is scheduled.
                    m_metadataUpdateTimer?.Change(timerRepeat, Timeout.Infinite);
                }
            }
            m_log.LogContextualTrace(Log.InOut.Exit);
        }

        /// <summary>
        /// Returns the live session and refreshes the root's names. On failure it closes and resets
        /// the session manager, shows a short error on the root, raises ClientInterfaceStatusEvent
        /// and throws BadNotConnected. Callers must be ready for that exception.
        /// </summary>
        private ISession GetClientInterfaceSession(bool allowCreateSession = false)
        {
            if (!allowCreateSession && !m_typeCacheInitialized)
            {
                m_log.Do.LogTrace("Server not connected or not finished to load the type cache");
                throw new ServiceResultException(StatusCodes.BadNotConnected, "Server not connected or not finished to load the type cache.");
            }

            try
            {
                // get the active session.
                ISession session = ClientInterfaceSessionManager.GetSession();

                // update root node properties.
                lock (Lock)
                {
                    // Each successful call resets the root's names and sends a model-change event,
                    // clearing any earlier status text.
                    m_root.BrowseName = GenerateBrowseName();
                    m_root.DisplayName = m_root.BrowseName.Name;
                    m_root.ClearChangeMasks(SystemContext, false);
                    Server.SendObjectsFolderModelChangeEvent(ModelChangeStructureVerbMask.ReferenceAdded);
                }

                return session;
            }
            catch (Exception e)
            {
                m_log.Do.LogTrace("Failed to get session between Client Interface '" + m_settings.Name + "' and the server. " + e.Message);

                // close session.
                if (ClientInterfaceSessionManager?.Session != null)
                {
                    ClientInterfaceSessionManager.CloseSession();
                }

                // Reset lets the session manager build a new session on the next call.
                ClientInterfaceSessionManager.Reset();

                // update root node properties.
                lock (Lock)
                {
                    string statusMessage = e.InnerException?.Message ?? e.Message;
                    int fullMessageLength = statusMessage.Length;
                    // The error is cut to 30 characters. A 45-character message shows its first 30
                    // characters followed by "...", as in "Line1 Status: (first 30 chars...)".
                    string errorDescription = statusMessage.Substring(0, Math.Min(fullMessageLength, 30));
                    if (fullMessageLength > 30)
                    {
                        errorDescription += "...";
                    }

                    string displayName = GenerateBrowseName().Name + " Status: (" + errorDescription + ")";
                    // The display name and the model-change event are updated only when the text
                    // actually changes, so repeated identical failures do not flood clients.
                    if (!displayName.Equals(m_root.DisplayName.Text, StringComparison.Ordinal))
                    {
                        m_root.DisplayName = displayName;
                        m_root.ClearChangeMasks(SystemContext, false);
                        Server.SendObjectsFolderModelChangeEvent(ModelChangeStructureVerbMask.ReferenceAdded);
                    }
                }

                if (ClientInterfaceStatusEvent != null)
                {
                    ClientInterfaceStatusEvent(
                        this,
                        new ClientInterfaceStatusEventArgs()
                        {
                            Type = StatusType.SessionFailed,
                            EndpointUrl = m_endpoint.EndpointUrl,
                            Description = e.Message,
                            StatusCode = e.InnerException is ServiceResultException inner ? inner.Result.Code : ClientInterfaceStatusEventArgs.StatusCodeNotAvailable,
                            ConnectionName = m_settings.Name
                        });
                }
                throw new ServiceResultException(StatusCodes.BadNotConnected, "Server not connected.");
            }
        }

        /// <summary>
        /// Maps the request type to a permission type and asks CheckUserPermissions. Request types
        /// not listed, and a null delegate, grant access. An exception from the delegate denies
        /// access.
        /// </summary>
        private bool CheckUserIdentityPermissions(OperationContext context)
        {
            bool permissionGranted = true;
            if (CheckUserPermissions != null)
            {
                try
                {
                    switch (context.RequestType)
                    {
                        case RequestType.Read:
                        case RequestType.CreateMonitoredItems:
                        case RequestType.CreateSubscription:
                            permissionGranted = CheckUserPermissions(context.UserIdentity, PermissionType.Read);
                            break;

                        case RequestType.Write:
                        case RequestType.Call:
                            permissionGranted = CheckUserPermissions(context.UserIdentity, PermissionType.Write);
                            break;

                        case RequestType.Browse:
                        case RequestType.BrowseNext:
                            permissionGranted = CheckUserPermissions(context.UserIdentity, PermissionType.Browse);
                            break;

                        // Skip any permission check since no permissions are assocaited with the history read and
                        // history update service sets.
                        // The assumption is that the underlying server will handle any permission checks from the client.
                        case RequestType.HistoryRead:
                        case RequestType.HistoryUpdate:
                            permissionGranted = true;
                            break;
                    }
                }
                catch (Exception e)
                {
                    // An exception from the delegate is treated as a denial.
                    m_log.Do.LogError(e, "Unexpected error while checking user permissions");
                    permissionGranted = false;
                }
            }

            if (!permissionGranted)
            {
                m_log.Do.LogTrace($"User does not have the requested operation permission. User: {context.UserIdentity.DisplayName}, Permission: {context.RequestType}");
            }
            return permissionGranted;
        }

        /// <summary>
        /// Claims the unprocessed requests whose node this manager handles, marks them processed
        /// and presets their error to BadNodeIdUnknown. Each handle's Index is set to the request
        /// position. Returns false with a null list when nothing is claimed.
        /// </summary>
        public bool GetNodesToProcessInThisNodeManager(
            OperationContext context,
            IList<MonitoredItemCreateRequest> itemsToCreate,
            IList<ServiceResult> errors,
            out List<NodeHandle> nodesToProcess)
        {
            nodesToProcess = null;
            ServerSystemContext systemContext = SystemContext.Copy(context);

            IDictionary<NodeId, NodeState> cache = new NodeIdDictionary<NodeState>();

            // build list of items to create.
            List<NodeHandle> nodesToProcessToCheck = new List<NodeHandle>();
            for (int ii = 0; ii < itemsToCreate.Count; ii++)
            {
                MonitoredItemCreateRequest itemToCreate = itemsToCreate[ii];

                // skip items that have already been processed.
                if (itemToCreate.Processed)
                {
                    continue;
                }

                ReadValueId itemToMonitor = itemToCreate.ItemToMonitor;

                //get monitoring node manager.
                NodeHandle monitoringHandle = GetManagerHandle(systemContext, itemToMonitor.NodeId, cache);

                // not applicable to this handle
                if (monitoringHandle == null)
                {
                    continue;
                }

                // mark item as processed.
                itemToCreate.Processed = true;
                // The preset error stays unless CreateLocalMonitoredItems later creates the item,
                // so a request whose downstream item is never found reports BadNodeIdUnknown.
                errors[ii] = StatusCodes.BadNodeIdUnknown;
                monitoringHandle.Index = ii;
                nodesToProcessToCheck.Add(monitoringHandle);
            }
            if (nodesToProcessToCheck.Count == 0)
            {
                return false;
            }
            nodesToProcess = nodesToProcessToCheck;
            return true;
        }

        /// <summary>
        /// Builds one client-side item per handle with the remote node id, the requested mode,
        /// sampling interval, attribute, index range and queue settings. Each item gets a new
        /// global id, stored by request position.
        /// </summary>
        internal List<Opc.Ua.Client.MonitoredItem> BuildCreateMonitoredItemsRequestsForServer(IList<NodeHandle> nodesToProcess,
            IList<MonitoredItemCreateRequest> itemsToCreate, bool createDurable, ref long globalIdCounter, out Dictionary<int, uint> itemsToCreateIndexUniqueIds)
        {
            itemsToCreateIndexUniqueIds = new Dictionary<int, uint>();

            List<Opc.Ua.Client.MonitoredItem> monitoredItemsToCreate = new List<Opc.Ua.Client.MonitoredItem>();
            for (int i = 0; i < nodesToProcess.Count; i++)
            {
                int itemIndex = nodesToProcess[i].Index;
                MonitoredItemCreateRequest itemToCreate = itemsToCreate[itemIndex];
                // Increments the shared counter atomically and returns the new value; a counter at
                // 41 yields 42 for this item.
                uint globalId = Utils.IncrementIdentifier(ref globalIdCounter);
                itemsToCreateIndexUniqueIds.Add(itemIndex, globalId);

                // The constructor argument is the client handle, so the downstream item carries
                // the same global id as its future local item.
                Opc.Ua.Client.MonitoredItem monitoredItemToCreate = new Opc.Ua.Client.MonitoredItem(globalId);
                monitoredItemToCreate.StartNodeId = m_mapper!.ToRemoteId(itemToCreate.ItemToMonitor.NodeId);
                monitoredItemToCreate.MonitoringMode = itemToCreate.MonitoringMode;
                // The requested interval is truncated to whole milliseconds, so 250.7 becomes 250.
                monitoredItemToCreate.SamplingInterval = (int)itemToCreate.RequestedParameters.SamplingInterval;
                monitoredItemToCreate.AttributeId = itemToCreate.ItemToMonitor.AttributeId;
                SetQueueSizeAndDiscardPolicy(createDurable, itemToCreate.RequestedParameters, out uint queueSize, out bool discardOldest);

                if (itemToCreate.ItemToMonitor.ParsedIndexRange != NumericRange.Empty)
                {
                    if (itemToCreate.ItemToMonitor.ParsedIndexRange.Dimensions > 1)
                    {
                        // A multi-dimensional range is rebuilt from its sub-ranges joined by
                        // commas, such as "1:2,0:3".
                        monitoredItemToCreate.IndexRange = String.Join(",", itemToCreate.ItemToMonitor.ParsedIndexRange.SubRanges);
                    }
                    else
                    {
                        monitoredItemToCreate.IndexRange = itemToCreate.ItemToMonitor.ParsedIndexRange.ToString();
                    }
                }

                monitoredItemToCreate.QueueSize = queueSize;
                monitoredItemToCreate.DiscardOldest = discardOldest;
                // The Handle is the create request for now, so CreateLocalMonitoredItems can find
                // this item by the requested node id before replacing it with the local item.
                monitoredItemToCreate.Handle = itemToCreate;
                monitoredItemsToCreate.Add(monitoredItemToCreate);
            }

            return monitoredItemsToCreate;
        }

        /// <summary>
        /// With passthrough, the requested queue size is capped by MaxQueueSize for normal items or
        /// MaxDurableQueueSize for durable ones, and the requested discard policy is used. A
        /// request of 5000 with a MaxQueueSize of 1000 gets 1000. Without passthrough, the
        /// configured queue size and policy apply.
        /// </summary>
        public void SetQueueSizeAndDiscardPolicy(bool isDurable, MonitoringParameters requestedParameters, out uint queueSize, out bool discardPolicy)
        {
            if (m_settings.PassthroughEnabled)
            {
                queueSize = requestedParameters.QueueSize;
                if ((queueSize > MaxQueueSize) && !isDurable)
                {
                    queueSize = MaxQueueSize;
                }
                if ((queueSize > MaxDurableQueueSize) && isDurable)
                {
                    queueSize = MaxDurableQueueSize;
                }
                discardPolicy = requestedParameters.DiscardOldest;
                return;
            }

            queueSize = (uint)m_settings.MonitoredItemNotificationQueueSize;
            discardPolicy = m_settings.DiscardOldest;
        }

        internal void CreateLocalMonitoredItems(
            OperationContext context,
            IList<Subscription> subs,
            uint northboundSubscriptionId,
            IList<MonitoredItemCreateRequest> itemsToCreate,
            IList<NodeHandle> nodesToProcess,
            bool createDurable,
            IList<ServiceResult> errors,
            IList<MonitoringFilterResult> filterErrors,
            IList<IMonitoredItem> localMonitoredItems,
            double publishingInterval,
            TimestampsToReturn timestampsToReturn,
            Dictionary<int, uint> indexesToGlobalIds)
        {
            // For each claimed node, finds its downstream item, maps it to a local node, creates
            // the local monitored item and links the two through Handle. Downstream items that
            // cannot be paired are marked for removal. The initial values are then read, and
            // pending removals are applied, dropping subscriptions left empty.
            m_log.LogContextualTrace(Log.InOut.Enter);
            ServerSystemContext systemContext = SystemContext.Copy(context);

            foreach (var nodeToProcess in nodesToProcess)
            {
                // Matches by the node id held in the create request. The first downstream item
                // whose request names this node is taken.
                Opc.Ua.Client.MonitoredItem downstreamMonitoredItem = subs.SelectMany(sub => sub.MonitoredItems)
                    .FirstOrDefault(monitoredItem =>
                        monitoredItem.Handle is MonitoredItemCreateRequest
                        && (monitoredItem.Handle as MonitoredItemCreateRequest).ItemToMonitor.NodeId == nodeToProcess.NodeId);
                if (downstreamMonitoredItem == null)
                {
                    m_log.Do.LogError($"Local MonitoredItem creation failed. Could not find the downstream monitored item for requested node Id: '{nodeToProcess.NodeId}'. ");
                    continue;
                }

                NodeState localNode = MapRemoteMonitoredItemToLocalObject(downstreamMonitoredItem, nodeToProcess);
                if (localNode == null)
                {
                    m_log.Do.LogError($"Local MonitoredItem creation failed. Could not map the downstream monitored item " +
                        $"for requested node Id: '{nodeToProcess.NodeId}' to a local object. Flagging downstream item for deletion.");
                    // Marking the item for removal here is applied in the final loop over subs.
                    downstreamMonitoredItem.Subscription.RemoveItem(downstreamMonitoredItem);
                    continue;
                }

                // update result.
                MonitoringFilterResult filterResult = null;
                IMonitoredItem monitoredItem = null;
                lock (Lock)
                {
                    MonitoredItemCreateRequest itemToCreate = itemsToCreate[nodeToProcess.Index];
                    errors[nodeToProcess.Index] = CreateMonitoredItem(
                        systemContext,
                        nodeToProcess,
                        northboundSubscriptionId,
                        publishingInterval,
                        context.DiagnosticsMask,
                        timestampsToReturn,
                        itemToCreate,
                        createDurable,
                        indexesToGlobalIds[nodeToProcess.Index],
                        out filterResult,
                        out monitoredItem);
                }
                // A refused local item keeps its error, and its downstream item is flagged for
                // deletion like one that could not be mapped.
                if (monitoredItem == null)
                {
                    // A refused local item keeps its error, and its downstream twin is removed
                    // like one that could not be mapped.
                    downstreamMonitoredItem.Subscription.RemoveItem(downstreamMonitoredItem);
                    continue;
                }
                // set monitoring filter result in southbound service.
                filterErrors[nodeToProcess.Index] = filterResult;
                localMonitoredItems[nodeToProcess.Index] = monitoredItem;
                // set the handle.
                downstreamMonitoredItem.Handle = monitoredItem;

                // A downstream item already in error hands that error to the local item as its
                // sampling error.
                if (ServiceResult.IsBad(downstreamMonitoredItem.Status.Error))
                {
                    ((MonitoredItem)monitoredItem).SetSamplingError(downstreamMonitoredItem.Status.Error);
                }
            }

            // read the initial values for all local items.
            ReadInitialValues(systemContext, nodesToProcess, localMonitoredItems);

            foreach (var sub in subs)
            {
                // The only changes pending here are removals marked above, so applying them
                // deletes the unpaired downstream items.
                if (sub.ChangesPending)
                {
                    m_log.Do.LogError("Deleting downstream monitored items where creation of the corresponding local item failed.");
                    sub.ApplyChanges();
                    if (sub.MonitoredItemCount == 0)
                    {
                        ClientInterfaceSessionManager.RemoveSubscription(sub);
                    }
                }
            }
            m_log.LogContextualTrace(Log.InOut.Exit);
        }

        private NodeState MapRemoteMonitoredItemToLocalObject(Opc.Ua.Client.MonitoredItem downstreamMonitoredItem,
            NodeHandle nodeToProcess)
        {
            // Only Variable is handled. Any other node class is logged, its downstream item is
            // marked for removal and null is returned.
            NodeState nodeState = null;
            // Only Variable is handled here. Any other node class is logged, its downstream item
            // is flagged for deletion and null is returned.
            if (downstreamMonitoredItem.NodeClass == NodeClass.Variable)
            {
                nodeState = new BaseDataVariableState(null);
                var localNodeState = nodeState as BaseDataVariableState;
                localNodeState.DataType = m_mapper!.ToLocalId(downstreamMonitoredItem.AttributeId);
            }
            else
            {
                m_log.Do.LogError($"Unsupported NodeClass '{downstreamMonitoredItem.NodeClass}' received from downstream monitored item. " +
                    $"Failed to create local monitored item. Flagging downstream item corresponding to local node id '{nodeToProcess.NodeId}' for deletion");
                downstreamMonitoredItem.Subscription.RemoveItem(downstreamMonitoredItem);
                return null;
            }
            // The node keeps the local id and holds the downstream item as its Handle.
            nodeState.NodeId = nodeToProcess.NodeId;
            nodeState.Handle = downstreamMonitoredItem;
            nodeState.OnCreateBrowser = OnCreateBrowser;
            // Storing the node in the handle lets CreateMonitoredItem check attributes and
            // register the monitored node against it.
            nodeToProcess.Node = nodeState;
            return nodeState;
        }

        /// <summary>
        /// Creates a new monitored item.
        /// </summary>
        protected ServiceResult CreateMonitoredItem(
            ServerSystemContext context,
            NodeHandle handle,
            uint subscriptionId,
            double publishingInterval,
            DiagnosticsMasks diagnosticsMasks,
            TimestampsToReturn timestampsToReturn,
            MonitoredItemCreateRequest itemToCreate,
            bool createDurable,
            uint globalId,
            out MonitoringFilterResult filterResult,
            out IMonitoredItem monitoredItem)
        {
            filterResult = null;
            monitoredItem = null;
            MonitoringParameters parameters = itemToCreate.RequestedParameters;
            // The attribute must exist for the node class; a placeholder Variable accepts Value
            // but, for example, not EventNotifier.
            if (!Attributes.IsValid(handle.Node.NodeClass, itemToCreate.ItemToMonitor.AttributeId))
            {
                return StatusCodes.BadAttributeIdInvalid;
            }

            MonitoredNode2 source = null;

            // All local items on the same node share one MonitoredNode2, created on first use and
            // added to the component cache.
            if (!MonitoredNodes.TryGetValue(handle.Node.NodeId, out source))
            {
                NodeState node = AddNodeToComponentCache(context, handle, handle.Node);
                MonitoredNodes[handle.Node.NodeId] = source = new MonitoredNode2(this, node);
            }

            // The handle is switched to the cached node so later reads use the shared instance.
            handle.Node = source.Node;
            handle.MonitoredNode = source;

            uint id = globalId;
            // Sampling interval 0 is passed to filter validation and the item, since values arrive
            // through the downstream item.
            double samplingInterval = 0;
            SetQueueSizeAndDiscardPolicy(createDurable, itemToCreate.RequestedParameters, out uint queueSize, out bool discardOldest);
            Range euRange = null;
            MonitoringFilter filterToUse = null;
            // Validates the requested filter for the attribute and queue size, returning the
            // filter to use, the engineering-unit range for deadband and a filter result for the
            // client.
            ServiceResult error = ValidateMonitoringFilter(context, handle, itemToCreate.ItemToMonitor.AttributeId, samplingInterval, queueSize, parameters.Filter, out filterToUse, out euRange, out filterResult);
            if (ServiceResult.IsBad(error))
            {
                return error;
            }

            // create the monitored item.
            MonitoredItem datachangeItem = new MonitoredItem(
                Server,
                this,
                handle,
                subscriptionId,
                id,
                itemToCreate.ItemToMonitor,
                diagnosticsMasks,
                timestampsToReturn,
                itemToCreate.MonitoringMode,
                itemToCreate.RequestedParameters.ClientHandle,
                filterToUse,
                filterToUse,
                euRange,
                samplingInterval,
                queueSize,
                discardOldest,
                0,
                createDurable);

            // The initial value comes from the local node, which ReadInitialValues updates from
            // the remote read.
            error = ReadInitialValue(context, handle, datachangeItem);
            // only return bad status codes. node level errors (e.g. StatusCodes.BadUserAccessDenied) will
            // result in a bad datavalue for initial read values.
            if (ServiceResult.IsBad(error))
            {
                // Only attribute and encoding errors reject the item. Other bad results, such as
                // access denied, are reported as a bad initial value while creation succeeds.
                if (error.StatusCode == StatusCodes.BadAttributeIdInvalid ||
                        error.StatusCode == StatusCodes.BadDataEncodingInvalid ||
                        error.StatusCode == StatusCodes.BadDataEncodingUnsupported)
                {
                    return error;
                }

                error = StatusCodes.Good;
            }

            monitoredItem = datachangeItem;
            // Adding the item to the monitored node makes changes to that node reach it.
            source.Add(datachangeItem);

            // Notifies the base so any per-item bookkeeping runs after registration.
            OnMonitoredItemCreated(context, handle, datachangeItem);
            return error;
        }
        #endregion
    }
}
