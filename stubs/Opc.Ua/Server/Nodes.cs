// Stand-in for the OPC Foundation UA .NET Standard SDK (Opc.Ua): node interfaces, Node, NodeState and its subclasses. Plain in-process behaviour.
namespace Opc.Ua
{
    public interface ISystemContext
    {
        INodeIdFactory NodeIdFactory { get; }
        NamespaceTable NamespaceUris { get; }
        TypeTable TypeTable { get; }
    }

    public interface INodeIdFactory
    {
        NodeId New(ISystemContext context, NodeState node);
    }

    public interface IFilterTarget
    {
    }

    public interface IReference
    {
        NodeId ReferenceTypeId { get; }
        bool IsInverse { get; }
        ExpandedNodeId TargetId { get; }
    }

    public interface ILocalNode
    {
        NodeId NodeId { get; }
        NodeClass NodeClass { get; }
        QualifiedName BrowseName { get; }
        LocalizedText DisplayName { get; }
        LocalizedText Description { get; }
        AttributeWriteMask WriteMask { get; }
        AttributeWriteMask UserWriteMask { get; }
    }

    public interface IObject : ILocalNode { byte EventNotifier { get; } }
    public interface IObjectType : ILocalNode { bool IsAbstract { get; } }
    public interface IDataType : ILocalNode { bool IsAbstract { get; } }
    public interface IMethod : ILocalNode { bool Executable { get; } bool UserExecutable { get; } }
    public interface IView : ILocalNode { bool ContainsNoLoops { get; } byte EventNotifier { get; } }
    public interface IVariableType : IVariableBase { bool IsAbstract { get; } }

    public interface IReferenceType : ILocalNode
    {
        bool IsAbstract { get; }
        bool Symmetric { get; }
        LocalizedText InverseName { get; }
    }

    public interface IVariableBase : ILocalNode
    {
        object Value { get; }
        NodeId DataType { get; }
        int ValueRank { get; }
        IList<uint> ArrayDimensions { get; }
    }

    public interface IVariable : IVariableBase
    {
        byte AccessLevel { get; }
        byte UserAccessLevel { get; }
        double MinimumSamplingInterval { get; }
        bool Historizing { get; }
    }

    /// <summary>A node read from a server; one class answers every node class interface.</summary>
    public partial class Node : IObject, IVariable, IVariableType, IObjectType, IDataType, IReferenceType, IMethod, IView
    {
        public NodeId NodeId { get; set; }
        public NodeClass NodeClass { get; set; }
        public QualifiedName BrowseName { get; set; }
        public LocalizedText DisplayName { get; set; }
        public LocalizedText Description { get; set; }
        public AttributeWriteMask WriteMask { get; set; }
        public AttributeWriteMask UserWriteMask { get; set; }
        public byte EventNotifier { get; set; }
        public bool IsAbstract { get; set; }
        public object Value { get; set; }
        public NodeId DataType { get; set; }
        public int ValueRank { get; set; }
        public IList<uint> ArrayDimensions { get; set; }
        public byte AccessLevel { get; set; }
        public byte UserAccessLevel { get; set; }
        public double MinimumSamplingInterval { get; set; }
        public bool Historizing { get; set; }
        public bool Symmetric { get; set; }
        public LocalizedText InverseName { get; set; }
        public bool Executable { get; set; }
        public bool UserExecutable { get; set; }
        public bool ContainsNoLoops { get; set; }
    }

    public partial class NodeStateReference : IReference
    {
        private readonly ExpandedNodeId m_targetId;

        public NodeStateReference(NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId)
        {
            ReferenceTypeId = referenceTypeId;
            IsInverse = isInverse;
            m_targetId = targetId;
        }

        public NodeStateReference(NodeId referenceTypeId, bool isInverse, NodeState target) : this(referenceTypeId, isInverse, (ExpandedNodeId)null)
        {
            Target = target;
        }

        public NodeId ReferenceTypeId { get; }
        public bool IsInverse { get; }
        public NodeState Target { get; }
        public ExpandedNodeId TargetId => Target != null ? Target.NodeId : m_targetId;
    }

    public delegate NodeBrowser NodeStateCreateBrowserEventHandler(
        ISystemContext context, NodeState node, ViewDescription view, NodeId referenceType, bool includeSubtypes,
        BrowseDirection browseDirection, QualifiedName browseName, IEnumerable<IReference> additionalReferences, bool internalOnly);

    /// <summary>A node of an address space: attributes, references and child instances.</summary>
    public partial class NodeState : IDisposable
    {
        private readonly List<NodeStateReference> m_references = new();
        private readonly List<BaseInstanceState> m_children = new();

        protected NodeState(NodeClass nodeClass) { NodeClass = nodeClass; }

        public NodeId NodeId { get; set; }
        public NodeClass NodeClass { get; }
        public QualifiedName BrowseName { get; set; }
        public LocalizedText DisplayName { get; set; }
        public LocalizedText Description { get; set; }
        public AttributeWriteMask WriteMask { get; set; }
        public AttributeWriteMask UserWriteMask { get; set; }
        public object Handle { get; set; }
        public NodeStateCreateBrowserEventHandler OnCreateBrowser { get; set; }

        /// <summary>Sets names and id; with assignNodeIds the context's NodeIdFactory gives ids to this node and its children.</summary>
        public virtual void Create(ISystemContext context, NodeId nodeId, QualifiedName browseName, LocalizedText displayName, bool assignNodeIds)
        {
            BrowseName = browseName ?? BrowseName;
            DisplayName = displayName ?? DisplayName ?? BrowseName?.Name;
            NodeId = nodeId ?? (assignNodeIds && context?.NodeIdFactory != null ? context.NodeIdFactory.New(context, this) : NodeId);
            if (!assignNodeIds) return;
            foreach (BaseInstanceState child in m_children) child.Create(context, null, child.BrowseName, child.DisplayName, true);
        }

        public void AddReference(NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId)
        {
            if (!ReferenceExists(referenceTypeId, isInverse, targetId)) m_references.Add(new NodeStateReference(referenceTypeId, isInverse, targetId));
        }

        public bool ReferenceExists(NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId) =>
            m_references.Exists(r => r.IsInverse == isInverse && Equals(r.ReferenceTypeId, referenceTypeId) && Equals(r.TargetId, targetId));

        /// <summary>The node's own references plus one forward reference per child.</summary>
        public virtual void GetReferences(ISystemContext context, IList<IReference> references)
        {
            foreach (NodeStateReference reference in m_references) references.Add(reference);
            // Child references are added here. The SDK's NodeState.GetReferences lists only the
            // non-child references, and its browser adds the children separately.
            foreach (BaseInstanceState child in m_children) references.Add(new NodeStateReference(child.ReferenceTypeId, false, child));
        }

        public void AddChild(BaseInstanceState child)
        {
            child.Parent = this;
            if (!m_children.Contains(child)) m_children.Add(child);
        }

        public virtual void GetChildren(ISystemContext context, IList<BaseInstanceState> children)
        {
            foreach (BaseInstanceState child in m_children) children.Add(child);
        }

        public BaseInstanceState FindChild(ISystemContext context, QualifiedName browseName) => m_children.Find(c => Equals(c.BrowseName, browseName));

        public MethodState FindMethod(ISystemContext context, NodeId methodId) =>
            m_children.Find(c => c is MethodState && Equals(c.NodeId, methodId)) as MethodState;

        /// <summary>
        /// The copy argument is ignored here and the value is stored as given. The SDK stores a
        /// clone when copy is true.
        /// </summary>
        public bool SetChildValue(ISystemContext context, QualifiedName browseName, object value, bool copy)
        {
            if (FindChild(context, browseName) is not BaseVariableState variable) return false;
            variable.Value = value;
            return true;
        }

        /// <summary>
        /// The indexRange and dataEncoding arguments are ignored here, so the whole value is
        /// returned. The SDK applies the index range to the value and returns a Bad status when the
        /// range does not fit it.
        /// </summary>
        public ServiceResult ReadAttribute(ISystemContext context, uint attributeId, NumericRange indexRange, QualifiedName dataEncoding, DataValue value)
        {
            object result = null;
            ServiceResult error = ReadAttributeValue(context, attributeId, ref result);
            value.Value = ServiceResult.IsBad(error) ? null : result;
            if (ServiceResult.IsBad(error)) value.StatusCode = error.StatusCode;
            else if (attributeId == Attributes.Value && this is BaseVariableState variable)
            {
                value.StatusCode = variable.StatusCode;
                value.SourceTimestamp = variable.Timestamp;
            }
            return ServiceResult.IsBad(error) ? error : ServiceResult.Good;
        }

        protected virtual ServiceResult ReadAttributeValue(ISystemContext context, uint attributeId, ref object value)
        {
            switch (attributeId)
            {
                case Attributes.NodeId: value = NodeId; break;
                case Attributes.NodeClass: value = (int)NodeClass; break;
                case Attributes.BrowseName: value = BrowseName; break;
                case Attributes.DisplayName: value = DisplayName; break;
                case Attributes.Description: value = Description; break;
                case Attributes.WriteMask: value = (uint)WriteMask; break;
                case Attributes.UserWriteMask: value = (uint)UserWriteMask; break;
                default: return StatusCodes.BadAttributeIdInvalid;
            }
            return ServiceResult.Good;
        }

        /// <summary>Only variable values are writable here.</summary>
        public ServiceResult WriteAttribute(ISystemContext context, uint attributeId, NumericRange indexRange, DataValue value)
        {
            // The indexRange argument is ignored here. The SDK can also write DisplayName,
            // Description and other attributes whose bit is set in WriteMask; here those writes
            // give BadNotWritable.
            if (!Attributes.IsValid(NodeClass, attributeId)) return StatusCodes.BadAttributeIdInvalid;
            return value == null ? StatusCodes.BadTypeMismatch : WriteAttributeValue(context, attributeId, value);
        }

        protected virtual ServiceResult WriteAttributeValue(ISystemContext context, uint attributeId, DataValue value) => StatusCodes.BadNotWritable;

        /// <summary>Raised by ClearChangeMasks: the node's changes are reported to its monitored items.</summary>
        internal event Action<ISystemContext, NodeState> StateChanged;

        /// <summary>
        /// The includeChildren argument is ignored here, and the event is raised on every call. The
        /// SDK reports only when change masks were flagged, and when includeChildren is true it
        /// also clears the children's masks.
        /// </summary>
        public virtual void ClearChangeMasks(ISystemContext context, bool includeChildren) => StateChanged?.Invoke(context, this);

        /// <summary>OnCreateBrowser when set, else a NodeBrowser over the node's references.</summary>
        public virtual INodeBrowser CreateBrowser(
            ISystemContext context, ViewDescription view, NodeId referenceType, bool includeSubtypes, BrowseDirection browseDirection,
            QualifiedName browseName, IEnumerable<IReference> additionalReferences, bool internalOnly)
        {
            if (OnCreateBrowser != null)
            {
                return OnCreateBrowser(context, this, view, referenceType, includeSubtypes, browseDirection, browseName, additionalReferences, internalOnly);
            }
            var browser = new NodeBrowser(context, view, referenceType, includeSubtypes, browseDirection, browseName, additionalReferences, internalOnly);
            var references = new List<IReference>();
            GetReferences(context, references);
            references.ForEach(browser.Add);
            return browser;
        }

        public override string ToString() => $"{NodeClass} {NodeId} {BrowseName}";

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) { }
    }

    public partial class BaseInstanceState : NodeState
    {
        protected BaseInstanceState(NodeClass nodeClass, NodeState parent) : base(nodeClass) { Parent = parent; }

        public NodeState Parent { get; internal set; }
        public NodeId TypeDefinitionId { get; set; }
        public NodeId ReferenceTypeId { get; set; } = ReferenceTypeIds.HasComponent;

        public override void GetReferences(ISystemContext context, IList<IReference> references)
        {
            base.GetReferences(context, references);
            if (!NodeId.IsNull(TypeDefinitionId)) references.Add(new NodeStateReference(ReferenceTypeIds.HasTypeDefinition, false, TypeDefinitionId));
            if (Parent != null) references.Add(new NodeStateReference(ReferenceTypeId, true, Parent));
        }
    }

    public partial class BaseObjectState : BaseInstanceState
    {
        public BaseObjectState(NodeState parent) : base(NodeClass.Object, parent) { }

        public byte EventNotifier { get; set; }

        protected override ServiceResult ReadAttributeValue(ISystemContext context, uint attributeId, ref object value)
        {
            if (attributeId != Attributes.EventNotifier) return base.ReadAttributeValue(context, attributeId, ref value);
            value = EventNotifier;
            return ServiceResult.Good;
        }
    }

    public partial class FolderState : BaseObjectState
    {
        public FolderState(NodeState parent) : base(parent) { TypeDefinitionId = ObjectTypeIds.FolderType; }
    }

    public partial class BaseVariableState : BaseInstanceState
    {
        public BaseVariableState(NodeState parent) : base(NodeClass.Variable, parent) { }

        public object Value { get; set; }
        public Variant WrappedValue { get => new Variant(Value); set => Value = value.Value; }
        public NodeId DataType { get; set; }
        public int ValueRank { get; set; } = -1;
        public ReadOnlyList<uint> ArrayDimensions { get; set; }
        public byte AccessLevel { get; set; } = 1;
        public byte UserAccessLevel { get; set; } = 1;
        public double MinimumSamplingInterval { get; set; }
        public bool Historizing { get; set; }
        public StatusCode StatusCode { get; set; }
        public DateTime Timestamp { get; set; }

        protected override ServiceResult ReadAttributeValue(ISystemContext context, uint attributeId, ref object value)
        {
            switch (attributeId)
            {
                case Attributes.Value:
                    // Only AccessLevel is checked here. The SDK also checks UserAccessLevel and
                    // answers BadUserAccessDenied when the user lacks read access.
                    if ((AccessLevel & 1) == 0) return StatusCodes.BadNotReadable;
                    value = Value;
                    break;
                case Attributes.DataType: value = DataType; break;
                case Attributes.ValueRank: value = ValueRank; break;
                case Attributes.ArrayDimensions: value = ArrayDimensions?.ToArray(); break;
                case Attributes.AccessLevel: value = AccessLevel; break;
                case Attributes.UserAccessLevel: value = UserAccessLevel; break;
                case Attributes.MinimumSamplingInterval: value = MinimumSamplingInterval; break;
                case Attributes.Historizing: value = Historizing; break;
                default: return base.ReadAttributeValue(context, attributeId, ref value);
            }
            return ServiceResult.Good;
        }

        /// <summary>The value is writable when AccessLevel has CurrentWrite (2).</summary>
        protected override ServiceResult WriteAttributeValue(ISystemContext context, uint attributeId, DataValue value)
        {
            // Neither UserAccessLevel nor the value's type against DataType is checked here. The
            // SDK refuses a write without user write access, and it refuses a value whose type
            // does not match DataType with BadTypeMismatch.
            if (attributeId != Attributes.Value || (AccessLevel & 2) == 0) return StatusCodes.BadNotWritable;
            Value = value.Value;
            StatusCode = value.StatusCode;
            Timestamp = value.SourceTimestamp != DateTime.MinValue ? value.SourceTimestamp : DateTime.UtcNow;
            return ServiceResult.Good;
        }
    }

    public partial class BaseDataVariableState : BaseVariableState
    {
        public BaseDataVariableState(NodeState parent) : base(parent) { }
    }

    public partial class PropertyState<T> : BaseVariableState
    {
        public PropertyState(NodeState parent) : base(parent) { ReferenceTypeId = ReferenceTypeIds.HasProperty; }

        public new T Value { get => base.Value is T value ? value : default; set => base.Value = value; }
    }

    public partial class MethodState : BaseInstanceState
    {
        public MethodState(NodeState parent) : base(NodeClass.Method, parent) { }

        public bool Executable { get; set; } = true;
        public bool UserExecutable { get; set; } = true;

        /// <summary>
        /// This always returns BadNotImplemented here. The SDK's MethodState checks the count of
        /// input arguments and then runs the handler set in OnCallMethod or OnCallMethod2.
        /// </summary>
        public virtual ServiceResult Call(ISystemContext context, NodeId objectId, IList<Variant> inputArguments, IList<Variant> outputArguments) =>
            StatusCodes.BadNotImplemented;
    }

    public partial class BaseTypeState : NodeState
    {
        protected BaseTypeState(NodeClass nodeClass) : base(nodeClass) { }

        public bool IsAbstract { get; set; }
    }

    public partial class BaseObjectTypeState : BaseTypeState
    {
        public BaseObjectTypeState() : base(NodeClass.ObjectType) { }
    }

    public partial class BaseVariableTypeState : BaseTypeState
    {
        public BaseVariableTypeState() : base(NodeClass.VariableType) { }

        public object Value { get; set; }
        public Variant WrappedValue { get => new Variant(Value); set => Value = value.Value; }
        public NodeId DataType { get; set; }
        public int ValueRank { get; set; } = -1;
        public ReadOnlyList<uint> ArrayDimensions { get; set; }
    }

    public partial class BaseDataVariableTypeState : BaseVariableTypeState
    {
    }

    public partial class DataTypeState : BaseTypeState
    {
        public DataTypeState() : base(NodeClass.DataType) { }
    }

    public partial class ReferenceTypeState : BaseTypeState
    {
        public ReferenceTypeState() : base(NodeClass.ReferenceType) { }

        public LocalizedText InverseName { get; set; }
        public bool Symmetric { get; set; }
    }

    public partial class ViewState : NodeState
    {
        public ViewState() : base(NodeClass.View) { }

        public bool ContainsNoLoops { get; set; }
        public byte EventNotifier { get; set; }
    }

    /// <summary>An event; Initialize adds its standard fields as property children.</summary>
    public partial class BaseEventState : BaseObjectState, IFilterTarget
    {
        public BaseEventState(NodeState parent) : base(parent) { }

        /// <summary>
        /// No EventType or ReceiveTime field is added here, and TypeDefinitionId is left as it is.
        /// The SDK's Initialize sets both fields and gives EventType the event's default type
        /// definition.
        /// </summary>
        public void Initialize(ISystemContext context, NodeState source, EventSeverity severity, LocalizedText message)
        {
            AddProperty("EventId", Guid.NewGuid().ToByteArray());
            AddProperty("SourceNode", source?.NodeId);
            AddProperty("SourceName", source?.BrowseName?.Name);
            AddProperty("Time", DateTime.UtcNow);
            AddProperty("Message", message);
            AddProperty("Severity", (ushort)severity);
        }

        private void AddProperty<T>(string name, T value) =>
            AddChild(new PropertyState<T>(this) { BrowseName = new QualifiedName(name), DisplayName = name, Value = value });
    }

    public partial class GeneralModelChangeEventState : BaseEventState
    {
        public GeneralModelChangeEventState(NodeState parent) : base(parent) { }

        public PropertyState<ModelChangeStructureDataType[]> Changes { get; set; }
    }
}
