// Stand-in for the OPC Foundation UA .NET Standard SDK (Opc.Ua): NodeId, ExpandedNodeId, QualifiedName, LocalizedText. Plain in-process behaviour.
namespace Opc.Ua
{
    public enum IdType
    {
        Numeric = 0,
        String = 1,
        Guid = 2,
        Opaque = 3
    }

    public partial class NodeId : IEquatable<NodeId>
    {
        public static readonly NodeId Null = new NodeId();

        public NodeId() : this(IdType.Numeric, 0u, 0) { }
        public NodeId(uint value) : this(IdType.Numeric, value, 0) { }
        public NodeId(uint value, ushort namespaceIndex) : this(IdType.Numeric, value, namespaceIndex) { }
        public NodeId(string value, ushort namespaceIndex) : this(IdType.String, value, namespaceIndex) { }
        public NodeId(Guid value, ushort namespaceIndex) : this(IdType.Guid, value, namespaceIndex) { }

        public NodeId(object identifier, ushort namespaceIndex)
        {
            NamespaceIndex = namespaceIndex;
            switch (identifier)
            {
                case null: Identifier = 0u; break;
                case string s: IdType = IdType.String; Identifier = s; break;
                case Guid g: IdType = IdType.Guid; Identifier = g; break;
                case byte[] b: IdType = IdType.Opaque; Identifier = b; break;
                case NodeId n: IdType = n.IdType; Identifier = n.Identifier; break;
                // Any identifier type not matched above goes through Convert.ToUInt32, so an int
                // or a numeric string becomes a numeric id and other types throw from Convert. The
                // SDK instead rejects identifier types it does not support with an
                // ArgumentException.
                default: Identifier = Convert.ToUInt32(identifier); break;
            }
        }

        internal NodeId(IdType idType, object identifier, ushort namespaceIndex)
        {
            IdType = idType;
            Identifier = identifier;
            NamespaceIndex = namespaceIndex;
        }

        public IdType IdType { get; }
        public object Identifier { get; }
        public ushort NamespaceIndex { get; }

        public bool IsNullNodeId => NamespaceIndex == 0 && Identifier switch
        {
            null => true,
            uint u => u == 0,
            string s => s.Length == 0,
            Guid g => g == Guid.Empty,
            byte[] b => b.Length == 0,
            _ => false
        };

        public static bool IsNull(NodeId nodeId) => nodeId is null || nodeId.IsNullNodeId;
        public static bool IsNull(ExpandedNodeId nodeId) => nodeId is null || nodeId.IsNull;

        public static implicit operator NodeId(uint value) => new NodeId(value);

        public static bool operator ==(NodeId a, object b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(NodeId a, object b) => !(a == b);

        public bool Equals(NodeId other)
        {
            if (other is null) return false;
            if (IsNullNodeId && other.IsNullNodeId) return true;
            return NamespaceIndex == other.NamespaceIndex && IdType == other.IdType && IdEquals(Identifier, other.Identifier);
        }

        public override bool Equals(object obj) => obj switch
        {
            NodeId n => Equals(n),
            ExpandedNodeId e => e.Equals(this),
            uint u => Equals(new NodeId(u)),
            _ => false
        };

        public override int GetHashCode()
        {
            if (IsNullNodeId) return 0;
            int hash = Identifier is byte[] b ? b.Aggregate(17, (h, x) => h * 31 + x) : (Identifier ?? "").GetHashCode();
            return HashCode.Combine(NamespaceIndex, hash);
        }

        public override string ToString() => (NamespaceIndex != 0 ? $"ns={NamespaceIndex};" : "") + IdentifierText;

        internal string IdentifierText => IdType switch
        {
            IdType.String => "s=" + Identifier,
            IdType.Guid => "g=" + Identifier,
            IdType.Opaque => "b=" + Convert.ToBase64String((byte[])Identifier ?? Array.Empty<byte>()),
            _ => "i=" + Identifier
        };

        static bool IdEquals(object a, object b) =>
            a is byte[] x && b is byte[] y ? x.AsSpan().SequenceEqual(y) : Equals(a ?? "", b ?? "");
    }

    public partial class NodeIdCollection : List<NodeId>
    {
        public NodeIdCollection() { }
        public NodeIdCollection(int capacity) : base(capacity) { }
        public NodeIdCollection(IEnumerable<NodeId> collection) : base(collection) { }
    }

    public partial class ExpandedNodeId : IEquatable<ExpandedNodeId>
    {
        public static readonly ExpandedNodeId Null = new ExpandedNodeId();

        public ExpandedNodeId() : this(NodeId.Null) { }
        public ExpandedNodeId(NodeId nodeId) : this(nodeId, null, 0) { }

        public ExpandedNodeId(NodeId nodeId, string namespaceUri, uint serverIndex = 0)
        {
            nodeId ??= NodeId.Null;
            InnerNodeId = namespaceUri != null && nodeId.NamespaceIndex != 0 ? new NodeId(nodeId.IdType, nodeId.Identifier, 0) : nodeId;
            NamespaceUri = namespaceUri;
            ServerIndex = serverIndex;
        }

        public ExpandedNodeId(object identifier, ushort namespaceIndex, string namespaceUri, uint serverIndex)
            : this(new NodeId(identifier, namespaceIndex), namespaceUri, serverIndex) { }

        public NodeId InnerNodeId { get; }
        public object Identifier => InnerNodeId.Identifier;
        public IdType IdType => InnerNodeId.IdType;
        public ushort NamespaceIndex => InnerNodeId.NamespaceIndex;
        public string NamespaceUri { get; }
        public uint ServerIndex { get; }
        public bool IsAbsolute => NamespaceUri != null || ServerIndex > 0;
        public bool IsNull => NamespaceUri == null && ServerIndex == 0 && InnerNodeId.IsNullNodeId;

        public static NodeId ToNodeId(ExpandedNodeId nodeId, NamespaceTable namespaceTable)
        {
            if (nodeId is null) return null;
            if (nodeId.ServerIndex != 0) return null;
            if (nodeId.NamespaceUri == null) return nodeId.InnerNodeId;
            int index = namespaceTable?.GetIndex(nodeId.NamespaceUri) ?? -1;
            return index < 0 ? null : new NodeId(nodeId.IdType, nodeId.Identifier, (ushort)index);
        }

        public static implicit operator ExpandedNodeId(NodeId value) => value is null ? null : new ExpandedNodeId(value);
        public static explicit operator NodeId(ExpandedNodeId value) => value?.InnerNodeId;

        public static bool operator ==(ExpandedNodeId a, object b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ExpandedNodeId a, object b) => !(a == b);

        public bool Equals(ExpandedNodeId other) =>
            other is not null && ServerIndex == other.ServerIndex && NamespaceUri == other.NamespaceUri && InnerNodeId.Equals(other.InnerNodeId);

        public override bool Equals(object obj) => obj switch
        {
            ExpandedNodeId e => Equals(e),
            NodeId n => !IsAbsolute && InnerNodeId.Equals(n),
            uint u => !IsAbsolute && InnerNodeId.Equals(new NodeId(u)),
            _ => false
        };

        public override int GetHashCode() => IsAbsolute ? HashCode.Combine(InnerNodeId, NamespaceUri, ServerIndex) : InnerNodeId.GetHashCode();

        public override string ToString() =>
            (ServerIndex != 0 ? $"svr={ServerIndex};" : "") + (NamespaceUri != null ? $"nsu={NamespaceUri};{InnerNodeId.IdentifierText}" : InnerNodeId.ToString());
    }

    public partial class QualifiedName : IEquatable<QualifiedName>
    {
        public static readonly QualifiedName Null = new QualifiedName();

        public QualifiedName() { }
        public QualifiedName(string name) : this(name, 0) { }

        public QualifiedName(string name, ushort namespaceIndex)
        {
            Name = name;
            NamespaceIndex = namespaceIndex;
        }

        public string Name { get; }
        public ushort NamespaceIndex { get; }

        public static bool IsNull(QualifiedName value) => value is null || (value.NamespaceIndex == 0 && string.IsNullOrEmpty(value.Name));

        public static bool operator ==(QualifiedName a, QualifiedName b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(QualifiedName a, QualifiedName b) => !(a == b);

        public bool Equals(QualifiedName other) => other is not null && NamespaceIndex == other.NamespaceIndex && (Name ?? "") == (other.Name ?? "");
        public override bool Equals(object obj) => obj is QualifiedName q && Equals(q);
        public override int GetHashCode() => HashCode.Combine(NamespaceIndex, Name ?? "");
        public override string ToString() => NamespaceIndex != 0 ? $"{NamespaceIndex}:{Name}" : Name ?? "";
    }

    public partial class LocalizedText : IEquatable<LocalizedText>
    {
        public LocalizedText() { }
        public LocalizedText(string text) : this(null, text) { }

        public LocalizedText(string locale, string text)
        {
            Locale = locale;
            Text = text;
        }

        public string Locale { get; set; }
        public string Text { get; set; }

        public static bool IsNullOrEmpty(LocalizedText value) => value is null || string.IsNullOrEmpty(value.Text);

        public static implicit operator LocalizedText(string value) => value == null ? null : new LocalizedText(value);

        public static bool operator ==(LocalizedText a, LocalizedText b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(LocalizedText a, LocalizedText b) => !(a == b);

        public bool Equals(LocalizedText other) => other is not null && (Text ?? "") == (other.Text ?? "") && (Locale ?? "") == (other.Locale ?? "");
        public override bool Equals(object obj) => obj is LocalizedText t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(Text ?? "", Locale ?? "");
        public override string ToString() => Text ?? "";
    }
}
