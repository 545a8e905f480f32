// Stand-in for the OPC Foundation UA .NET Standard SDK (Opc.Ua.Client): ISession, Session, Subscription, MonitoredItem. No OPC UA transport: a session reaches only a server started in this process; to any other endpoint, opening one fails with BadNotConnected.
namespace Opc.Ua.Client
{
    using Opc.Ua.Server;
    using ServerSession = Opc.Ua.Server.Session;

    public delegate void FastDataChangeNotificationEventHandler(Subscription subscription, DataChangeNotification notification, IList<string> stringTable);

    public delegate void FastEventNotificationEventHandler(Subscription subscription, EventNotificationList notification, IList<string> stringTable);

    public delegate void KeepAliveEventHandler(ISession session, KeepAliveEventArgs e);

    public partial class KeepAliveEventArgs : EventArgs
    {
        public KeepAliveEventArgs(ServiceResult status, DateTime currentTime)
        {
            Status = status;
            CurrentTime = currentTime;
        }

        public ServiceResult Status { get; }
        public DateTime CurrentTime { get; }
        public bool CancelKeepAlive { get; set; }
    }

    public partial interface ISession : IDisposable
    {
        string SessionName { get; }
        ConfiguredEndpoint ConfiguredEndpoint { get; }
        bool Connected { get; }
        NamespaceTable NamespaceUris { get; }
        IEnumerable<Subscription> Subscriptions { get; }
        event KeepAliveEventHandler KeepAlive;
        bool AddSubscription(Subscription subscription);
        bool RemoveSubscription(Subscription subscription);
        Task<bool> RemoveSubscriptionAsync(Subscription subscription, CancellationToken ct = default);
        StatusCode Close();
        void FetchNamespaceTables();
        Node ReadNode(NodeId nodeId);
        void ReadValues(IList<NodeId> nodeIds, out DataValueCollection values, out IList<ServiceResult> errors);
        ResponseHeader Read(RequestHeader requestHeader, double maxAge, TimestampsToReturn timestampsToReturn,
            ReadValueIdCollection nodesToRead, out DataValueCollection results, out DiagnosticInfoCollection diagnosticInfos);
        ResponseHeader Write(RequestHeader requestHeader, WriteValueCollection nodesToWrite,
            out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos);
        ResponseHeader Call(RequestHeader requestHeader, CallMethodRequestCollection methodsToCall,
            out CallMethodResultCollection results, out DiagnosticInfoCollection diagnosticInfos);
        ResponseHeader Browse(RequestHeader requestHeader, ViewDescription view, uint requestedMaxReferencesPerNode,
            BrowseDescriptionCollection nodesToBrowse, out BrowseResultCollection results, out DiagnosticInfoCollection diagnosticInfos);
        ResponseHeader BrowseNext(RequestHeader requestHeader, bool releaseContinuationPoints, ByteStringCollection continuationPoints,
            out BrowseResultCollection results, out DiagnosticInfoCollection diagnosticInfos);
    }

    /// <summary>
    /// A session on a server started in this process whose base addresses have the endpoint's port and host; with no
    /// such server, Create fails with BadNotConnected (there is no OPC UA transport here). Its calls go straight to
    /// that server's session manager and master node manager, with no serialization.
    /// </summary>
    public partial class Session : ISession
    {
        private const int KeepAliveInterval = 5000;
        private readonly List<Subscription> m_subscriptions = new();
        private readonly Timer m_keepAliveTimer;
        private NamespaceTable m_namespaceUris;
        private bool m_closed;

        private Session(ServerInternalData server, ServerSession session, ConfiguredEndpoint endpoint, string sessionName)
        {
            Server = server;
            ServerSession = session;
            ConfiguredEndpoint = endpoint;
            SessionName = sessionName;
            FetchNamespaceTables();
            m_keepAliveTimer = new Timer(_ => KeepAlive?.Invoke(this, new KeepAliveEventArgs(
                Server.IsRunning ? ServiceResult.Good : new ServiceResult(StatusCodes.BadServerHalted), DateTime.UtcNow)), null, KeepAliveInterval, KeepAliveInterval);
        }

        /// <summary>Creates the session and activates it with the identity's token; an ImpersonateUser handler's exception fails it.</summary>
        public static Task<ISession> Create(ApplicationConfiguration configuration, ConfiguredEndpoint endpoint,
            bool updateBeforeConnect, string sessionName, uint sessionTimeout, IUserIdentity identity,
            IList<string> preferredLocales, CancellationToken ct = default)
        {
            // updateBeforeConnect, sessionTimeout, preferredLocales and ct are not used. The SDK
            // sends the requested timeout and locales to the server; here neither reaches the
            // server's session manager.
            ServerInternalData server = StandardServer.Find(endpoint?.EndpointUrl);
            if (server == null)
            {
                return Task.FromException<ISession>(new ServiceResultException(StatusCodes.BadNotConnected,
                    $"Could not connect to {endpoint?.EndpointUrl}: no server in this process has that endpoint, and there is no OPC UA transport in this build."));
            }

            var manager = (SessionManager)server.SessionManager;
            ServerSession session = manager.CreateSession(new ApplicationDescription { ApplicationUri = configuration?.ApplicationUri, ApplicationType = ApplicationType.Client });
            try
            {
                manager.ActivateSession(session, identity?.GetIdentityToken());
            }
            catch (Exception e)
            {
                manager.CloseSession(session);
                return Task.FromException<ISession>(e);
            }
            return Task.FromResult<ISession>(new Session(server, session, endpoint, sessionName));
        }

        internal ServerInternalData Server { get; }
        internal ServerSession ServerSession { get; }

        public string SessionName { get; }
        public ConfiguredEndpoint ConfiguredEndpoint { get; }
        public bool Connected => !m_closed && Server.IsRunning;
        public NamespaceTable NamespaceUris => m_namespaceUris;
        public event KeepAliveEventHandler KeepAlive;

        public IEnumerable<Subscription> Subscriptions
        {
            get { lock (m_subscriptions) return m_subscriptions.ToArray(); }
        }

        public bool AddSubscription(Subscription subscription)
        {
            lock (m_subscriptions)
            {
                if (m_subscriptions.Contains(subscription)) return false;
                m_subscriptions.Add(subscription);
            }
            subscription.Session = this;
            return true;
        }

        public bool RemoveSubscription(Subscription subscription)
        {
            if (subscription.Created) subscription.Delete(true);
            lock (m_subscriptions) return m_subscriptions.Remove(subscription);
        }

        public Task<bool> RemoveSubscriptionAsync(Subscription subscription, CancellationToken ct = default) => Task.FromResult(RemoveSubscription(subscription));

        /// <summary>Deletes the subscriptions and closes the session on its server.</summary>
        public StatusCode Close()
        {
            m_keepAliveTimer.Dispose();
            foreach (Subscription subscription in Subscriptions) subscription.Delete(true);
            if (Connected) ((SessionManager)Server.SessionManager).CloseSession(ServerSession);
            m_closed = true;
            // Returns Good in every case, even when the server has stopped and no CloseSession is
            // made; the SDK returns the status of its close request.
            return StatusCodes.Good;
        }

        public void Dispose() => Close();

        public void FetchNamespaceTables() => m_namespaceUris = new NamespaceTable(Server.NamespaceUris.ToArray());

        /// <summary>All attributes of the node in one Read; those its class lacks stay unset.</summary>
        public Node ReadNode(NodeId nodeId)
        {
            var nodesToRead = new ReadValueIdCollection(Enumerable.Range(1, (int)Attributes.UserExecutable).Select(a => new ReadValueId { NodeId = nodeId, AttributeId = (uint)a }));
            Read(null, 0, TimestampsToReturn.Neither, nodesToRead, out DataValueCollection values, out _);
            T Get<T>(uint attributeId) => values[(int)attributeId - 1].Value is T value ? value : default;
            if (StatusCode.IsBad(values[(int)Attributes.NodeClass - 1].StatusCode)) throw new ServiceResultException(values[(int)Attributes.NodeClass - 1].StatusCode);
            // One Node type carries every attribute here, whereas the SDK's ReadNode returns a
            // class-specific subtype such as VariableNode or ObjectNode.
            return new Node
            {
                NodeId = nodeId, NodeClass = (NodeClass)Get<int>(Attributes.NodeClass), BrowseName = Get<QualifiedName>(Attributes.BrowseName),
                DisplayName = Get<LocalizedText>(Attributes.DisplayName), Description = Get<LocalizedText>(Attributes.Description),
                WriteMask = (AttributeWriteMask)Get<uint>(Attributes.WriteMask), UserWriteMask = (AttributeWriteMask)Get<uint>(Attributes.UserWriteMask),
                IsAbstract = Get<bool>(Attributes.IsAbstract), Symmetric = Get<bool>(Attributes.Symmetric), InverseName = Get<LocalizedText>(Attributes.InverseName),
                ContainsNoLoops = Get<bool>(Attributes.ContainsNoLoops), EventNotifier = Get<byte>(Attributes.EventNotifier), Value = Get<object>(Attributes.Value),
                DataType = Get<NodeId>(Attributes.DataType), ValueRank = Get<int>(Attributes.ValueRank), ArrayDimensions = Get<uint[]>(Attributes.ArrayDimensions),
                AccessLevel = Get<byte>(Attributes.AccessLevel), UserAccessLevel = Get<byte>(Attributes.UserAccessLevel),
                MinimumSamplingInterval = Get<double>(Attributes.MinimumSamplingInterval), Historizing = Get<bool>(Attributes.Historizing),
                Executable = Get<bool>(Attributes.Executable), UserExecutable = Get<bool>(Attributes.UserExecutable),
            };
        }

        public void ReadValues(IList<NodeId> nodeIds, out DataValueCollection values, out IList<ServiceResult> errors)
        {
            Read(null, 0, TimestampsToReturn.Both, new ReadValueIdCollection(nodeIds.Select(id => new ReadValueId { NodeId = id })), out values, out _);
            errors = values.Select(v => StatusCode.IsBad(v.StatusCode) ? new ServiceResult(v.StatusCode) : ServiceResult.Good).ToList();
        }

        public ResponseHeader Read(RequestHeader requestHeader, double maxAge, TimestampsToReturn timestampsToReturn,
            ReadValueIdCollection nodesToRead, out DataValueCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            Server.NodeManager.Read(Context(requestHeader, RequestType.Read), maxAge, timestampsToReturn, nodesToRead, out results, out diagnosticInfos);
            // The returned header is always empty, with no timestamp or service result, unlike a
            // header that a server returns in the SDK; per-node errors come only in results, and a
            // closed session throws BadNotConnected from Context.
            return new ResponseHeader();
        }

        public ResponseHeader Write(RequestHeader requestHeader, WriteValueCollection nodesToWrite,
            out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            Server.NodeManager.Write(Context(requestHeader, RequestType.Write), nodesToWrite, out results, out diagnosticInfos);
            return new ResponseHeader();
        }

        public ResponseHeader Call(RequestHeader requestHeader, CallMethodRequestCollection methodsToCall,
            out CallMethodResultCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            Server.NodeManager.Call(Context(requestHeader, RequestType.Call), methodsToCall, out results, out diagnosticInfos);
            return new ResponseHeader();
        }

        public ResponseHeader Browse(RequestHeader requestHeader, ViewDescription view, uint requestedMaxReferencesPerNode,
            BrowseDescriptionCollection nodesToBrowse, out BrowseResultCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            Server.NodeManager.Browse(Context(requestHeader, RequestType.Browse), view, requestedMaxReferencesPerNode, nodesToBrowse, out results, out diagnosticInfos);
            return new ResponseHeader();
        }

        public ResponseHeader BrowseNext(RequestHeader requestHeader, bool releaseContinuationPoints, ByteStringCollection continuationPoints,
            out BrowseResultCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            Server.NodeManager.BrowseNext(Context(requestHeader, RequestType.BrowseNext), releaseContinuationPoints, continuationPoints, out results, out diagnosticInfos);
            return new ResponseHeader();
        }

        /// <summary>The context of one call on the server, with this session and its identity.</summary>
        internal OperationContext Context(RequestHeader requestHeader, RequestType requestType) =>
            Connected ? new OperationContext(requestHeader, requestType, null, ServerSession) : throw new ServiceResultException(StatusCodes.BadNotConnected);
    }

    public partial class ReverseConnectManager : IDisposable
    {
        private readonly List<Uri> m_endpoints = new List<Uri>();

        /// <summary>
        /// This only records the URL: no listener is opened and no reverse connection is ever
        /// accepted, unlike the SDK's ReverseConnectManager, which listens on its added endpoints
        /// once started.
        /// </summary>
        public void AddEndpoint(Uri endpointUrl)
        {
            lock (m_endpoints)
            {
                m_endpoints.Add(endpointUrl);
            }
        }

        public void Dispose()
        {
            lock (m_endpoints)
            {
                m_endpoints.Clear();
            }
        }
    }

    public partial class MonitoredItemStatus
    {
        public ServiceResult Error { get; internal set; }
        public bool Created { get; internal set; }
    }

    public partial class MonitoredItem
    {
        private int m_samplingInterval = -1;
        private uint m_queueSize;
        private bool m_discardOldest = true;
        private MonitoringFilter m_filter;
        private string m_indexRange;

        public MonitoredItem(uint clientHandle)
        {
            ClientHandle = clientHandle;
        }

        public uint ClientHandle { get; }
        public object Handle { get; set; }
        public NodeId StartNodeId { get; set; }
        public uint AttributeId { get; set; } = 13;
        public NodeClass NodeClass { get; set; } = NodeClass.Variable;
        public MonitoringMode MonitoringMode { get; set; } = MonitoringMode.Reporting;
        public MonitoredItemStatus Status { get; } = new MonitoredItemStatus();
        public Subscription Subscription { get; internal set; }

        // True when a setting changed since the last ApplyChanges.
        internal bool Modified { get; set; } = true;

        // The item on the server, once created there.
        internal IMonitoredItem ServerItem { get; set; }

        internal MonitoringParameters Parameters() => new MonitoringParameters
        {
            ClientHandle = ClientHandle, SamplingInterval = SamplingInterval, QueueSize = QueueSize, DiscardOldest = DiscardOldest,
            Filter = Filter == null ? null : new ExtensionObject(Filter),
        };

        public int SamplingInterval { get => m_samplingInterval; set { m_samplingInterval = value; Modified = true; } }
        public uint QueueSize { get => m_queueSize; set { m_queueSize = value; Modified = true; } }
        public bool DiscardOldest { get => m_discardOldest; set { m_discardOldest = value; Modified = true; } }
        public MonitoringFilter Filter { get => m_filter; set { m_filter = value; Modified = true; } }
        public string IndexRange { get => m_indexRange; set { m_indexRange = value; Modified = true; } }
    }

    /// <summary>
    /// A subscription on its session's server. Items added or removed are only marked; ApplyChanges creates, modifies
    /// and deletes them there. Every PublishingInterval the values queued on the server's items go to FastDataChangeCallback.
    /// </summary>
    public partial class Subscription
    {
        private readonly List<MonitoredItem> m_items = new List<MonitoredItem>();
        private readonly List<MonitoredItem> m_deleted = new List<MonitoredItem>();
        private Timer m_publishTimer;

        public ISession Session { get; set; }
        public uint Id { get; private set; }
        public bool Created => Id != 0;
        public int PublishingInterval { get; set; }
        public uint KeepAliveCount { get; set; }
        public uint LifetimeCount { get; set; }
        public uint MaxNotificationsPerPublish { get; set; }
        public byte Priority { get; set; }
        public bool PublishingEnabled { get; set; }
        public TimestampsToReturn TimestampsToReturn { get; set; }
        public bool DisableMonitoredItemCache { get; set; }
        public bool RepublishAfterTransfer { get; set; }
        public FastDataChangeNotificationEventHandler FastDataChangeCallback { get; set; }
        /// <summary>
        /// Never invoked in this stub, so event notifications are not delivered; the SDK passes
        /// them to this callback.
        /// </summary>
        public FastEventNotificationEventHandler FastEventCallback { get; set; }

        public IEnumerable<MonitoredItem> MonitoredItems
        {
            get { lock (m_items) { return m_items.ToArray(); } }
        }

        public uint MonitoredItemCount
        {
            get { lock (m_items) { return (uint)m_items.Count; } }
        }

        public bool ChangesPending
        {
            get { lock (m_items) { return m_deleted.Count > 0 || m_items.Any(i => i.Modified); } }
        }

        private Session Owner => Session as Session;

        public void Create()
        {
            if (Owner?.Connected != true)
            {
                throw new ServiceResultException(StatusCodes.BadNotConnected, "The subscription's session is not connected.");
            }

            Id = ((SubscriptionManager)Owner.Server.SubscriptionManager).CreateSubscription(Owner.ServerSession).Id;
            // Only PublishingInterval is used here. KeepAliveCount, LifetimeCount,
            // MaxNotificationsPerPublish, Priority and PublishingEnabled do not reach the server
            // as they do in the SDK, and the timer publishes even when PublishingEnabled is false.
            // An interval of 0 gives a 1 ms period.
            m_publishTimer = new Timer(_ => Publish(), null, PublishingInterval, Math.Max(PublishingInterval, 1));
        }

        /// <summary>Deletes the items and the subscription on the server, when it still runs.</summary>
        public void Delete(bool silent)
        {
            lock (m_items)
            {
                m_publishTimer?.Dispose();
                m_publishTimer = null;
                List<IMonitoredItem> serverItems = m_items.Concat(m_deleted).Select(i => i.ServerItem).Where(i => i != null).ToList();
                if (Created && Owner?.Connected == true)
                {
                    Owner.Server.NodeManager.DeleteMonitoredItems(Owner.Context(null, RequestType.DeleteMonitoredItems), Id, serverItems, new List<ServiceResult>());
                    ((SubscriptionManager)Owner.Server.SubscriptionManager).DeleteSubscription(Id);
                }
                Id = 0;
                m_deleted.Clear();
                foreach (MonitoredItem item in m_items)
                {
                    item.Status.Created = false;
                    item.ServerItem = null;
                    item.Modified = true;
                }
            }
        }

        public void AddItem(MonitoredItem monitoredItem)
        {
            lock (m_items)
            {
                if (!m_items.Contains(monitoredItem))
                {
                    m_items.Add(monitoredItem);
                    m_deleted.Remove(monitoredItem);
                    monitoredItem.Subscription = this;
                    monitoredItem.Modified = true;
                }
            }
        }

        public void RemoveItem(MonitoredItem monitoredItem)
        {
            lock (m_items)
            {
                if (m_items.Remove(monitoredItem))
                {
                    m_deleted.Add(monitoredItem);
                }
            }
        }

        public MonitoredItem FindItemByClientHandle(uint clientHandle)
        {
            lock (m_items)
            {
                return m_items.FirstOrDefault(i => i.ClientHandle == clientHandle);
            }
        }

        /// <summary>Deletes the removed items, creates the new ones and modifies the changed ones on the server.</summary>
        public void ApplyChanges()
        {
            CheckCreated();
            lock (m_items)
            {
                MasterNodeManager master = Owner.Server.NodeManager;
                List<MonitoredItem> deleted = m_deleted.Where(i => i.ServerItem != null).ToList();
                if (deleted.Count > 0)
                {
                    master.DeleteMonitoredItems(Owner.Context(null, RequestType.DeleteMonitoredItems), Id, deleted.Select(i => i.ServerItem).ToList(), new List<ServiceResult>());
                }

                foreach (MonitoredItem item in m_deleted)
                {
                    item.Status.Created = false;
                    item.ServerItem = null;
                    item.Subscription = null;
                }

                m_deleted.Clear();
                List<MonitoredItem> created = m_items.Where(i => i.Modified && i.ServerItem == null).ToList();
                List<MonitoredItem> modified = m_items.Where(i => i.Modified && i.ServerItem != null).ToList();
                var errors = new List<ServiceResult>();
                var serverItems = new List<IMonitoredItem>();
                if (created.Count > 0)
                {
                    master.CreateMonitoredItems(Owner.Context(null, RequestType.CreateMonitoredItems), Id, PublishingInterval, TimestampsToReturn,
                        created.Select(i => new MonitoredItemCreateRequest
                        {
                            ItemToMonitor = new ReadValueId { NodeId = i.StartNodeId, AttributeId = i.AttributeId, IndexRange = i.IndexRange },
                            MonitoringMode = i.MonitoringMode,
                            RequestedParameters = i.Parameters(),
                        }).ToList(), errors, new List<MonitoringFilterResult>(), serverItems, false);
                    for (int ii = 0; ii < created.Count; ii++)
                    {
                        created[ii].ServerItem = serverItems[ii];
                    }
                }

                if (modified.Count > 0)
                {
                    var modifyErrors = new List<ServiceResult>();
                    master.ModifyMonitoredItems(Owner.Context(null, RequestType.ModifyMonitoredItems), TimestampsToReturn, modified.Select(i => i.ServerItem).ToList(),
                        modified.Select(i => new MonitoredItemModifyRequest { MonitoredItemId = i.ServerItem.Id, RequestedParameters = i.Parameters() }).ToList(),
                        modifyErrors, new List<MonitoringFilterResult>());
                    errors.AddRange(modifyErrors);
                }

                foreach (var (item, error) in created.Concat(modified).Zip(errors))
                {
                    item.Status.Error = error ?? ServiceResult.Good;
                    item.Status.Created = item.ServerItem != null;
                    item.Modified = !item.Status.Created;
                }
            }
        }

        public List<ServiceResult> SetMonitoringMode(MonitoringMode monitoringMode, IList<MonitoredItem> monitoredItems)
        {
            CheckCreated();
            List<ServiceResult> results = new List<ServiceResult>();
            lock (m_items)
            {
                List<MonitoredItem> known = monitoredItems.Where(i => i.Subscription == this && i.ServerItem != null).ToList();
                var errors = new List<ServiceResult>();
                if (known.Count > 0)
                {
                    Owner.Server.NodeManager.SetMonitoringMode(Owner.Context(null, RequestType.SetMonitoringMode), monitoringMode, known.Select(i => i.ServerItem).ToList(), errors);
                }

                foreach (MonitoredItem item in monitoredItems)
                {
                    int index = known.IndexOf(item);
                    item.Status.Error = index < 0 ? new ServiceResult(StatusCodes.BadMonitoredItemIdInvalid) : errors[index] ?? ServiceResult.Good;
                    if (!ServiceResult.IsBad(item.Status.Error))
                    {
                        item.MonitoringMode = monitoringMode;
                    }

                    results.Add(item.Status.Error);
                }
            }

            return results;
        }

        /// <summary>Hands the values queued on the server's reporting items to FastDataChangeCallback, outside the item lock.</summary>
        private void Publish()
        {
            var notification = new DataChangeNotification();
            lock (m_items)
            {
                if (Owner?.Connected != true)
                {
                    return;
                }

                foreach (MonitoredItem item in m_items)
                {
                    if (item.ServerItem is Opc.Ua.Server.MonitoredItem serverItem && serverItem.MonitoringMode == MonitoringMode.Reporting)
                    {
                        notification.MonitoredItems.AddRange(serverItem.DequeueValues().Select(v => new MonitoredItemNotification { ClientHandle = serverItem.ClientHandle, Value = v }));
                    }
                }
            }

            if (notification.MonitoredItems.Count > 0)
            {
                // The string table is always an empty list here, whereas the SDK passes the string
                // table of the server's notification message.
                FastDataChangeCallback?.Invoke(this, notification, new List<string>());
            }
        }

        private void CheckCreated()
        {
            if (!Created)
            {
                throw new ServiceResultException(StatusCodes.BadSubscriptionIdInvalid, "The subscription has not been created.");
            }
        }
    }
}
