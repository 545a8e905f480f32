// Stand-in for the OPC Foundation UA .NET Standard SDK (Opc.Ua): Variant, DataValue, ExtensionObject, NumericRange, Range. Plain in-process behaviour.
using System.Globalization;

namespace Opc.Ua
{
    public partial struct Variant : IEquatable<Variant>
    {
        public Variant(object value) { Value = value is Variant v ? v.Value : value; }

        public object Value { get; set; }

        public bool IsArray => Value is Array && Value is not byte[];

        public bool Equals(Variant other) => Utils.IsEqual(Value, other.Value);
        public override bool Equals(object obj) => obj is Variant v && Equals(v);
        public override int GetHashCode() => Value is Array a ? a.Length : Value?.GetHashCode() ?? 0;
        public override string ToString() => Value?.ToString() ?? "(null)";
    }

    public partial class VariantCollection : List<Variant>
    {
        public VariantCollection() { }
        public VariantCollection(int capacity) : base(capacity) { }
        public VariantCollection(IEnumerable<Variant> collection) : base(collection) { }
    }

    public partial class DataValue
    {
        public DataValue() { }
        public DataValue(Variant value) { WrappedValue = value; }
        public DataValue(Variant value, StatusCode statusCode) : this(value) { StatusCode = statusCode; }
        public DataValue(StatusCode statusCode) { StatusCode = statusCode; }
        public DataValue(StatusCode statusCode, DateTime serverTimestamp) : this(statusCode) { ServerTimestamp = serverTimestamp; }

        public DataValue(DataValue value)
        {
            if (value == null) return;
            // The wrapped value is shared, so an array in it is the same object in both copies.
            // The SDK's copy constructor clones the value.
            WrappedValue = value.WrappedValue;
            StatusCode = value.StatusCode;
            SourceTimestamp = value.SourceTimestamp;
            ServerTimestamp = value.ServerTimestamp;
        }

        public object Value { get => WrappedValue.Value; set => WrappedValue = new Variant(value); }
        public Variant WrappedValue { get; set; }
        public StatusCode StatusCode { get; set; }
        public DateTime SourceTimestamp { get; set; }
        public DateTime ServerTimestamp { get; set; }

        public override string ToString() => $"{WrappedValue} [{StatusCode}]";
    }

    public partial class DataValueCollection : List<DataValue>
    {
        public DataValueCollection() { }
        public DataValueCollection(int capacity) : base(capacity) { }
        public DataValueCollection(IEnumerable<DataValue> collection) : base(collection) { }
    }

    public partial class ExtensionObject
    {
        public ExtensionObject() { }
        public ExtensionObject(object body) { Body = body; }
        public ExtensionObject(ExpandedNodeId typeId, object body) { TypeId = typeId; Body = body; }

        public ExpandedNodeId TypeId { get; set; }
        public object Body { get; set; }
    }

    public partial struct NumericRange : IEquatable<NumericRange>
    {
        public NumericRange(int begin, int end)
        {
            Begin = begin;
            End = end;
            SubRanges = null;
        }

        public int Begin { get; }
        public int End { get; }
        public NumericRange[] SubRanges { get; private set; }
        public int Dimensions => SubRanges?.Length ?? (Begin < 0 ? 0 : 1);

        public static NumericRange Empty => new NumericRange(-1, -1);

        public static ServiceResult Validate(string indexRange, out NumericRange range)
        {
            range = Empty;
            if (string.IsNullOrEmpty(indexRange)) return null;
            string[] parts = indexRange.Split(',');
            var ranges = new NumericRange[parts.Length];
            for (int ii = 0; ii < parts.Length; ii++)
            {
                string[] bounds = parts[ii].Split(':');
                int end = -1;
                if (bounds.Length > 2 || !int.TryParse(bounds[0], NumberStyles.None, CultureInfo.InvariantCulture, out int begin) ||
                    (bounds.Length == 2 && (!int.TryParse(bounds[1], NumberStyles.None, CultureInfo.InvariantCulture, out end) || end <= begin)))
                {
                    return new ServiceResult(StatusCodes.BadIndexRangeInvalid, $"Invalid index range '{indexRange}'.");
                }
                ranges[ii] = new NumericRange(begin, end);
            }
            range = parts.Length == 1 ? ranges[0] : new NumericRange(-1, -1) { SubRanges = ranges };
            return null;
        }

        public static bool operator ==(NumericRange a, NumericRange b) => a.Equals(b);
        public static bool operator !=(NumericRange a, NumericRange b) => !a.Equals(b);

        public bool Equals(NumericRange other) =>
            Begin == other.Begin && End == other.End && (SubRanges ?? Array.Empty<NumericRange>()).SequenceEqual(other.SubRanges ?? Array.Empty<NumericRange>());
        public override bool Equals(object obj) => obj is NumericRange r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(Begin, End, SubRanges?.Length ?? 0);

        public override string ToString() =>
            SubRanges != null ? string.Join(",", SubRanges) : Begin < 0 ? string.Empty : End < 0 ? Begin.ToString(CultureInfo.InvariantCulture) : $"{Begin}:{End}";
    }

    public partial class Range
    {
        public double High { get; set; }
        public double Low { get; set; }
    }
}
