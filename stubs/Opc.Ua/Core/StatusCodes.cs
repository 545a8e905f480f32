// Stand-in for the OPC Foundation UA .NET Standard SDK (Opc.Ua): StatusCode, StatusCodes, ServiceResult, ServiceResultException, DiagnosticInfo. Plain in-process behaviour.
using System.Reflection;

namespace Opc.Ua
{
    public partial struct StatusCode : IEquatable<StatusCode>
    {
        public StatusCode(uint code) { Code = code; }

        public uint Code { get; set; }

        public static bool IsBad(StatusCode code) => (code.Code & 0x80000000) != 0;
        public static bool IsGood(StatusCode code) => (code.Code & 0xC0000000) == 0;

        public static implicit operator StatusCode(uint code) => new StatusCode(code);
        public static explicit operator uint(StatusCode code) => code.Code;
        public static bool operator ==(StatusCode a, StatusCode b) => a.Code == b.Code;
        public static bool operator !=(StatusCode a, StatusCode b) => a.Code != b.Code;
        public static bool operator ==(StatusCode a, uint b) => a.Code == b;
        public static bool operator !=(StatusCode a, uint b) => a.Code != b;

        public bool Equals(StatusCode other) => Code == other.Code;
        public override bool Equals(object obj) => obj is StatusCode s ? s.Code == Code : obj is uint u && u == Code;
        public override int GetHashCode() => Code.GetHashCode();
        public override string ToString() => StatusCodes.GetBrowseName(Code) ?? $"0x{Code:X8}";
    }

    public partial class StatusCodeCollection : List<StatusCode>
    {
        public StatusCodeCollection() { }
        public StatusCodeCollection(int capacity) : base(capacity) { }
        public StatusCodeCollection(IEnumerable<StatusCode> collection) : base(collection) { }
    }

    public static partial class StatusCodes
    {
        public const uint Good = 0x00000000;
        public const uint BadUnexpectedError = 0x80010000;
        public const uint BadServerHalted = 0x800E0000;
        public const uint BadCertificateInvalid = 0x80120000;
        public const uint BadCertificateTimeInvalid = 0x80140000;
        public const uint BadCertificateIssuerTimeInvalid = 0x80150000;
        public const uint BadCertificateHostNameInvalid = 0x80160000;
        public const uint BadCertificateUntrusted = 0x801A0000;
        public const uint BadCertificateRevocationUnknown = 0x801B0000;
        public const uint BadCertificateIssuerRevocationUnknown = 0x801C0000;
        public const uint BadUserAccessDenied = 0x801F0000;
        public const uint BadIdentityTokenInvalid = 0x80200000;
        public const uint BadIdentityTokenRejected = 0x80210000;
        public const uint BadSubscriptionIdInvalid = 0x80280000;
        public const uint BadTimestampsToReturnInvalid = 0x802B0000;
        public const uint BadNoCommunication = 0x80310000;
        public const uint BadNodeIdInvalid = 0x80330000;
        public const uint BadNodeIdUnknown = 0x80340000;
        public const uint BadAttributeIdInvalid = 0x80350000;
        public const uint BadIndexRangeInvalid = 0x80360000;
        public const uint BadDataEncodingInvalid = 0x80380000;
        public const uint BadDataEncodingUnsupported = 0x80390000;
        public const uint BadNotReadable = 0x803A0000;
        public const uint BadNotWritable = 0x803B0000;
        public const uint BadNotImplemented = 0x80400000;
        public const uint BadMonitoredItemIdInvalid = 0x80420000;
        public const uint BadContinuationPointInvalid = 0x804A0000;
        public const uint BadNoContinuationPoints = 0x804B0000;
        public const uint BadReferenceTypeIdInvalid = 0x804C0000;
        public const uint BadBrowseDirectionInvalid = 0x804D0000;
        public const uint BadNodeNotInView = 0x804E0000;
        public const uint BadNoValidCertificates = 0x80590000;
        public const uint BadViewIdUnknown = 0x806B0000;
        public const uint BadMaxAgeInvalid = 0x80700000;
        public const uint BadHistoryOperationUnsupported = 0x80720000;
        public const uint BadTypeMismatch = 0x80740000;
        public const uint BadMethodInvalid = 0x80750000;
        public const uint BadConfigurationError = 0x80890000;
        public const uint BadNotConnected = 0x808A0000;
        public const uint BadNotExecutable = 0x81110000;

        static Dictionary<uint, string> s_names;

        /// <summary>
        /// Names come only from the uint constants declared in this class, looked up with the low
        /// 16 bits masked off, so StatusCode.ToString prints any other code as eight hex digits.
        /// The SDK's table covers every status code the standard defines.
        /// </summary>
        public static string GetBrowseName(uint code)
        {
            s_names ??= typeof(StatusCodes).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.IsLiteral && f.FieldType == typeof(uint))
                .GroupBy(f => (uint)f.GetValue(null)).ToDictionary(g => g.Key, g => g.First().Name);
            return s_names.TryGetValue(code & 0xFFFF0000, out string name) ? name : null;
        }
    }

    public partial class ServiceResult
    {
        static readonly ServiceResult s_good = new ServiceResult(StatusCodes.Good);

        public ServiceResult(StatusCode code) { StatusCode = code; }

        public ServiceResult(StatusCode code, LocalizedText localizedText) : this(code) { LocalizedText = localizedText; }

        /// <summary>
        /// Only AdditionalInfo and the LocalizedText string-table index are read here. The SDK also
        /// takes the symbolic id, namespace URI, locale and inner diagnostics from the
        /// DiagnosticInfo.
        /// </summary>
        public ServiceResult(StatusCode code, DiagnosticInfo diagnosticInfo, IList<string> stringTable) : this(code)
        {
            if (diagnosticInfo == null) return;
            AdditionalInfo = diagnosticInfo.AdditionalInfo;
            int i = diagnosticInfo.LocalizedText;
            if (stringTable != null && i >= 0 && i < stringTable.Count) LocalizedText = stringTable[i];
        }

        public ServiceResult(StatusCode code, int index, DiagnosticInfoCollection diagnosticInfos, IList<string> stringTable)
            : this(code, diagnosticInfos != null && index >= 0 && index < diagnosticInfos.Count ? diagnosticInfos[index] : null, stringTable) { }

        public static ServiceResult Good => s_good;
        public StatusCode StatusCode { get; }
        public uint Code => StatusCode.Code;
        public LocalizedText LocalizedText { get; private set; }
        public string AdditionalInfo { get; private set; }
        public ServiceResult InnerResult { get; private set; }

        public static bool IsBad(ServiceResult status) => status != null && StatusCode.IsBad(status.StatusCode);
        public static bool IsGood(ServiceResult status) => status == null || StatusCode.IsGood(status.StatusCode);

        public static ServiceResult Create(Exception e, uint defaultCode, string format, params object[] args)
        {
            var sre = e as ServiceResultException;
            return new ServiceResult(sre?.StatusCode ?? defaultCode, args?.Length > 0 ? string.Format(format, args) : format)
            {
                AdditionalInfo = e?.Message,
                InnerResult = sre?.Result
            };
        }

        public static implicit operator ServiceResult(StatusCode code) => new ServiceResult(code);
        public static implicit operator ServiceResult(uint code) => new ServiceResult(code);

        public override string ToString() =>
            string.IsNullOrEmpty(LocalizedText?.Text) ? StatusCode.ToString() : $"{StatusCode} '{LocalizedText.Text}'";

        public string ToLongString()
        {
            string text = ToString() + (string.IsNullOrEmpty(AdditionalInfo) ? "" : Environment.NewLine + AdditionalInfo);
            return InnerResult == null ? text : $"{text}{Environment.NewLine}===> {InnerResult.ToLongString()}";
        }
    }

    public partial class ServiceResultException : Exception
    {
        public ServiceResultException(uint statusCode) : this(new ServiceResult(statusCode)) { }
        public ServiceResultException(uint statusCode, string message) : this(new ServiceResult(statusCode, message)) { }
        public ServiceResultException(ServiceResult status)
            : base(status?.LocalizedText?.Text ?? status?.StatusCode.ToString() ?? nameof(StatusCodes.BadUnexpectedError))
        {
            Result = status ?? new ServiceResult(StatusCodes.BadUnexpectedError);
        }

        public ServiceResult Result { get; }
        public uint StatusCode => Result.Code;
    }

    [Flags]
    public enum DiagnosticsMasks
    {
        None = 0,
        OperationAll = 992,
        All = 1023
    }

    public partial class DiagnosticInfo
    {
        public int LocalizedText { get; set; } = -1;
        public string AdditionalInfo { get; set; }
    }

    public partial class DiagnosticInfoCollection : List<DiagnosticInfo>
    {
        public DiagnosticInfoCollection() { }
        public DiagnosticInfoCollection(int capacity) : base(capacity) { }
        public DiagnosticInfoCollection(IEnumerable<DiagnosticInfo> collection) : base(collection) { }
    }
}
