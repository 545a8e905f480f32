using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace AggregationServer
{
    /// <summary>
    /// Logger of one source file. Internal, so that Serilog's Log keeps resolving where both
    /// namespaces are imported.
    /// </summary>
    internal class Log
    {
        public enum InOut { Enter, Exit }

        /// <summary>
        /// Set by the AggregationServer constructor. Loggers are resolved on first use, so
        /// instances made before that log nowhere until the factory is set.
        /// </summary>
        internal static ILoggerFactory Factory { get; set; }

        private readonly string m_category;
        private ILogger m_logger;

        public Log([CallerFilePath] string sourceFilePath = "")
        {
            // The path may come from another OS, so both separators are honoured.
            string file = sourceFilePath.Substring(sourceFilePath.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            m_category = "AggregationServer." + Path.GetFileNameWithoutExtension(file);
        }

        public ILogger Do
        {
            get
            {
                if (m_logger == null && Factory != null)
                {
                    m_logger = Factory.CreateLogger(m_category);
                }
                return m_logger ?? NullLogger.Instance;
            }
        }

        public void LogContextualTrace(InOut inOut, string detail = null, [CallerMemberName] string member = "")
        {
            LogContextualTrace(inOut.ToString(), detail, member);
        }

        public void LogContextualTrace(string message, string detail = null, [CallerMemberName] string member = "")
        {
            Do.LogTrace("{Member}: {Message} {Detail}", member, message, detail);
        }
    }
}
