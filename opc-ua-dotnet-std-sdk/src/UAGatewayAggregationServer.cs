/*
 * Runs an OPC UA aggregation server that plugs user-identity validation, certificate-rejection
 * logging and session tracking into the base server's managers. The constructor binds the
 * validator's permission check and builds a file-backed namespace URI cache. CreateSessionManager
 * attaches handlers to impersonation, session activation, session closing and certificate
 * validation. On each activation or closing, the session count is re-read from the session manager
 * and pushed over the optional gRPC client. When node managers start, the namespace table is
 * logged, extended with the gateway URI, merged with the cached URIs and logged again.
 */
namespace opc_ua_dotnet_std_sdk;

using Microsoft.Extensions.Logging;
using AggregationServer;
using Opc.Ua;
using Opc.Ua.Server;
using Serilog;

using common;
using GrpcClient;
using GrpcServer;

public sealed class UAGatewayAggregationServer : AggregationServer
{
    /// <summary>
    /// Supplies both the permission check assigned to CheckUserPermissions and the identity
    /// produced for each impersonation request.
    /// </summary>
    readonly IUserIdentityTokenValidator userIdentityTokenValidator;

    // Reference to the gRPC client
    private readonly IGrpcClient grpcClient;

    private readonly Dictionary<uint, NodeId> subscriptionToSessionMap;

    private readonly object subscriptionToSessionMapLock;

    /// <summary>
    /// grpcClient defaults to null, and every call on it uses the null-conditional operator, so
    /// without it session counts and events are only written to the local log.
    /// </summary>
    public UAGatewayAggregationServer(List<ClientInterfaceConfiguration> clientConfigurations, ApplicationConfiguration serverConfiguration, IUserIdentityTokenValidator userIdentityTokenValidator, IGrpcClient grpcClient = null) : base(clientConfigurations, serverConfiguration, LoggingUtils.Factory)
    {
        this.userIdentityTokenValidator = userIdentityTokenValidator;
        // Assign the gRPC client instance
        this.grpcClient = grpcClient;

        // The validator must not be null, because its method is bound here and it is dereferenced
        // during construction.
        CheckUserPermissions = userIdentityTokenValidator.ValidateUserPermissions;

        // Initialize subscriptionToSessionMap
        subscriptionToSessionMap = new Dictionary<uint, NodeId>();
        subscriptionToSessionMapLock = new object();

        NamespaceURICacheSerializer namespaceURICacheSerializer = new NamespaceURICacheSerializer(
                ProductStrings.CreateProgramDataPath(ProductStrings.ConfigurationsPath, ProductStrings.NamespaceURICacheFileName)
            );
        // The cache is only constructed here; its contents are read later by Load in
        // OnNodeManagerStarted.
        namespaceURICache = new(namespaceURICacheSerializer);
    }

    public bool IsConfigurable
    {
        get
        {
            try
            {
                // Reading ServerInternal can throw ServiceResultException before the server
                // exists; that case is caught and reported as not configurable, so true means the
                // server is both created and running.
                return this.ServerInternal is not null && this.ServerInternal.IsRunning;
            }
            catch (ServiceResultException ex)
            {
                Log.Debug($"[UAGatewayAggregationServer] Server not created: {ex.Message}");
                return false;
            }
        }
    }

    protected override ServerProperties LoadServerProperties()
    {
        ServerProperties properties = new()
        {
            ManufacturerName = "VALBEZA",
            ProductName = "UA Gateway",
            ProductUri = "http://valbeza.com/UAGatewayServer",
        };

        // One version string fills both SoftwareVersion and BuildNumber, and the build date is the
        // executable's last write time in UTC.
        var productVersion = Utilities.GetUAGatewayVersion();

        properties.SoftwareVersion = productVersion;
        properties.BuildNumber = productVersion;
        properties.BuildDate = System.IO.File.GetLastWriteTimeUtc(Environment.ProcessPath);

        return properties;
    }


    protected override SessionManager CreateSessionManager(IServerInternal server, ApplicationConfiguration configuration)
    {
        SessionManager sessionManager = base.CreateSessionManager(server, configuration);
        // Handlers are attached each time a session manager is created, and none are detached
        // here.
        sessionManager.ImpersonateUser += new ImpersonateEventHandler(this.SessionManager_ImpersonateUser);
        sessionManager.SessionClosing += new SessionEventHandler(this.OnUpstreamSessionClosing);
        sessionManager.SessionActivated += new SessionEventHandler(this.OnSessionActivated);
        configuration.CertificateValidator.CertificateValidation += new CertificateValidationEventHandler(this.OnCertificateValidationError);
        
        return sessionManager;
    }

    private void SessionManager_ImpersonateUser(Session session, ImpersonateEventArgs args)
    {
        // The session identity becomes whatever the validator returns for the new token, so
        // rejection or mapping is decided entirely by the validator.
        args.Identity = userIdentityTokenValidator.ValidateUserIdentityToken(args.NewIdentity);
    }

    /// <summary>
    /// Will record error messages when a certificate fails to validate on the UAGateway Server
    /// This is set up here so that certificate validation on the UAGateway server gets recorded
    /// </summary>
    /// <param name="sender">Sender certificate validator</param>
    /// <param name="e">The status code and message for cert validation errors</param>
    private void OnCertificateValidationError(CertificateValidator sender, CertificateValidationEventArgs e)
    {
        // Only untrusted-certificate errors are rejected and logged; for any other status code
        // e.Accept is left as the validator set it.
        if (e.Error.StatusCode == StatusCodes.BadCertificateUntrusted)
        {
            e.Accept = false;
            Log.Information($"Rejected Certificate: {e.Certificate.Subject}");
        }
    }

    /// <summary>
    /// New connections to the local UA server (UA Gateway Server) will be recorded here. 
    /// </summary>
    /// <param name="session">The Session Object which contains details about the client that initiated the session</param>
    /// <param name="reason">The reason that caused the session event</param>
    private void OnSessionActivated(Session session, SessionEventReason reason)
    {
        // The count is recomputed from the session manager at event time rather than incremented,
        // so with three sessions held it sends 3.
        uint sessionCount = System.Convert.ToUInt32(this.ServerInternal.SessionManager.GetSessions().Count);
        this.UpdateSessionCount(sessionCount);
        string sessionCreatedByClientMessage = EventLogMessages.ServerInterfaceSessionCreatedByClient(session.SessionDiagnostics.ClientDescription.ApplicationUri);

        // Unlike UpdateSessionCount, this call has no try block, so an exception from it leaves
        // the handler before the activation is logged.
        grpcClient?.LogEventMessageSync(IPC.UAGToPlugin.LogEventMessageRequest.Types.Type.Info, sessionCreatedByClientMessage);
        Log.Information($"Activated session {session} '{session.Id}' for reason {reason}");
       
    }

    private void OnUpstreamSessionClosing(Session session, SessionEventReason reason)
    {
        // Uses the same recount as activation, so the value sent depends on whether the closing
        // session is still listed when the event fires.
        uint sessionCount = System.Convert.ToUInt32(this.ServerInternal.SessionManager.GetSessions().Count);
        this.UpdateSessionCount(sessionCount);
        Log.Information($"Closed session {session} for reason {reason}");
    }

    private void UpdateSessionCount(uint sessionCount)
    {
        try
        {
            // Send failures are logged and swallowed so that a broken gRPC link does not interrupt
            // session handling.
            grpcClient?.SessionCountChangedSync(sessionCount);
            Log.Information($"Session count updated. Count: {sessionCount}");
        }
        catch (Exception ex)
        {
            Log.Error($"Failed to send session count update. Exception: {ex.Message}");
        }
    }


    protected override SubscriptionManager CreateSubscriptionManager(IServerInternal server, ApplicationConfiguration configuration)
    {
        return base.CreateSubscriptionManager(server, configuration);
    }

    protected override void OnNodeManagerStarted(IServerInternal server)
    {
        Serilog.Log.Information("Default server namespace URIs");
        DumpServerNamespaceURIs(server.NamespaceUris);

        // The gateway URI is appended only if absent, and before the merge, so it is part of the
        // table the cache merges against.
        server.NamespaceUris.GetIndexOrAppend("http://valbeza.com/UA_Gateway");

        // Load the namespace URI cache
        namespaceURICache.Load();

        // Load must have run first so the merge sees cached URIs; the merged table then replaces
        // the server's table through Update.
        NamespaceTable map = namespaceURICache.MergeNamespaceTable(server.NamespaceUris);

        server.NamespaceUris.Update(map.ToArray());

        Serilog.Log.Information("Merged server namespace URIs");
        DumpServerNamespaceURIs(server.NamespaceUris);
    }

    private static void DumpServerNamespaceURIs(NamespaceTable namespaceUris)
    {
        string[] uris = namespaceUris.ToArray();
        // A null or empty table produces a single log line instead of per-index entries.
        if (uris == null || uris.Length == 0)
        {
            Serilog.Log.Information("Namespace table is empty.");
            return;
        }

        for (var ii = 0; ii < uris.Length; ii++)
        {
            Serilog.Log.Information($"Index {ii} URI {uris[ii]}");
        }
    }
}
