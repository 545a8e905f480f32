// Stand-in for the OPC Foundation UA .NET Standard SDK (Opc.Ua): Utils, StringTable, NamespaceTable, StringCollection, ReadOnlyList<T>. Plain in-process behaviour.
using System.Collections.ObjectModel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Opc.Ua
{
    public static partial class Utils
    {
        public static partial class TraceMasks
        {
            /// <summary>
            /// Only part of the SDK's trace mask set is declared here. The SDK also defines
            /// Information, StackTrace, OperationDetail, StartStop and ExternalSystem, which fill
            /// the remaining bits that All covers.
            /// </summary>
            public const int None = 0;
            public const int Error = 0x1;
            public const int Service = 0x8;
            public const int ServiceDetail = 0x10;
            public const int Operation = 0x20;
            public const int Security = 0x200;
            public const int All = 0x3FF;
        }

        static ILogger s_logger = NullLogger.Instance;

        public static void SetLogger(ILogger logger) => s_logger = logger ?? NullLogger.Instance;

        public static bool IsEqual(object value1, object value2)
        {
            if (ReferenceEquals(value1, value2)) return true;
            if (value1 is Array a && value2 is Array b)
            {
                if (a.Length != b.Length || a.Rank != b.Rank) return false;
                var x = a.GetEnumerator();
                var y = b.GetEnumerator();
                while (x.MoveNext() && y.MoveNext()) if (!IsEqual(x.Current, y.Current)) return false;
                return true;
            }
            return value1 != null && value1.Equals(value2);
        }

        public static uint IncrementIdentifier(ref long identifier) => (uint)Interlocked.Increment(ref identifier);

        public static void LogInfo(string format, params object[] args) => Log(LogLevel.Information, 0, null, format, args);
        public static void LogInfo(int eventId, string format, params object[] args) => Log(LogLevel.Information, eventId, null, format, args);
        public static void LogTrace(string format, params object[] args) => Log(LogLevel.Trace, 0, null, format, args);
        public static void LogTrace(int traceMask, string format, params object[] args) => Log(LogLevel.Trace, traceMask, null, format, args);
        public static void LogError(string format, params object[] args) => Log(LogLevel.Error, 0, null, format, args);

        static void Log(LogLevel level, int eventId, Exception e, string format, object[] args)
        {
            if (s_logger.IsEnabled(level)) s_logger.Log(level, new EventId(eventId), e, format, args ?? Array.Empty<object>());
        }
    }

    public partial class StringTable
    {
        readonly List<string> m_strings = new List<string>();

        public StringTable() { }
        public StringTable(IEnumerable<string> values) { Update(values); }

        public int Count { get { lock (m_strings) return m_strings.Count; } }

        public string GetString(uint index)
        {
            lock (m_strings) return index < m_strings.Count ? m_strings[(int)index] : null;
        }

        public int GetIndex(string value)
        {
            if (value == null) return -1;
            lock (m_strings) return m_strings.IndexOf(value);
        }

        public ushort Append(string value)
        {
            lock (m_strings)
            {
                m_strings.Add(value);
                return (ushort)(m_strings.Count - 1);
            }
        }

        public ushort GetIndexOrAppend(string value)
        {
            lock (m_strings)
            {
                int i = m_strings.IndexOf(value);
                return i >= 0 ? (ushort)i : Append(value);
            }
        }

        public void Update(IEnumerable<string> values)
        {
            var copy = values?.ToList() ?? new List<string>();
            lock (m_strings)
            {
                m_strings.Clear();
                m_strings.AddRange(copy);
            }
        }

        public string[] ToArray() { lock (m_strings) return m_strings.ToArray(); }
    }

    public partial class NamespaceTable : StringTable
    {
        public const string OpcUaNamespaceUri = "http://opcfoundation.org/UA/";

        public NamespaceTable() { Append(OpcUaNamespaceUri); }
        public NamespaceTable(IEnumerable<string> namespaceUris) : base(namespaceUris) { }
    }

    public partial class StringCollection : List<string>
    {
        public StringCollection() { }
        public StringCollection(int capacity) : base(capacity) { }
        public StringCollection(IEnumerable<string> collection) : base(collection) { }
    }

    public partial class ReadOnlyList<T> : ReadOnlyCollection<T>
    {
        public ReadOnlyList(IList<T> list) : base(list == null ? Array.Empty<T>() : list.ToArray()) { }
    }
}
