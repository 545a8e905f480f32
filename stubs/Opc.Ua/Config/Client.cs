// Stand-in for the OPC Foundation UA .NET Standard SDK (Opc.Ua.Client): ISession, Session, Subscription, MonitoredItem. No OPC UA transport: opening a session fails with BadNotConnected.
namespace Opc.Ua.Client
{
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

    // Never connected: Create always fails, so no instance exists.
    public partial class Session : ISession
    {
        private Session()
        {
        }

        public static Task<ISession> Create(ApplicationConfiguration configuration, ConfiguredEndpoint endpoint,
            bool updateBeforeConnect, string sessionName, uint sessionTimeout, IUserIdentity identity,
            IList<string> preferredLocales, CancellationToken ct = default) =>
            Task.FromException<ISession>(new ServiceResultException(StatusCodes.BadNotConnected,
                $"Could not connect to {endpoint?.EndpointUrl}: there is no OPC UA transport in this build."));

        private static ServiceResultException NotConnected() => new ServiceResultException(StatusCodes.BadNotConnected);

        public string SessionName => null;
        public ConfiguredEndpoint ConfiguredEndpoint => null;
        public bool Connected => false;
        public NamespaceTable NamespaceUris => throw NotConnected();
        public IEnumerable<Subscription> Subscriptions => Enumerable.Empty<Subscription>();
        public event KeepAliveEventHandler KeepAlive { add { } remove { } }
        public bool AddSubscription(Subscription subscription) => throw NotConnected();
        public bool RemoveSubscription(Subscription subscription) => false;
        public Task<bool> RemoveSubscriptionAsync(Subscription subscription, CancellationToken ct = default) => Task.FromResult(false);
        public StatusCode Close() => StatusCodes.Good;
        public void Dispose() { }
        public void FetchNamespaceTables() => throw NotConnected();
        public Node ReadNode(NodeId nodeId) => throw NotConnected();
        public void ReadValues(IList<NodeId> nodeIds, out DataValueCollection values, out IList<ServiceResult> errors) => throw NotConnected();

        public ResponseHeader Read(RequestHeader requestHeader, double maxAge, TimestampsToReturn timestampsToReturn,
            ReadValueIdCollection nodesToRead, out DataValueCollection results, out DiagnosticInfoCollection diagnosticInfos) => throw NotConnected();

        public ResponseHeader Write(RequestHeader requestHeader, WriteValueCollection nodesToWrite,
            out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos) => throw NotConnected();

        public ResponseHeader Call(RequestHeader requestHeader, CallMethodRequestCollection methodsToCall,
            out CallMethodResultCollection results, out DiagnosticInfoCollection diagnosticInfos) => throw NotConnected();

        public ResponseHeader Browse(RequestHeader requestHeader, ViewDescription view, uint requestedMaxReferencesPerNode,
            BrowseDescriptionCollection nodesToBrowse, out BrowseResultCollection results, out DiagnosticInfoCollection diagnosticInfos) => throw NotConnected();

        public ResponseHeader BrowseNext(RequestHeader requestHeader, bool releaseContinuationPoints, ByteStringCollection continuationPoints,
            out BrowseResultCollection results, out DiagnosticInfoCollection diagnosticInfos) => throw NotConnected();
    }

    public partial class ReverseConnectManager : IDisposable
    {
        private readonly List<Uri> m_endpoints = new List<Uri>();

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

        public int SamplingInterval { get => m_samplingInterval; set { m_samplingInterval = value; Modified = true; } }
        public uint QueueSize { get => m_queueSize; set { m_queueSize = value; Modified = true; } }
        public bool DiscardOldest { get => m_discardOldest; set { m_discardOldest = value; Modified = true; } }
        public MonitoringFilter Filter { get => m_filter; set { m_filter = value; Modified = true; } }
        public string IndexRange { get => m_indexRange; set { m_indexRange = value; Modified = true; } }
    }

    // Items added or removed are only marked; ApplyChanges checks and applies them.
    public partial class Subscription
    {
        private static long s_lastId;
        private readonly List<MonitoredItem> m_items = new List<MonitoredItem>();
        private readonly List<MonitoredItem> m_deleted = new List<MonitoredItem>();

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

        public void Create()
        {
            if (Session?.Connected != true)
            {
                throw new ServiceResultException(StatusCodes.BadNotConnected, "The subscription's session is not connected.");
            }

            Id = (uint)Interlocked.Increment(ref s_lastId);
        }

        public void Delete(bool silent)
        {
            lock (m_items)
            {
                Id = 0;
                m_deleted.Clear();
                foreach (MonitoredItem item in m_items)
                {
                    item.Status.Created = false;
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

        public void ApplyChanges()
        {
            CheckCreated();
            lock (m_items)
            {
                foreach (MonitoredItem item in m_deleted)
                {
                    item.Status.Created = false;
                    item.Subscription = null;
                }

                m_deleted.Clear();
                foreach (MonitoredItem item in m_items.Where(i => i.Modified))
                {
                    item.Status.Error = item.StartNodeId is null ? new ServiceResult(StatusCodes.BadNodeIdInvalid)
                        : item.AttributeId < 1 || item.AttributeId > 27 ? new ServiceResult(StatusCodes.BadAttributeIdInvalid)
                        : ServiceResult.Good;
                    item.Status.Created = !ServiceResult.IsBad(item.Status.Error);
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
                foreach (MonitoredItem item in monitoredItems)
                {
                    bool known = item.Subscription == this && item.Status.Created;
                    item.Status.Error = known ? ServiceResult.Good : new ServiceResult(StatusCodes.BadMonitoredItemIdInvalid);
                    if (known)
                    {
                        item.MonitoringMode = monitoringMode;
                    }

                    results.Add(item.Status.Error);
                }
            }

            return results;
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
