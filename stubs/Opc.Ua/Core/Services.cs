// Stand-in for the OPC Foundation UA .NET Standard SDK (Opc.Ua): service request/response data types (Browse, BrowseNext, Read, Write, Call, HistoryRead, MonitoredItems, notifications, headers). Plain in-process behaviour.
namespace Opc.Ua
{
    public partial class RequestHeader
    {
        public uint ReturnDiagnostics { get; set; }
    }

    public partial class ResponseHeader
    {
        public StringCollection StringTable { get; set; } = new StringCollection();
    }

    public partial class ViewDescription
    {
        public NodeId ViewId { get; set; }
        public object Handle { get; set; }
    }

    public partial class BrowseDescription
    {
        public NodeId NodeId { get; set; }
        public BrowseDirection BrowseDirection { get; set; }
        public NodeId ReferenceTypeId { get; set; }
        public bool IncludeSubtypes { get; set; }
        public uint NodeClassMask { get; set; }
        public uint ResultMask { get; set; }
    }

    public partial class BrowseResult
    {
        public StatusCode StatusCode { get; set; }
        public byte[] ContinuationPoint { get; set; }
        public ReferenceDescriptionCollection References { get; set; } = new ReferenceDescriptionCollection();
    }

    public partial class ReferenceDescription
    {
        public NodeId ReferenceTypeId { get; set; }
        public bool IsForward { get; set; }
        public ExpandedNodeId NodeId { get; set; }
        public QualifiedName BrowseName { get; set; }
        public LocalizedText DisplayName { get; set; }
        public NodeClass NodeClass { get; set; }
        public ExpandedNodeId TypeDefinition { get; set; }
        public bool Unfiltered { get; set; }

        public void SetReferenceType(BrowseResultMask resultMask, NodeId referenceTypeId, bool isForward)
        {
            ReferenceTypeId = (resultMask & BrowseResultMask.ReferenceTypeId) != 0 ? referenceTypeId : null;
            IsForward = (resultMask & BrowseResultMask.IsForward) != 0 && isForward;
        }

        public void SetTargetAttributes(BrowseResultMask resultMask, NodeClass nodeClass, QualifiedName browseName, LocalizedText displayName, ExpandedNodeId typeDefinition)
        {
            NodeClass = (resultMask & BrowseResultMask.NodeClass) != 0 ? nodeClass : NodeClass.Unspecified;
            BrowseName = (resultMask & BrowseResultMask.BrowseName) != 0 ? browseName : null;
            DisplayName = (resultMask & BrowseResultMask.DisplayName) != 0 ? displayName : null;
            TypeDefinition = (resultMask & BrowseResultMask.TypeDefinition) != 0 ? typeDefinition : null;
        }
    }

    public partial class ReadValueId
    {
        NumericRange? m_parsedIndexRange;

        public NodeId NodeId { get; set; }
        public uint AttributeId { get; set; } = Attributes.Value;
        public string IndexRange { get; set; }
        public QualifiedName DataEncoding { get; set; }
        public bool Processed { get; set; }

        /// <summary>
        /// Until a value is stored, this getter parses IndexRange again on every read and gives
        /// NumericRange.Empty when the text does not validate. In the SDK the property only returns
        /// what was stored, normally during the service's request validation.
        /// </summary>
        public NumericRange ParsedIndexRange
        {
            get => m_parsedIndexRange ?? (NumericRange.Validate(IndexRange, out NumericRange range) == null ? range : NumericRange.Empty);
            set => m_parsedIndexRange = value;
        }

        /// <summary>
        /// The clone is shallow: NodeId, IndexRange and DataEncoding are shared with the original,
        /// whereas the SDK's generated clone copies each member.
        /// </summary>
        public new object MemberwiseClone() => base.MemberwiseClone();
    }

    public partial class WriteValue
    {
        NumericRange? m_parsedIndexRange;

        public NodeId NodeId { get; set; }
        public uint AttributeId { get; set; } = Attributes.Value;
        public string IndexRange { get; set; }
        public DataValue Value { get; set; } = new DataValue();
        public bool Processed { get; set; }

        public NumericRange ParsedIndexRange
        {
            // As in ReadValueId, an unset range is parsed from IndexRange on each read, with
            // NumericRange.Empty for invalid text, where the SDK returns only the stored value.
            get => m_parsedIndexRange ?? (NumericRange.Validate(IndexRange, out NumericRange range) == null ? range : NumericRange.Empty);
            set => m_parsedIndexRange = value;
        }

        /// <summary>
        /// Only Value gets a new DataValue here, and NodeId stays shared with the original; the
        /// SDK's generated clone copies each member.
        /// </summary>
        public new object MemberwiseClone()
        {
            var clone = (WriteValue)base.MemberwiseClone();
            clone.Value = Value == null ? null : new DataValue(Value);
            return clone;
        }
    }

    public partial class CallMethodRequest
    {
        public NodeId ObjectId { get; set; }
        public NodeId MethodId { get; set; }
        public VariantCollection InputArguments { get; set; } = new VariantCollection();
        public bool Processed { get; set; }

        /// <summary>
        /// Only the argument list is rebuilt, as a new VariantCollection holding the same elements,
        /// and ObjectId and MethodId stay shared; the SDK's generated clone copies each member.
        /// </summary>
        public new object MemberwiseClone()
        {
            var clone = (CallMethodRequest)base.MemberwiseClone();
            clone.InputArguments = InputArguments == null ? null : new VariantCollection(InputArguments);
            return clone;
        }
    }

    public partial class CallMethodResult
    {
        public StatusCode StatusCode { get; set; }
        public VariantCollection OutputArguments { get; set; } = new VariantCollection();
    }

    public partial class HistoryReadDetails { }

    public partial class HistoryReadValueId
    {
        public NodeId NodeId { get; set; }
        public bool Processed { get; set; }
    }

    public partial class HistoryReadResult
    {
        public StatusCode StatusCode { get; set; }
    }

    public partial class MonitoringFilter { }

    public partial class MonitoringFilterResult { }

    public partial class MonitoringParameters
    {
        public uint ClientHandle { get; set; }
        public double SamplingInterval { get; set; }
        public ExtensionObject Filter { get; set; }
        public uint QueueSize { get; set; }
        public bool DiscardOldest { get; set; }
    }

    public partial class MonitoredItemCreateRequest
    {
        public ReadValueId ItemToMonitor { get; set; } = new ReadValueId();
        public MonitoringMode MonitoringMode { get; set; }
        public MonitoringParameters RequestedParameters { get; set; } = new MonitoringParameters();
        public bool Processed { get; set; }
    }

    public partial class MonitoredItemModifyRequest
    {
        public uint MonitoredItemId { get; set; }
        public MonitoringParameters RequestedParameters { get; set; } = new MonitoringParameters();
        public bool Processed { get; set; }
    }

    public partial class MonitoredItemNotification
    {
        public uint ClientHandle { get; set; }
        public DataValue Value { get; set; } = new DataValue();
        public DiagnosticInfo DiagnosticInfo { get; set; }
    }

    public partial class DataChangeNotification
    {
        public MonitoredItemNotificationCollection MonitoredItems { get; set; } = new MonitoredItemNotificationCollection();
    }

    public partial class EventFieldList
    {
        public uint ClientHandle { get; set; }
        public VariantCollection EventFields { get; set; } = new VariantCollection();
    }

    public partial class EventNotificationList
    {
        public EventFieldListCollection Events { get; set; } = new EventFieldListCollection();
    }

    public partial class ModelChangeStructureDataType
    {
        public NodeId Affected { get; set; }
        public NodeId AffectedType { get; set; }
        public byte Verb { get; set; }
    }

    public partial class SessionDiagnosticsDataType
    {
        public ApplicationDescription ClientDescription { get; set; }
    }

    public partial class BrowseDescriptionCollection : List<BrowseDescription>
    {
        public BrowseDescriptionCollection() { }
        public BrowseDescriptionCollection(int capacity) : base(capacity) { }
        public BrowseDescriptionCollection(IEnumerable<BrowseDescription> collection) : base(collection) { }
    }

    public partial class BrowseResultCollection : List<BrowseResult>
    {
        public BrowseResultCollection() { }
        public BrowseResultCollection(int capacity) : base(capacity) { }
        public BrowseResultCollection(IEnumerable<BrowseResult> collection) : base(collection) { }
    }

    public partial class ByteStringCollection : List<byte[]>
    {
        public ByteStringCollection() { }
        public ByteStringCollection(int capacity) : base(capacity) { }
        public ByteStringCollection(IEnumerable<byte[]> collection) : base(collection) { }
    }

    public partial class ReferenceDescriptionCollection : List<ReferenceDescription>
    {
        public ReferenceDescriptionCollection() { }
        public ReferenceDescriptionCollection(int capacity) : base(capacity) { }
        public ReferenceDescriptionCollection(IEnumerable<ReferenceDescription> collection) : base(collection) { }
    }

    public partial class ReadValueIdCollection : List<ReadValueId>
    {
        public ReadValueIdCollection() { }
        public ReadValueIdCollection(int capacity) : base(capacity) { }
        public ReadValueIdCollection(IEnumerable<ReadValueId> collection) : base(collection) { }
    }

    public partial class WriteValueCollection : List<WriteValue>
    {
        public WriteValueCollection() { }
        public WriteValueCollection(int capacity) : base(capacity) { }
        public WriteValueCollection(IEnumerable<WriteValue> collection) : base(collection) { }
    }

    public partial class CallMethodRequestCollection : List<CallMethodRequest>
    {
        public CallMethodRequestCollection() { }
        public CallMethodRequestCollection(int capacity) : base(capacity) { }
        public CallMethodRequestCollection(IEnumerable<CallMethodRequest> collection) : base(collection) { }
    }

    public partial class CallMethodResultCollection : List<CallMethodResult>
    {
        public CallMethodResultCollection() { }
        public CallMethodResultCollection(int capacity) : base(capacity) { }
        public CallMethodResultCollection(IEnumerable<CallMethodResult> collection) : base(collection) { }
    }

    public partial class MonitoredItemNotificationCollection : List<MonitoredItemNotification>
    {
        public MonitoredItemNotificationCollection() { }
        public MonitoredItemNotificationCollection(int capacity) : base(capacity) { }
        public MonitoredItemNotificationCollection(IEnumerable<MonitoredItemNotification> collection) : base(collection) { }
    }

    public partial class EventFieldListCollection : List<EventFieldList>
    {
        public EventFieldListCollection() { }
        public EventFieldListCollection(int capacity) : base(capacity) { }
        public EventFieldListCollection(IEnumerable<EventFieldList> collection) : base(collection) { }
    }
}
