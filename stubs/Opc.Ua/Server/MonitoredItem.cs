// Stand-in for the OPC Foundation UA .NET Standard SDK (Opc.Ua.Server): IMonitoredItem, IEventMonitoredItem, IDataChangeMonitoredItem2, MonitoredItem, MonitoredItemTypeMask. Plain in-process behaviour: notifications are kept in the item's queues.
namespace Opc.Ua.Server
{
    public static partial class MonitoredItemTypeMask
    {
        /// <summary>
        /// The constant values 1, 2 and 4 are the same as in the SDK's MonitoredItemTypeMask.
        /// </summary>
        public const int DataChange = 1;
        public const int Events = 2;
        public const int AllEvents = 4;
    }

    public interface IMonitoredItem
    {
        INodeManager NodeManager { get; }
        object ManagerHandle { get; }
        uint Id { get; }
        uint ClientHandle { get; }
        int MonitoredItemType { get; }
        MonitoringMode MonitoringMode { get; }
        MonitoringMode SetMonitoringMode(MonitoringMode monitoringMode);
    }

    public interface IEventMonitoredItem : IMonitoredItem
    {
        void QueueEvent(EventFieldList fields);
    }

    public interface IDataChangeMonitoredItem2 : IMonitoredItem
    {
        uint AttributeId { get; }
        NumericRange IndexRange { get; }
        QualifiedName DataEncoding { get; }
        void QueueValue(DataValue value, ServiceResult error);
    }

    /// <summary>
    /// A server-side monitored item. Queued values and events stay in QueuedValues/QueuedEvents, at most QueueSize
    /// of each (at least one); when full, DiscardOldest drops the oldest entry, otherwise the newest is replaced.
    /// </summary>
    public partial class MonitoredItem : IEventMonitoredItem, IDataChangeMonitoredItem2
    {
        private readonly object m_lock = new();

        public MonitoredItem(
            IServerInternal server, INodeManager nodeManager, object managerHandle, uint subscriptionId, uint id, ReadValueId itemToMonitor,
            DiagnosticsMasks diagnosticsMasks, TimestampsToReturn timestampsToReturn, MonitoringMode monitoringMode, uint clientHandle,
            MonitoringFilter originalFilter, MonitoringFilter filterToUse, Range range, double samplingInterval, uint queueSize,
            bool discardOldest, double sourceSamplingInterval, bool createDurable = false)
        {
            Server = server;
            NodeManager = nodeManager;
            ManagerHandle = managerHandle;
            SubscriptionId = subscriptionId;
            Id = id;
            NodeId = itemToMonitor.NodeId;
            AttributeId = itemToMonitor.AttributeId;
            IndexRange = itemToMonitor.ParsedIndexRange;
            DataEncoding = itemToMonitor.DataEncoding;
            MonitoringMode = monitoringMode;
            IsDurable = createDurable;
            MonitoredItemType = AttributeId != Attributes.EventNotifier ? MonitoredItemTypeMask.DataChange
                : Equals(NodeId, ObjectIds.Server) ? MonitoredItemTypeMask.Events | MonitoredItemTypeMask.AllEvents : MonitoredItemTypeMask.Events;
            ModifyAttributes(diagnosticsMasks, timestampsToReturn, clientHandle, originalFilter, filterToUse, range, samplingInterval, queueSize, discardOldest);
        }

        public IServerInternal Server { get; }
        public INodeManager NodeManager { get; }
        public object ManagerHandle { get; }
        public uint SubscriptionId { get; }
        public uint Id { get; }
        public NodeId NodeId { get; }
        public uint AttributeId { get; }
        public NumericRange IndexRange { get; }
        public QualifiedName DataEncoding { get; }
        public int MonitoredItemType { get; }
        public bool IsDurable { get; }
        public MonitoringMode MonitoringMode { get; private set; }
        public DiagnosticsMasks DiagnosticsMasks { get; private set; }
        public TimestampsToReturn TimestampsToReturn { get; private set; }
        public uint ClientHandle { get; private set; }
        public MonitoringFilter Filter { get; private set; }
        public MonitoringFilter FilterToUse { get; private set; }
        public Range Range { get; private set; }
        public double SamplingInterval { get; private set; }
        public uint QueueSize { get; private set; }
        public bool DiscardOldest { get; private set; }
        public ServiceResult SamplingError { get; private set; }
        public List<DataValue> QueuedValues { get; } = new();
        public List<EventFieldList> QueuedEvents { get; } = new();

        public ServiceResult ModifyAttributes(
            DiagnosticsMasks diagnosticsMasks, TimestampsToReturn timestampsToReturn, uint clientHandle, MonitoringFilter originalFilter,
            MonitoringFilter filterToUse, Range range, double samplingInterval, uint queueSize, bool discardOldest)
        {
            lock (m_lock)
            {
                DiagnosticsMasks = diagnosticsMasks;
                TimestampsToReturn = timestampsToReturn;
                ClientHandle = clientHandle;
                Filter = originalFilter;
                FilterToUse = filterToUse;
                Range = range;
                SamplingInterval = samplingInterval;
                QueueSize = queueSize;
                DiscardOldest = discardOldest;
            }
            return ServiceResult.Good;
        }

        /// <summary>Returns the previous mode; Disabled empties the queues.</summary>
        public MonitoringMode SetMonitoringMode(MonitoringMode monitoringMode)
        {
            lock (m_lock)
            {
                MonitoringMode previous = MonitoringMode;
                MonitoringMode = monitoringMode;
                if (monitoringMode != MonitoringMode.Disabled) return previous;
                QueuedValues.Clear();
                QueuedEvents.Clear();
                return previous;
            }
        }

        public void SetSamplingError(ServiceResult error)
        {
            lock (m_lock) SamplingError = error;
        }

        /// <summary>Queues the value; a null value becomes one carrying the error's status, a bad error overrides the value's status.</summary>
        public virtual void QueueValue(DataValue value, ServiceResult error)
        {
            lock (m_lock)
            {
                if (MonitoringMode == MonitoringMode.Disabled) return;
                if (value == null) value = new DataValue(error != null ? error.StatusCode : default, DateTime.UtcNow);
                else if (ServiceResult.IsBad(error)) value.StatusCode = error.StatusCode;
                // Filter and FilterToUse are never applied, so every value is queued unless the
                // item is Disabled. The SDK's MonitoredItem drops values that fail a
                // DataChangeFilter's trigger or deadband.
                Enqueue(QueuedValues, value);
            }
        }

        public virtual void QueueEvent(EventFieldList fields)
        {
            lock (m_lock)
            {
                if (MonitoringMode != MonitoringMode.Disabled) Enqueue(QueuedEvents, fields);
            }
        }

        /// <summary>Takes the queued values, for the client subscription that publishes them.</summary>
        internal List<DataValue> DequeueValues()
        {
            lock (m_lock)
            {
                List<DataValue> values = QueuedValues.ToList();
                QueuedValues.Clear();
                return values;
            }
        }

        private void Enqueue<T>(List<T> queue, T entry)
        {
            // A discard leaves no mark on the kept entries. For queues larger than one, the SDK
            // sets the Overflow info bit on the status of the value kept next to the discarded
            // one.
            if (queue.Count >= Math.Max(1L, QueueSize)) queue.RemoveAt(DiscardOldest ? 0 : queue.Count - 1);
            queue.Add(entry);
        }
    }
}
