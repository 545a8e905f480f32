// Stand-in for the OPC Foundation UA .NET Standard SDK (Opc.Ua, Opc.Ua.Server): ServerBase, ServerProperties, SystemContext, StandardServer, ReverseConnectServer, IServerInternal, ServerInternalData, ServerSystemContext, ServerUtils. Plain in-process behaviour, no network transport: client sessions reach only servers started in this process.
using System.Net;

namespace Opc.Ua
{
    public partial class ServerProperties
    {
        public string ManufacturerName { get; set; }
        public string ProductName { get; set; }
        public string ProductUri { get; set; }
        public string SoftwareVersion { get; set; }
        public string BuildNumber { get; set; }
        public DateTime BuildDate { get; set; }
    }

    /// <summary>A server that runs in process: Start hands the configuration to StartApplication.</summary>
    public partial class ServerBase : IDisposable
    {
        public void Start(ApplicationConfiguration configuration) =>
            StartApplication(configuration ?? throw new ArgumentNullException(nameof(configuration)));

        protected virtual void StartApplication(ApplicationConfiguration configuration) { }

        protected virtual ServerProperties LoadServerProperties() => new ServerProperties();

        public virtual void Stop() { }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing) Stop();
        }
    }

    public partial class SystemContext : ISystemContext
    {
        public INodeIdFactory NodeIdFactory { get; set; }
        public NamespaceTable NamespaceUris { get; set; }
        public TypeTable TypeTable { get; set; }
    }
}

namespace Opc.Ua.Server
{
    public interface IServerInternal
    {
        NamespaceTable NamespaceUris { get; }
        StringTable ServerUris { get; }
        TypeTable TypeTree { get; }
        MasterNodeManager NodeManager { get; }
        DiagnosticsNodeManager DiagnosticsNodeManager { get; }
        ISessionManager SessionManager { get; }
        ISubscriptionManager SubscriptionManager { get; }
        ServerSystemContext DefaultSystemContext { get; }
        ServerProperties ServerDescription { get; }
        object DiagnosticsLock { get; }
        bool IsRunning { get; }
        void ReportEvent(IFilterTarget e);
    }

    /// <summary>The state of a started server; StandardServer fills it while starting.</summary>
    public partial class ServerInternalData : IServerInternal
    {
        public ServerInternalData(ApplicationConfiguration configuration)
        {
            NamespaceUris = new NamespaceTable(new[] { "http://opcfoundation.org/UA/", configuration.ApplicationUri });
            ServerUris = new StringTable(new[] { configuration.ApplicationUri });
            TypeTree = new TypeTable();
            DefaultSystemContext = new ServerSystemContext(this);
            Configuration = configuration;
        }

        internal ApplicationConfiguration Configuration { get; }

        public NamespaceTable NamespaceUris { get; }
        public StringTable ServerUris { get; }
        public TypeTable TypeTree { get; }
        public MasterNodeManager NodeManager { get; internal set; }
        public DiagnosticsNodeManager DiagnosticsNodeManager => NodeManager?.DiagnosticsNodeManager;
        public ISessionManager SessionManager { get; internal set; }
        public ISubscriptionManager SubscriptionManager { get; internal set; }
        public ServerSystemContext DefaultSystemContext { get; }
        public ServerProperties ServerDescription { get; internal set; }
        public object DiagnosticsLock { get; } = new object();
        public bool IsRunning { get; internal set; }

        /// <summary>No event subscribers in process: the report is accepted and dropped.</summary>
        public void ReportEvent(IFilterTarget e) { }
    }

    /// <summary>Starts in process: the hooks run in the SDK's order, without endpoints. Stop allows a new Start.</summary>
    public partial class StandardServer : ServerBase
    {
        private static readonly List<ServerInternalData> s_running = new();
        private readonly object m_lock = new();
        private ServerInternalData m_serverInternal;

        protected ServerInternalData ServerInternal => m_serverInternal ?? throw new ServiceResultException(StatusCodes.BadServerHalted);

        public IServerInternal CurrentInstance => ServerInternal;

        protected override void StartApplication(ApplicationConfiguration configuration)
        {
            lock (m_lock)
            {
                if (m_serverInternal != null) throw new InvalidOperationException("The server is already started.");
                ServerInternalData server = m_serverInternal = new ServerInternalData(configuration);
                try
                {
                    server.NodeManager = CreateMasterNodeManager(server, configuration);
                    server.NodeManager.Startup();
                    server.ServerDescription = LoadServerProperties();
                    server.SessionManager = CreateSessionManager(server, configuration);
                    server.SubscriptionManager = CreateSubscriptionManager(server, configuration);
                    OnNodeManagerStarted(server);
                    server.IsRunning = true;
                    lock (s_running) s_running.Add(server);
                }
                catch
                {
                    Stop();
                    throw;
                }
            }
        }

        protected virtual MasterNodeManager CreateMasterNodeManager(IServerInternal server, ApplicationConfiguration configuration) =>
            new MasterNodeManager(server, configuration, null);

        protected virtual SessionManager CreateSessionManager(IServerInternal server, ApplicationConfiguration configuration) =>
            new SessionManager(server, configuration);

        protected virtual SubscriptionManager CreateSubscriptionManager(IServerInternal server, ApplicationConfiguration configuration) =>
            new SubscriptionManager(server, configuration);

        protected virtual void OnNodeManagerStarted(IServerInternal server) { }

        /// <summary>Deletes the address spaces and drops the server state.</summary>
        public override void Stop()
        {
            ServerInternalData server;
            lock (m_lock)
            {
                server = m_serverInternal;
                m_serverInternal = null;
            }
            if (server == null) return;
            lock (s_running) s_running.Remove(server);
            server.IsRunning = false;
            server.NodeManager?.Shutdown();
        }

        /// <summary>
        /// The running server with a base address on the URL's port and host; localhost, 127.0.0.1 and this machine's
        /// name are one host.
        /// </summary>
        internal static ServerInternalData Find(Uri endpointUrl)
        {
            string name = Dns.GetHostName().ToLowerInvariant();
            string Host(string host) => host is "localhost" or "127.0.0.1" || host == name || host.StartsWith(name + ".") ? "localhost" : host;
            lock (s_running)
            {
                return endpointUrl == null ? null : s_running.FirstOrDefault(server => server.Configuration.ServerConfiguration?.BaseAddresses
                    .Any(a => Uri.TryCreate(a, UriKind.Absolute, out Uri url) && url.Port == endpointUrl.Port && Host(url.Host) == Host(endpointUrl.Host)) == true);
            }
        }
    }

    public partial class ReverseConnectServer : StandardServer
    {
    }

    public partial class ServerSystemContext : SystemContext
    {
        public ServerSystemContext(IServerInternal server)
        {
            NamespaceUris = server.NamespaceUris;
            TypeTable = server.TypeTree;
        }

        public OperationContext OperationContext { get; private set; }

        public ServerSystemContext Copy(OperationContext context)
        {
            var copy = (ServerSystemContext)MemberwiseClone();
            copy.OperationContext = context;
            return copy;
        }

        public ServerSystemContext Copy(ServerSystemContext context) => Copy(context?.OperationContext);
    }

    public static partial class ServerUtils
    {
        /// <summary>
        /// Returns an empty DiagnosticInfo for any non-null error and ignores the server, the
        /// context and the error's content. The SDK builds the DiagnosticInfo from the error,
        /// following the diagnostics the request's context asks for.
        /// </summary>
        public static DiagnosticInfo CreateDiagnosticInfo(IServerInternal server, OperationContext context, ServiceResult error) =>
            error == null ? null : new DiagnosticInfo();
    }
}
