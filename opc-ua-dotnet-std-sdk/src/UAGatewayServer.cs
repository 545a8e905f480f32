/*
 * Runs an OPC UA gateway that grpcServer reconfigures, and sends health, events and connection
 * status out through grpcClient. The constructor loads or writes the server configuration file,
 * sets up certificate validators, checks both application instance certificates and reports
 * Starting or Faulted. Server interface messages are stored under configurationLock and applied on
 * background tasks that QueueConfiguration runs one at a time; each apply stops the server,
 * rewrites the running ServerConfiguration and restarts the aggregation server. Client interface
 * messages go to the aggregation server as mapped connection configurations, and certificate
 * reissue requests delete and recheck a certificate before queuing an apply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AggregationServer;
using common;
using GrpcClient;
using GrpcServer;
using IPC.PluginToUAG;
using IPC.UAGToPlugin;
using kepserver_ua_connection;
using opc_ua_dotnet_std_core_sdk;
using Opc.Ua;
using Opc.Ua.Configuration;
using Polly;
using Serilog;
using Serilog.Events;
using UserTokenPolicy = Opc.Ua.UserTokenPolicy;

namespace opc_ua_dotnet_std_sdk
{
    /// <summary>
    /// Start only starts grpcServer. The OPC UA server itself is started by the first successful
    /// apply of a server interface configuration, and Stop shuts down both.
    /// </summary>
    public class UAGatewayServer : IUAGatewayServer, IDisposable
    {
        /// <summary>
        /// Lifetime in months passed to every application instance certificate check.
        /// </summary>
        private const ushort AppInstanceCertLifeTimeMonths = 36;

        /// <summary>
        /// Source of inbound configuration and certificate reissue messages; Start and Stop start
        /// and stop it.
        /// </summary>
        private readonly GrpcServer.IGrpcServer grpcServer;
        /// <summary>
        /// Outbound channel for health, events and connection status; every call on it in this
        /// class goes through ?., so it may be null.
        /// </summary>
        private readonly GrpcClient.IGrpcClient grpcClient;
        /// <summary>
        /// Guards serverInterfaceConfig, clientInterfaceConfig and the apply-task bookkeeping in
        /// QueueConfiguration. The security policy, base address and token policy mappers hold it
        /// only while copying the received request into SDK types, not for the whole apply.
        /// </summary>
        private readonly object configurationLock = new object();
        /// <summary>
        /// Latest server interface message, replaced whole on each receipt;
        /// ServerInterfaceConfigReceived treats a null request inside it as nothing received yet.
        /// </summary>
        private GrpcServer.GrpcServer.OnServerInterfaceConfigReceivedEventArgs serverInterfaceConfig =
            new GrpcServer.GrpcServer.OnServerInterfaceConfigReceivedEventArgs();

        /// <summary>
        /// Latest client interface request, replaced on each receipt and read by
        /// MapClientInterfaceConfigurations.
        /// </summary>
        private ClientInterfaceRequest clientInterfaceConfig = new ClientInterfaceRequest();
        private readonly IUserIdentityTokenValidator userIdentityTokenValidator;
        /// <summary>
        /// The gateway's own instance; its ApplicationConfiguration is the live server
        /// configuration that every apply rewrites.
        /// </summary>
        private readonly ApplicationInstance applicationInstance;
        /// <summary>
        /// Created once in the constructor and started again with the same object by each apply.
        /// </summary>
        private readonly UAGatewayAggregationServer aggregationServer;
        /// <summary>
        /// Set only after grpcServer.Start returns and cleared by Stop, so grpcServer starts at
        /// most once between Stops, and Stop does nothing before a successful Start.
        /// </summary>
        private bool isRunning;
        /// <summary>
        /// Last apply started by QueueConfiguration, or the continuation chained onto it; null
        /// until the first queue call.
        /// </summary>
        private Task applyConfigurationTask;
        /// <summary>
        /// True while a follow-up apply is chained but has not begun, so further requests do not
        /// chain more.
        /// </summary>
        private bool continuationTriggered;
        private bool disposedValue;
        /// <summary>
        /// Used for the client interface certificate and outgoing connections. The constructor
        /// points its ServerConfiguration at the server instance's object, so both see the same
        /// base addresses.
        /// </summary>
        private ApplicationConfiguration clientApplicationConfiguration;
        /// <summary>
        /// Holds the user issuer, trusted user and rejected stores that the X509 user token
        /// validator is loaded from.
        /// </summary>
        private ApplicationConfiguration x509UserApplicationConfiguration;
        /// <summary>
        /// Turns client interface status events into event log messages sent through
        /// SendEventMessage.
        /// </summary>
        private ClientIntfStatusEventLogger clientInterfaceStatusEventLogger;
        /// <summary>
        /// Turns client interface status events into per-connection status updates sent through
        /// SendConnectionStatusUpdate.
        /// </summary>
        private ClientIntfConnectionStatus clientInterfaceConnectionStatus;
        /// <summary>
        /// Told to refresh its certificate after each client interface certificate check that does
        /// not throw.
        /// </summary>
        private readonly IMelvilinUAServer melvilinUaServer;

        /// <summary>
        /// Builds a ClientAndServer instance named UA Gateway with config section UAGateway and
        /// passes it to the internal constructor, which does all the setup.
        /// </summary>
        public UAGatewayServer(IUserIdentityTokenValidator userIdentityTokenValidator,
            GrpcServer.IGrpcServer grpcServer,
            GrpcClient.IGrpcClient grpcClient,
            IMelvilinUAServer melvilinUaServer)
            : this(userIdentityTokenValidator,
                new ApplicationInstance
                {
                    ApplicationName = "UA Gateway",
                    ApplicationType = ApplicationType.ClientAndServer,
                    ConfigSectionName = "UAGateway"
                },
                grpcServer, grpcClient, melvilinUaServer)
        {
        }

        /// <summary>
        /// grpcServer, applicationInstance, userIdentityTokenValidator and melvilinUaServer are
        /// used here or in the certificate checks without null checks, so they must be non-null;
        /// grpcClient is only called through ?. in this class.
        /// </summary>
        internal UAGatewayServer(IUserIdentityTokenValidator userIdentityTokenValidator,
            ApplicationInstance applicationInstance,
            GrpcServer.IGrpcServer grpcServer,
            GrpcClient.IGrpcClient grpcClient,
            IMelvilinUAServer melvilinUaServer)
        {
            this.melvilinUaServer = melvilinUaServer;
            this.grpcServer = grpcServer;
            grpcServer.OnServerInterfaceConfigReceived += OnServerInterfaceConfigReceived;
            // Assigned rather than added, so it replaces any earlier handler, and its bool result
            // goes back to grpcServer.
            grpcServer.OnClientInterfaceReceived = OnClientInterfaceReceived;
            grpcServer.OnGenerateAppInstanceCert += OnGenerateAppInstanceCert;
            this.grpcClient = grpcClient;
            this.userIdentityTokenValidator = userIdentityTokenValidator;
            this.applicationInstance = applicationInstance;

            //If no server configuration is present, build one
            string configFilePath = ProductStrings.CreateProgramDataPath(ProductStrings.ConfigurationsPath,
                ProductStrings.ServerConfigurationFileName);
            // On first run, writes the default server interface configuration to disk so that the
            // load below has a file to read.
            if (!File.Exists(configFilePath))
            {
                DefaultApplicationConfiguration.CreateDefaultServerInterfaceApplicationConfiguration()
                    .SaveToFile(configFilePath);
            }

            FileInfo file = new FileInfo(configFilePath);
            // LoadWithNoValidation skips the SDK validation step; the certificate validator is
            // replaced right after with the gateway's own.
            applicationInstance.ApplicationConfiguration = ApplicationConfiguration.LoadWithNoValidation(file,
                typeof(ApplicationConfiguration));
            applicationInstance.ApplicationConfiguration.CertificateValidator = new UAGatewayCertificateValidator(
                applicationInstance.ApplicationConfiguration);

            // These three values are forced after every load, so the file's values for them have
            // no effect: SHA1-signed certificates are not rejected on that ground, the own
            // certificate is not added to the trusted store, and untrusted certificates are not
            // auto-accepted.
            applicationInstance.ApplicationConfiguration.SecurityConfiguration.RejectSHA1SignedCertificates = false;
            applicationInstance.ApplicationConfiguration.SecurityConfiguration.AddAppCertToTrustedStore = false;
            applicationInstance.ApplicationConfiguration.SecurityConfiguration.AutoAcceptUntrustedCertificates = false;

            // create the client application configurations
            clientApplicationConfiguration = DefaultApplicationConfiguration.CreateDefaultClientInterfaceApplicationConfiguration();
            // Shares the same ServerConfiguration object, not a copy. The client certificate check
            // therefore uses the server's base addresses, and later writes through either
            // configuration are seen by both.
            clientApplicationConfiguration.ServerConfiguration = applicationInstance.ApplicationConfiguration.ServerConfiguration;
            clientApplicationConfiguration.CertificateValidator =
                new UAGatewayCertificateValidator(clientApplicationConfiguration);
            // Loads the trust lists from the client configuration into the new validator before
            // anything uses it.
            clientApplicationConfiguration.CertificateValidator.Update(clientApplicationConfiguration);
            x509UserApplicationConfiguration = DefaultApplicationConfiguration.CreateDefaultX509UserApplicationConfiguration();
            // A separate validator for X509 user identity tokens, loaded only with the user
            // issuer, trusted user and rejected stores; ApplyServerInterfaceConfiguration reloads
            // it when a certificate token policy is configured.
            UAGatewayCertificateValidator validator = new UAGatewayCertificateValidator(x509UserApplicationConfiguration);
            validator.Update(x509UserApplicationConfiguration.SecurityConfiguration.UserIssuerCertificates,
                x509UserApplicationConfiguration.SecurityConfiguration.TrustedUserCertificates,
                x509UserApplicationConfiguration.SecurityConfiguration.RejectedCertificateStore);
            userIdentityTokenValidator.X509UserCertificateValidator = validator;

            // Created with no client interfaces; connections arrive later through
            // OnClientInterfaceReceived, and the server is only started by StartAggregationServer
            // during an apply.
            aggregationServer = new UAGatewayAggregationServer(new List<ClientInterfaceConfiguration>(),
                clientApplicationConfiguration,
                this.userIdentityTokenValidator,
                grpcClient);
            // Status events raised by the aggregation server reach the two helpers created next,
            // through ClientInterfaceStatusEvent_StatusUpdate.
            aggregationServer.ClientInterfaceStatusEvent += ClientInterfaceStatusEvent_StatusUpdate;
            clientInterfaceStatusEventLogger = new ClientIntfStatusEventLogger(SendEventMessage);
            clientInterfaceConnectionStatus = new ClientIntfConnectionStatus(SendConnectionStatusUpdate);

            // The client certificate is checked only when the server certificate check returns
            // null. A failing server check therefore also skips the client check and
            // melvilinUaServer's certificate update, and at most one error becomes the Faulted
            // reason.
            string error = CheckServerInterfaceApplicationInstanceCertificate();
            if (error == null)
            {
                error = CheckClientInterfaceApplicationInstanceCertificate();
                if (error == null)
                {
                    // Either the server interface app cert and the client interface app cert were
                    // found/allowed, so the server can be considered healthy from the instance cert
                    // validation point of view.
                    grpcClient?.UpdateHealthSync(HealthStatusRequest.Types.Status.Starting, "");
                }
            }

            if (error != null)
            {
                // The server interface app cert or the client interface app cert were
                // not found/allowed, so the server cannot be considered healthy from
                // the instance cert validation point of view. The server will still
                // start to allow admin actions such as generate app instance cert,
                // and update cert manager configuration
                grpcClient?.UpdateHealthSync(HealthStatusRequest.Types.Status.Faulted, error);
            }
        }

        /// <summary>
        /// Stores the whole event args under the lock and queues an apply. The apply runs on a
        /// background task, so this returns before the server is reconfigured.
        /// </summary>
        public void OnServerInterfaceConfigReceived(object sender,
            GrpcServer.GrpcServer.OnServerInterfaceConfigReceivedEventArgs args)
        {
            // obtain lock to start working with shared variables
            lock (configurationLock)
            {
                serverInterfaceConfig = args;
            }

            // Called outside the lock; QueueConfiguration takes the same lock itself.
            QueueConfiguration();
        }

        /// <summary>
        /// Returns false if the aggregation server never became configurable or the mapping threw
        /// ServiceResultException. Otherwise it returns true, even when no server interface
        /// configuration has arrived and the request is only stored.
        /// </summary>
        public bool OnClientInterfaceReceived(ClientInterfaceRequest request)
        {
            // Check aggregation server status before checking status
            // The aggregation server is created asynchronously, so check
            // its status before checking that all connections are down
            // These checks are to make sure a client interface reconfiguration
            // is not requested before the initial configuration is applied in
            // applicationInstance.Start BEFORE creating the aggregation server
            // Retry 5 times over 200ms, 400ms, 800ms, 1600ms, 3200ms

            Policy<bool> policy = Policy
                .HandleResult<bool>(b => b == false)
                .WaitAndRetry(5, retryAttempt =>
                    TimeSpan.FromMilliseconds(100 * Math.Pow(2, retryAttempt)));
            // The policy retries while the result is false: one first try plus five retries, with
            // waits of 100 × 2^attempt ms for attempts 1 to 5. The caller's thread can therefore
            // block about 6.2 seconds over six checks before false is returned.
            bool isAggregationServerConfigurable = policy.Execute(() =>
            {
                Log.Debug("[UAGatewayServer] Checking aggregation server status");
                return aggregationServer.IsConfigurable;
            });

            if (!isAggregationServerConfigurable)
            {
                Log.Debug(
                    "[UAGatewayServer] Aborting processing of client interface configuration due to aggregation server not created");
                return false;
            }

            // obtain lock to start working with shared variables
            lock (configurationLock)
            {
                // Stored before the server-config check, so a request that arrives first is kept,
                // but this call does not send it on.
                clientInterfaceConfig = request;
            }

            try
            {
                // Without a server interface configuration nothing is sent to the aggregation
                // server, and the method still returns true.
                if (ServerInterfaceConfigReceived())
                {
                    // The full mapped list is handed over each time, minus skipped
                    // self-connections and entries with unsupported identity policies.
                    aggregationServer.SetClientInterfaceConfigurations(
                        GetClientConfigurations(MapClientInterfaceConfigurations()));
                }
            }
            catch (ServiceResultException e)
            {
                Log.Error("[UAGatewayServer]Unexpected error processing client interface configuration $" +
                          e.Message);
                return false;
            }

            return true;
        }

        public void OnGenerateAppInstanceCert(object sender, GrpcServer.GrpcServer.OnGenerateAppInstanceCertEventArgs args)
        {
            // Only the two reissue types are handled; any other value is logged and returns
            // without queuing an apply.
            CertificateReissueRequestType requestType = args.request.CertificateReissueRequestType;
            switch (requestType)
            {
                case CertificateReissueRequestType.ReissueServerInterfaceCert:
                    GenerateServerInterfaceAppInstanceCertificate();
                    break;
                case CertificateReissueRequestType.ReissueClientInterfaceCert:
                    GenerateClientInterfaceAppInstanceCertificate();
                    break;
                default:
                    Log.Information(
                        $"Error generating app instance certificate for request type '{requestType}', unexpected enum value");
                    return;
            }

            Log.Information("Applying the new app instance certificate and restarting the server...");

            // GetServerAppInstance and GetClientAppInstance reset the shared base addresses from
            // the file. When a server interface configuration has been received, this apply puts
            // the received addresses back and restarts the server with the new certificate.
            QueueConfiguration();
        }

        #region UAGatewayServer Operational Actions

        /// <summary>
        /// Start UA Gateway.
        /// </summary>
        public bool Start()
        {
            try
            {
                // Only the first call starts grpcServer. If grpcServer.Start throws, isRunning
                // stays false and a later call tries again.
                if (!isRunning)
                {
                    grpcServer.Start();
                    isRunning = true;
                }

                // Sent on every call that reaches this line, including repeat calls while already
                // running.
                grpcClient?.LogEventMessageSync(LogEventMessageRequest.Types.Type.ServerIntfEventOut,
                    "Using " + System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription);

                return true;
            }
            catch (IOException ex)
            {
                // Only this HResult is reported upstream as a port collision on grpcServer.Port,
                // with Faulted health and an error event. Any other IOException is only logged
                // locally, and exceptions of other types are not caught here.
                if (ex.HResult == -2146232800)
                {
                    string message = $"Startup failed. Port collision on UA Gateway Inbound Port : {grpcServer.Port}.";
                    grpcClient?.UpdateHealthSync(HealthStatusRequest.Types.Status.Faulted, message);
                    grpcClient?.LogEventMessageSync(LogEventMessageRequest.Types.Type.Error, message);
                }
                else
                {
                    Log.Error("Exception thrown on StartGateway! Exception: " + ex.Message);
                }
            }

            // Reached only after a caught IOException.
            return false;
        }

        public void Stop()
        {
            // Does nothing unless Start succeeded; the OPC UA server is stopped only if an apply
            // has created one.
            if (isRunning)
            {
                grpcServer.Stop();
                if (applicationInstance.Server != null)
                {
                    applicationInstance.Stop();
                }

                isRunning = false;
            }
        }

        #endregion

        #region App Instance Certificate Alarms Management

        /// <summary>
        /// Returns null when the certificate passes; otherwise it returns the error text, after
        /// also sending it as an error event. The suppression handler is attached only for this
        /// check and detached in finally, so later validations through the same validator do not
        /// get its leniency.
        /// </summary>
        internal virtual string CheckServerInterfaceApplicationInstanceCertificate()
        {
            ApplicationInstance serverAppInstance = GetServerAppInstance();
            string error = null;
            try
            {
                serverAppInstance.ApplicationConfiguration.CertificateValidator.CertificateValidation +=
                    SuppressedServerInterfaceAppInstanceCertErrorsWarning;
                // RunSync blocks this thread until the async certificate check finishes.
                AsyncUtils.RunSync(() => serverAppInstance.CheckApplicationInstanceCertificates(
                    false, AppInstanceCertLifeTimeMonths));
            }
            catch (ServiceResultException ex)
            {
                error = EventLogMessages.ApplicationInstanceCertInvalid(
                    EventLogMessages.InstanceCertificateType.ServerInterface, ex);
                // Sent right away, and also returned so that the constructor can use it as the
                // Faulted reason.
                SendEventMessage(LogEventMessageRequest.Types.Type.Error, error);
            }
            finally
            {
                serverAppInstance.ApplicationConfiguration.CertificateValidator.CertificateValidation -=
                    SuppressedServerInterfaceAppInstanceCertErrorsWarning;
            }

            return error;
        }

        /// <summary>
        /// Same pattern as the server check, but on the client configuration; on success it also
        /// tells melvilinUaServer to pick up the certificate.
        /// </summary>
        internal virtual string CheckClientInterfaceApplicationInstanceCertificate()
        {
            ApplicationInstance clientAppInstance = GetClientAppInstance();
            string error = null;
            try
            {
                clientAppInstance.ApplicationConfiguration.CertificateValidator.CertificateValidation +=
                    SuppressedClientInterfaceAppInstanceCertErrorsWarning;
                AsyncUtils.RunSync(() => clientAppInstance.CheckApplicationInstanceCertificates(
                    false, AppInstanceCertLifeTimeMonths));

                // notify the melvilinUaServer of the updated certificate
                melvilinUaServer.UpdateCertificate();
            }
            catch (ServiceResultException ex)
            {
                error = EventLogMessages.ApplicationInstanceCertInvalid(
                    EventLogMessages.InstanceCertificateType.ClientInterface, ex);
                SendEventMessage(LogEventMessageRequest.Types.Type.Error, error);
            }
            finally
            {
                clientAppInstance.ApplicationConfiguration.CertificateValidator.CertificateValidation -=
                    SuppressedClientInterfaceAppInstanceCertErrorsWarning;
            }

            return error;
        }

        /// <summary>
        /// Deletes the server interface certificate, runs the normal check without it and logs
        /// whether that check passed; the caller then queues an apply.
        /// </summary>
        private void GenerateServerInterfaceAppInstanceCertificate()
        {
            ApplicationInstance tempAppInstance = GetServerAppInstance();

            AsyncUtils.RunSync(() =>
                tempAppInstance.DeleteApplicationInstanceCertificate());
            string error = CheckServerInterfaceApplicationInstanceCertificate();
            Log.Information("{0} a new server interface app instance certificate.",
                error == null ? "Generated" : "Failed to generate");
        }

        /// <summary>
        /// Same as the server variant, but on the client configuration; a passing check also
        /// triggers melvilinUaServer's certificate update.
        /// </summary>
        private void GenerateClientInterfaceAppInstanceCertificate()
        {
            ApplicationInstance tempAppInstance = GetClientAppInstance();

            AsyncUtils.RunSync(() =>
                tempAppInstance.DeleteApplicationInstanceCertificate());
            string error = CheckClientInterfaceApplicationInstanceCertificate();
            Log.Information("{0} a new client interface app instance certificate.",
                error == null ? "Generated" : "Failed to generate");
        }

        /// <summary>
        /// Wraps the shared clientApplicationConfiguration in a temporary Client instance. Its
        /// ServerConfiguration is the server instance's object, so the base address write below
        /// also replaces the running server's base addresses with those from the file.
        /// </summary>
        private ApplicationInstance GetClientAppInstance()
        {
            ApplicationInstance tempAppInstance = new ApplicationInstance
            {
                ApplicationName = "Client Interface",
                ApplicationType = ApplicationType.Client,
                ConfigSectionName = "ClientInterface",
            };

            tempAppInstance.ApplicationConfiguration = this.clientApplicationConfiguration;

            // Use same base addresses as server settings for client app instance (certificate)
            string configFilePath = ProductStrings.CreateProgramDataPath(ProductStrings.ConfigurationsPath,
                ProductStrings.ServerConfigurationFileName);
            // Base addresses come from the saved file when it exists, or from the built-in
            // defaults otherwise.
            if (File.Exists(configFilePath))
            {
                ApplicationConfiguration applicationConfiguration =
                    ApplicationConfiguration.LoadWithNoValidation(new FileInfo(configFilePath),
                        typeof(ApplicationConfiguration));
                tempAppInstance.ApplicationConfiguration.ServerConfiguration.BaseAddresses =
                    applicationConfiguration.ServerConfiguration.BaseAddresses;
            }
            else
            {
                tempAppInstance.ApplicationConfiguration.ServerConfiguration.BaseAddresses =
                    new StringCollection(DefaultApplicationConfiguration.DefaultServerInterfaceBaseAddresses);
            }

            return tempAppInstance;
        }

        /// <summary>
        /// Wraps the live server configuration object, not a copy, so the base addresses read from
        /// the file replace the running ones until the next apply sets them again.
        /// </summary>
        private ApplicationInstance GetServerAppInstance()
        {
            ApplicationInstance tempAppInstance = new ApplicationInstance
            {
                ApplicationName = "Server Interface",
                ApplicationType = ApplicationType.Server,
                ConfigSectionName = "ServerInterface",
            };

            tempAppInstance.ApplicationConfiguration = applicationInstance.ApplicationConfiguration;

            string configFilePath = ProductStrings.CreateProgramDataPath(ProductStrings.ConfigurationsPath,
                ProductStrings.ServerConfigurationFileName);
            if (File.Exists(configFilePath))
            {
                ApplicationConfiguration applicationConfiguration =
                    ApplicationConfiguration.LoadWithNoValidation(new FileInfo(configFilePath),
                        typeof(ApplicationConfiguration));
                tempAppInstance.ApplicationConfiguration.ServerConfiguration.BaseAddresses =
                    applicationConfiguration.ServerConfiguration.BaseAddresses;
            }
            else
            {
                tempAppInstance.ApplicationConfiguration.ServerConfiguration.BaseAddresses =
                    new StringCollection(DefaultApplicationConfiguration.DefaultServerInterfaceBaseAddresses);
            }

            return tempAppInstance;
        }

        #endregion

        #region Server Interfaces Configuration

        /// <summary>
        /// Starts applicationInstance with the same aggregationServer object on every apply, and
        /// blocks until Start finishes.
        /// </summary>
        internal virtual void StartAggregationServer()
        {
            //start the aggregation server
            AsyncUtils.RunSync(() => applicationInstance.Start(aggregationServer));
        }

        private void QueueConfiguration()
        {
            // If no apply is pending, or the last one has finished, start a fresh apply at once.
            // Otherwise at most one follow-up is chained onto the running one. Any further
            // requests fold into that follow-up, which reads the latest config when it runs.
            // Requests on other threads check and set applyConfigurationTask and
            // continuationTriggered one at a time, under configurationLock.
            lock (configurationLock)
            {
                // Example: request A finds no task and starts apply A; B arrives during A and
                // chains follow-up F; C arrives before F begins, sees the flag and adds nothing; F
                // then reads C's configuration.
                if (applyConfigurationTask == null || (applyConfigurationTask?.IsCompleted ?? false))
                {
                    applyConfigurationTask = Task.Run(ApplyServerInterfaceConfiguration);
                }
                else if (!continuationTriggered)
                {
                    continuationTriggered = true;

                    // The continuation clears the flag before starting a new apply. So a request
                    // that arrives while the follow-up runs can chain one more pass. The apply runs
                    // inside the continuation, so applyConfigurationTask completes only when that
                    // apply has finished.
                    applyConfigurationTask = applyConfigurationTask.ContinueWith(antecedent =>
                    {
                        continuationTriggered = false;
                        ApplyServerInterfaceConfiguration();
                    });
                }
            }
        }

        /// <summary>
        /// Returns at once until a server interface configuration exists. Otherwise it reports
        /// Configuring, stops any running server, rewrites the running configuration, reloads the
        /// validators, starts the aggregation server, and reports Running only if every step
        /// succeeded; each failure path reports Faulted and returns first.
        /// </summary>
        private void ApplyServerInterfaceConfiguration()
        {
            if (!ServerInterfaceConfigReceived())
            {
                return;
            }

            grpcClient?.UpdateHealthSync(HealthStatusRequest.Types.Status.Configuring, "");

            // Stops the server from the previous apply so the new configuration takes effect on
            // the next start; a null Server means none has been started yet.
            if (applicationInstance.Server != null)
            {
                applicationInstance?.Stop();
            }

            try
            {
                // Attached for this apply only. It accepts exactly the host-name mismatch error
                // while the validator is updated and the server starts with the new base
                // addresses.
                applicationInstance.ApplicationConfiguration.CertificateValidator.CertificateValidation +=
                    OnServerEndpointAdapterUpdatedValidationError;

                // May throw InvalidOperationException for an empty token policy list, after the
                // security policies and base addresses have already been written.
                UpdateServerInterfaceConfigurationProperties();

                // Reloads the trust lists into the server validator from the configuration just
                // updated.
                AsyncUtils.RunSync(() =>
                    applicationInstance.ApplicationConfiguration.CertificateValidator.Update(applicationInstance.
                        ApplicationConfiguration));

                // The X509 user validator is refreshed only when some token policy accepts
                // certificates and the validator is a UAGatewayCertificateValidator; otherwise it
                // keeps the lists loaded earlier.
                if (applicationInstance.ApplicationConfiguration.ServerConfiguration.UserTokenPolicies.Any(x => x.TokenType == UserTokenType.Certificate))
                {
                    if (this.userIdentityTokenValidator.X509UserCertificateValidator is UAGatewayCertificateValidator gatewayCertificateValidator)
                    {
                        gatewayCertificateValidator.Update(
                            this.x509UserApplicationConfiguration.SecurityConfiguration.UserIssuerCertificates,
                            this.x509UserApplicationConfiguration.SecurityConfiguration.TrustedUserCertificates,
                            this.x509UserApplicationConfiguration.SecurityConfiguration.RejectedCertificateStore
                        );
                    }
                }

                // Logs each simple setting that differs from the defaults, after all the mappers
                // have run.
                LogServerInterfaceConfiguration(applicationInstance.ApplicationConfiguration.ServerConfiguration,
                    Log.Logger);

                try
                {
                    // Any ServiceResultException from starting is caught and reported as Faulted:
                    // the listener-socket failure with its own event message, the others with
                    // their message.
                    StartAggregationServer();

                }
                catch (ServiceResultException ex)
                {
                    // display error
                    if (ex.StatusCode == StatusCodes.BadNoCommunication && ex.Message.Equals("Failed to establish tcp listener sockets for Ipv4 and IPv6.")){
                        // Reached only when both the status code and the exact message text match;
                        // any other wording takes the generic branch.
                        string error = EventLogMessages.InvalidServerEndpointFailureError(ex);
                        SendEventMessage(LogEventMessageRequest.Types.Type.Error, error);
                        grpcClient?.UpdateHealthSync(HealthStatusRequest.Types.Status.Faulted, error);
                    }
                    else
                    {
                        grpcClient?.UpdateHealthSync(HealthStatusRequest.Types.Status.Faulted, ex.Message);
                    }
                    // Returning skips the Running report; finally still detaches the host-name
                    // handler.
                    return;
                }
                
            }
            catch (InvalidOperationException ex)
            {
                // An invalid configuration, such as an empty user token policy list, leaves the
                // server stopped and is reported as Faulted.
                grpcClient?.UpdateHealthSync(HealthStatusRequest.Types.Status.Faulted, ex.Message);
                return;
            }
            finally
            {
                // Runs on every path, so the host-name leniency never lasts beyond this apply.
                applicationInstance.ApplicationConfiguration.CertificateValidator.CertificateValidation -=
                    OnServerEndpointAdapterUpdatedValidationError;
            }

            // Reached only when StartAggregationServer returned normally.
            Log.Information("Internal server started...");
            grpcClient?.UpdateHealthSync(HealthStatusRequest.Types.Status.Running, "");
        }

        /// <summary>
        /// Turns each mapped connection into a ClientInterfaceConfiguration with a UA TCP endpoint,
        /// in input order. Entries with an unsupported identity policy are logged and left out, so
        /// the result can be shorter than the input; an empty input gives an empty list.
        /// </summary>
        private static List<ClientInterfaceConfiguration> GetClientConfigurations(
            IEnumerable<ClientInterfaceConnectionConfiguration> configurations)
        {
            List<ClientInterfaceConfiguration> clientConfigurations = new List<ClientInterfaceConfiguration>();

            foreach (ClientInterfaceConnectionConfiguration configuration in configurations)
            {
                // SecurityMode is a numeric cast, so messageMode must use the same values as
                // MessageSecurityMode.
                EndpointDescription endpoint = new EndpointDescription
                {
                    TransportProfileUri = Profiles.UaTcpTransport,
                    EndpointUrl = configuration.UrlName,
                    SecurityMode = (MessageSecurityMode)configuration.messageMode,
                    SecurityPolicyUri = ClientInterfaceConnectionConfiguration.GetSecurityPolicyURI(configuration
                        .securityPolicy)
                };
                // Computed from the mode and policy URI set just above, so it must come after
                // them.
                endpoint.SecurityLevel =
                    ServerSecurityPolicy.CalculateSecurityLevel(endpoint.SecurityMode, endpoint.SecurityPolicyUri);
                // The order here fixes the indices used below: 0 Anonymous, 1 UserName, 2
                // Certificate; no case below selects index 2.
                endpoint.UserIdentityTokens = new UserTokenPolicyCollection
                {
                    new UserTokenPolicy(UserTokenType.Anonymous),
                    new UserTokenPolicy(UserTokenType.UserName),
                    new UserTokenPolicy(UserTokenType.Certificate)
                };

                ConfiguredEndpoint configuredEndpoint = new ConfiguredEndpoint();
                // Copies the endpoint description, including the three token policies, into the
                // configured endpoint before a policy is selected.
                configuredEndpoint.Update(endpoint);

                switch (configuration.userIdentityPolicy)
                {
                    case UserIdentityPolicy.Anonymous:
                        // A null identity with index 0 selects the anonymous token.
                        configuredEndpoint.UserIdentity = null;
                        configuredEndpoint.SelectedUserTokenPolicyIndex = 0;
                        break;
                    case UserIdentityPolicy.UserName:
                        configuredEndpoint.UserIdentity =
                            new UserIdentity(configuration.Username, configuration.Password).GetIdentityToken();
                        // Index 1 is the UserName entry; SelectedUserTokenPolicy reads it back so
                        // that its token SecurityPolicyUri can be overridden next.
                        configuredEndpoint.SelectedUserTokenPolicyIndex = 1;
                        // this is to make sure we send the password unencrypted, otherwise the security library with encrypt the password
                        // and the open62541 stack does not support this
                        // encryption is tricky since the underlying library is not able to get the client certificate for the
                        // selected security policy
                        configuredEndpoint.SelectedUserTokenPolicy.SecurityPolicyUri = SecurityPolicies.Basic256;
                        break;
                    default:
                        Log.Error($"Unsupported UserIdentityPolicy provided: '{configuration.userIdentityPolicy}'");
                        // continue skips the settings copy and the Add, so this connection is
                        // dropped from the result.
                        continue;
                }

                // Copied field by field; any field the request did not set still holds the
                // CommunicationSettings default from MapClientInterfaceConfigurations.
                ClientInterfaceConfiguration.Settings settings = new ClientInterfaceConfiguration.Settings
                {
                    Name = configuration.Settings.Name,
                    SessionTimeout = configuration.Settings.SessionTimeout,
                    PublishingInterval = configuration.Settings.PublishingInterval,
                    SubscriptionLifetime = configuration.Settings.SubscriptionLifetime,
                    MaxMonitoredItemsPerSubscription = configuration.Settings.MaxMonitoredItemsPerSubscription,
                    PassthroughEnabled = configuration.Settings.PassthroughEnabled,
                    MonitoredItemNotificationQueueSize = configuration.Settings.MonitoredItemNotificationQueueSize,
                    DiscardOldest = configuration.Settings.DiscardOldest
                };

                ClientInterfaceConfiguration clientConfiguration = new ClientInterfaceConfiguration(configuredEndpoint, settings);
                clientConfigurations.Add(clientConfiguration);
            }

            return clientConfigurations;
        }

        // This function checks if any static property in the ServerConfiguration 
        // does not match the applicationInstance default. A static property is property that is not assigned
        // an endpoint's configuration object. Each mismatch is logged.
        public static void LogServerInterfaceConfiguration(ServerConfiguration runningConfig,
            ILogger logger)
        {
            // A fresh default configuration is built on every call and used only for comparison.
            ApplicationConfiguration config = DefaultApplicationConfiguration
                .CreateDefaultServerInterfaceApplicationConfiguration();

            // Only properties whose declared type is exactly int, bool or string are compared;
            // collections, other numeric types and nested objects are skipped.
            foreach (System.Reflection.PropertyInfo prop in config.ServerConfiguration.GetType().GetProperties())
            {
                if (prop.PropertyType == typeof(int) ||
                    prop.PropertyType == typeof(bool) ||
                    prop.PropertyType == typeof(string))
                {
                    object defaultConfigValue = prop.GetValue(config.ServerConfiguration);
                    object runningConfigValue = prop.GetValue(runningConfig);

                    // Values are boxed, so Equals compares them by value. Example: an int property
                    // with running value 30000 and default 10000 logs "Name : 30000/10000",
                    // running value first. When both values are null, nothing is logged.
                    if ((defaultConfigValue == null && runningConfigValue != null) ||
                        ((defaultConfigValue != null) && (!defaultConfigValue.Equals(runningConfigValue))))
                    {
                        logger.Write(
                            LogEventLevel.Information,
                            $"[UAGatewayServer]Server Interface Configuration {prop.Name} : {runningConfigValue}/{defaultConfigValue}");
                    }
                }
            }
        }

        /// <summary>
        /// Order matters on failure: if the token policy step throws, the security policies and
        /// base addresses are already replaced, while registration and communication settings keep
        /// their previous values.
        /// </summary>
        private void UpdateServerInterfaceConfigurationProperties()
        {
            ApplyServerInterfaceSecurityPolicies();

            ApplyServerInterfaceBaseAddresses();

            ApplyServerInterfaceUserTokenPolicies();

            ApplyServerInterfaceServerRegistration();

            ApplyServerInterfaceCommunicationConfigurationSettings();
        }

        /// <summary>
        /// Builds one SDK policy per received entry and replaces the whole collection; duplicate
        /// entries in the request stay duplicated.
        /// </summary>
        private void ApplyServerInterfaceUserTokenPolicies()
        {
            List<UserTokenPolicy> userTokenPolicies = new List<UserTokenPolicy>();

            // grab lock to start working with shared variables
            lock (configurationLock)
            {
                // An empty token policy list is rejected with InvalidOperationException, which
                // ApplyServerInterfaceConfiguration reports as Faulted.
                if (serverInterfaceConfig.request.ServerInterfaceConfiguration.UserTokenPolicies.Count != 0)
                {
                    foreach (IPC.PluginToUAG.UserTokenPolicy utp in serverInterfaceConfig.request.ServerInterfaceConfiguration.UserTokenPolicies)
                    {
                        UserTokenPolicy uatp = null;
                        switch (utp.TokenType)
                        {
                            case IPC.PluginToUAG.UserIdentityPolicy.Anonymous:
                                uatp = new UserTokenPolicy()
                                {
                                    TokenType = UserTokenType.Anonymous,
                                    // Set anonymous token policy to enable anonymous identity to connect to the server.
                                    SecurityPolicyUri = SecurityPolicies.None
                                };
                                break;
                            case IPC.PluginToUAG.UserIdentityPolicy.UsernamePassword:
                                uatp = new UserTokenPolicy()
                                {
                                    TokenType = UserTokenType.UserName,
                                    // Set user name token policy to enable user name token identity to connect
                                    // to the server along with its username/password token credentials.
                                    SecurityPolicyUri = SecurityPolicies.Basic256Sha256
                                };
                                break;
                            case IPC.PluginToUAG.UserIdentityPolicy.X509Certificate:
                                uatp = new UserTokenPolicy()
                                {
                                    TokenType = UserTokenType.Certificate,
                                    // Set user certificate token policy to enable user certificate token identity to connect
                                    // to the server along with its x509 certificate token.
                                    SecurityPolicyUri = SecurityPolicies.Basic256Sha256
                                };
                                break;
                        }

                        userTokenPolicies.Add(uatp);
                    }
                }
                else
                {
                    throw new InvalidOperationException("Invalid UserTokenPolicy configuration!");
                }
            }

            // Update running configuration token tailored for Anonymous, UserName, and X509 Certificate-based authentication.
            applicationInstance.ApplicationConfiguration.ServerConfiguration.UserTokenPolicies =
                new UserTokenPolicyCollection(userTokenPolicies);
        }

        private void ApplyServerInterfaceBaseAddresses()
        {
            List<string> baseAddresses = new List<string>();

            // grab lock to start working with shared variables
            lock (configurationLock)
            {
                foreach (IPC.PluginToUAG.BaseAddress ba in
                         serverInterfaceConfig.request.ServerInterfaceConfiguration.BaseAddresses)
                {
                    string fullAdapter;

                    switch (ba.NetworkAdapter.ToLower())
                    {
                        case "all":
                            fullAdapter = string.Format("opc.tcp://{0}:{1}",
                                common.Utilities.GetHostFullyQualifiedDomainName(), ba.Port);
                            break;
                        case "localhost":
                            fullAdapter = string.Format("opc.tcp://127.0.0.1:{0}", ba.Port);
                            break;
                        default:
                            // Any other value is taken as a host name or address and keeps its
                            // original casing.
                            fullAdapter = string.Format("opc.tcp://{0}:{1}", ba.NetworkAdapter, ba.Port);
                            break;
                    }

                    baseAddresses.Add(fullAdapter);
                }
            }

            applicationInstance.ApplicationConfiguration.ServerConfiguration.BaseAddresses =
                new StringCollection(baseAddresses);
        }

        /// <summary>
        /// Maps each received mode and policy pair through Mappings into a ServerSecurityPolicy and
        /// replaces the whole collection; an empty request gives an empty collection, and this
        /// method raises no error for it.
        /// </summary>
        private void ApplyServerInterfaceSecurityPolicies()
        {
            List<ServerSecurityPolicy> securityPolicies = new List<ServerSecurityPolicy>();

            // grab lock to start working with shared variables
            lock (configurationLock)
            {
                foreach (IPC.PluginToUAG.SecurityPolicy sp in
                         serverInterfaceConfig.request.ServerInterfaceConfiguration.SecurityPolicies)
                {
                    ServerSecurityPolicy ssp = new ServerSecurityPolicy()
                    {
                        SecurityMode = Mappings.ServerInterfaceMapMessageMode(sp.MessageMode),
                        SecurityPolicyUri = Mappings.ServerInterfaceMapSecurityPolicy(sp.SecurityPolicy_)
                    };
                    securityPolicies.Add(ssp);
                }
            }

            applicationInstance.ApplicationConfiguration.ServerConfiguration.SecurityPolicies =
                new ServerSecurityPolicyCollection(securityPolicies);
        }

        /// <summary>
        /// Changes MaxRegistrationInterval only when the registration settings, both presence flags
        /// and a positive interval are all there; Enabled then chooses between that interval and 0.
        /// Example: interval 30000 with Enabled false sets 0, and with Enabled true sets 30000. An
        /// interval of 0 leaves the previous value in place.
        /// </summary>
        private void ApplyServerInterfaceServerRegistration()
        {
            if (serverInterfaceConfig.request.ServerInterfaceConfiguration.ServerRegistration != null &&
                serverInterfaceConfig.request.ServerInterfaceConfiguration.ServerRegistration.HasEnabled &&
                serverInterfaceConfig.request.ServerInterfaceConfiguration.ServerRegistration
                    .HasMaxRegistrationIntervalMs &&
                serverInterfaceConfig.request.ServerInterfaceConfiguration.ServerRegistration
                    .MaxRegistrationIntervalMs > 0)
            {
                applicationInstance.ApplicationConfiguration.ServerConfiguration.MaxRegistrationInterval =
                    serverInterfaceConfig.request.ServerInterfaceConfiguration.ServerRegistration.Enabled
                        ? serverInterfaceConfig.request.ServerInterfaceConfiguration.ServerRegistration
                            .MaxRegistrationIntervalMs
                        : 0;
            }
        }

        /// <summary>
        /// Copies each communication limit only when the request marks it as present, so absent
        /// fields keep whatever the running configuration already held from the file or an earlier
        /// apply.
        /// </summary>
        private void ApplyServerInterfaceCommunicationConfigurationSettings()
        {
            if (serverInterfaceConfig.request.ServerInterfaceConfiguration.CommunicationConfig != null)
            {
                if (serverInterfaceConfig.request.ServerInterfaceConfiguration.CommunicationConfig.HasMaxSubscriptionLifetime)
                {
                    applicationInstance.ApplicationConfiguration.ServerConfiguration.MaxSubscriptionLifetime =
                        serverInterfaceConfig.request.ServerInterfaceConfiguration.CommunicationConfig
                            .MaxSubscriptionLifetime;
                }

                if (serverInterfaceConfig.request.ServerInterfaceConfiguration.CommunicationConfig.HasMinSubscriptionLifetime)
                {
                    applicationInstance.ApplicationConfiguration.ServerConfiguration.MinSubscriptionLifetime =
                        serverInterfaceConfig.request.ServerInterfaceConfiguration.CommunicationConfig
                            .MinSubscriptionLifetime;
                }

                if (serverInterfaceConfig.request.ServerInterfaceConfiguration.CommunicationConfig.HasMaxSessionTimeout)
                {
                    applicationInstance.ApplicationConfiguration.ServerConfiguration.MaxSessionTimeout =
                        serverInterfaceConfig.request.ServerInterfaceConfiguration.CommunicationConfig
                            .MaxSessionTimeout;
                }

                if (serverInterfaceConfig.request.ServerInterfaceConfiguration.CommunicationConfig.HasMinSessionTimeout)
                {
                    applicationInstance.ApplicationConfiguration.ServerConfiguration.MinSessionTimeout =
                        serverInterfaceConfig.request.ServerInterfaceConfiguration.CommunicationConfig
                            .MinSessionTimeout;
                }

                if (serverInterfaceConfig.request.ServerInterfaceConfiguration.CommunicationConfig.HasMaxNotificationsPerPublish)
                {
                    applicationInstance.ApplicationConfiguration.ServerConfiguration.MaxNotificationsPerPublish =
                        serverInterfaceConfig.request.ServerInterfaceConfiguration.CommunicationConfig
                            .MaxNotificationsPerPublish;
                }

                if (serverInterfaceConfig.request.ServerInterfaceConfiguration.CommunicationConfig.HasMaxNotificationQueueSize)
                {
                    // The queue size is clamped to the range 0 to 1,000,000,000. Example: a
                    // request of 2,000,000,000 becomes 1,000,000,000, and -5 or 0 becomes 0.
                    int max = (int)1E9;
                    int min = 0;

                    // Cap max notification queue size to prevent excessive resource usage
                    if (serverInterfaceConfig.request.ServerInterfaceConfiguration.CommunicationConfig.MaxNotificationQueueSize >= max)
                    {
                        applicationInstance.ApplicationConfiguration.ServerConfiguration.MaxNotificationQueueSize = max;
                    }
                    else if (serverInterfaceConfig.request.ServerInterfaceConfiguration.CommunicationConfig.MaxNotificationQueueSize <= min)
                    {
                        applicationInstance.ApplicationConfiguration.ServerConfiguration.MaxNotificationQueueSize = min;
                    }
                    // Apply the valid value if it's within range
                    else
                    {
                        applicationInstance.ApplicationConfiguration.ServerConfiguration.MaxNotificationQueueSize =
                            serverInterfaceConfig.request.ServerInterfaceConfiguration.CommunicationConfig
                                .MaxNotificationQueueSize;
                    }
                }
            }
        }

        /// <summary>
        /// Copies each received client interface entry under configurationLock, starting from
        /// CommunicationSettings defaults and overriding only the fields marked present. Entries
        /// whose endpoint is local to the running server's base addresses are reported as a warning
        /// and skipped.
        /// </summary>
        private IEnumerable<ClientInterfaceConnectionConfiguration>
            MapClientInterfaceConfigurations()
        {
            List<ClientInterfaceConnectionConfiguration> configurations =
                new List<ClientInterfaceConnectionConfiguration>();

            // grab lock to start working with shared variables
            lock (configurationLock)
            {
                foreach (ClientInterfaceConfig cic in
                         clientInterfaceConfig.ClientInterfaceConfigurations)
                {
                    ClientInterfaceConnectionConfiguration clientInterfaceConnParams =
                        new ClientInterfaceConnectionConfiguration
                        {
                            UrlName = cic.EndpointURL,
                            messageMode = Mappings.ClientInterfaceMapMessageMode(cic.MessageMode),
                            securityPolicy =
                                Mappings.ClientInterfaceMapSecurityPolicy(cic.SecurityPolicy),
                            userIdentityPolicy = Mappings.MapUserIdentityPolicy(cic.UserIdentityPolicy),
                            Username = cic.Username,
                            Password = cic.Password,
                            Settings = new ClientInterfaceConnectionConfiguration.CommunicationSettings()
                        };

                    // Name is overwritten only when sent; otherwise the CommunicationSettings
                    // default stays.
                    if (cic.Name != null)
                    {
                        clientInterfaceConnParams.Settings.Name = cic.Name;
                    }

                    if (cic.CommunicationConfig != null)
                    {
                        if (cic.CommunicationConfig.HasSessionTimeout)
                        {
                            clientInterfaceConnParams.Settings.SessionTimeout =
                                cic.CommunicationConfig.SessionTimeout;
                        }

                        if (cic.CommunicationConfig.HasPublishingInterval)
                        {
                            clientInterfaceConnParams.Settings.PublishingInterval =
                                cic.CommunicationConfig.PublishingInterval;
                        }

                        if (cic.CommunicationConfig.HasSubscriptionLifetime)
                        {
                            clientInterfaceConnParams.Settings.SubscriptionLifetime =
                                cic.CommunicationConfig.SubscriptionLifetime;
                        }

                        if (cic.CommunicationConfig.HasMaxMonitoredItemsPerSubscription)
                        {
                            clientInterfaceConnParams.Settings.MaxMonitoredItemsPerSubscription =
                                cic.CommunicationConfig.MaxMonitoredItemsPerSubscription;
                        }

                        // Queue size and discard policy are read only when passthrough is present
                        // and false; with passthrough on or absent, they keep their defaults.
                        if (cic.CommunicationConfig.HasPassthroughEnabled)
                        {
                            clientInterfaceConnParams.Settings.PassthroughEnabled =
                                cic.CommunicationConfig.PassthroughEnabled;

                            if (!cic.CommunicationConfig.PassthroughEnabled)
                            {
                                if (cic.CommunicationConfig.HasMonitoredItemNotificationQueueSize)
                                {
                                    clientInterfaceConnParams.Settings.MonitoredItemNotificationQueueSize =
                                        cic.CommunicationConfig.MonitoredItemNotificationQueueSize;
                                }

                                if (cic.CommunicationConfig.HasDiscardPolicy)
                                {
                                    clientInterfaceConnParams.Settings.DiscardOldest =
                                        Mappings.ClientInterfaceMapDiscardPolicyOverride(cic.CommunicationConfig
                                            .DiscardPolicy);
                                }
                            }
                        }
                    }

                    // don't allow self-connecting client interfaces to rabbit hole
                    EndpointUtilities endpointUtilities = new EndpointUtilities(cic.EndpointURL, null);
                    // Compared against the running configuration's base addresses, as last written
                    // by an apply or by GetServerAppInstance or GetClientAppInstance.
                    if (endpointUtilities.IsLocal(applicationInstance.ApplicationConfiguration.ServerConfiguration
                            .BaseAddresses))
                    {
                        string msg = $"Connection to {cic.Name} failed. | The gateway's client is not allowed to connect to its own server endpoint.";
                        SendEventMessage(LogEventMessageRequest.Types.Type.Warning, msg);
                        // continue drops only this entry; the remaining entries are still mapped.
                        continue;
                    }

                    configurations.Add(clientInterfaceConnParams);
                }
            }

            return configurations;
        }

        #endregion

        /// <summary>
        /// This method and SendConnectionStatusUpdate do nothing when grpcClient is null; both are
        /// handed to the status helpers as callbacks.
        /// </summary>
        private void SendEventMessage(LogEventMessageRequest.Types.Type type, string message)
        {
            grpcClient?.LogEventMessageSync(type, message);
        }

        private void SendConnectionStatusUpdate(string connectionName, string status)
        {
            grpcClient?.UpdateClientConnectionStatusSync(connectionName, status);
        }

        /// <summary>
        /// Any exception from logging or from the helpers is caught and logged here, so it does not
        /// propagate back to the aggregation server that raised the event.
        /// </summary>
        private void ClientInterfaceStatusEvent_StatusUpdate(object sender, ClientInterfaceStatusEventArgs e)
        {
            try
            {
                Log.Information(
                    $"*** CLIENT INTERFACE STATUS EVENT *** Type={e.Type}, Endpoint={e.EndpointUrl}, StatusCode={e.StatusCode}, Description={e.Description}");
                // The connection status is updated before the event log message is sent.
                clientInterfaceConnectionStatus.Update(e);
                clientInterfaceStatusEventLogger.LogMessage(e);
            }
            catch (Exception ex)
            {
                Log.Error("[UAGatewayServer]Unexpected error processing client interface status update $" +
                          ex.Message);
            }
        }

        /// <summary>
        /// Every apply and every client interface push depends on this check; it stays false while
        /// serverInterfaceConfig holds no request.
        /// </summary>
        private bool ServerInterfaceConfigReceived()
        {
            // first time received the configuration, it will trigger the configuration flow
            return serverInterfaceConfig.request != null;
        }

        #region IDisposable Support

        /// <summary>
        /// Disposes only the apply task; it does not stop grpcServer or the OPC UA server, which
        /// Stop shuts down. disposedValue makes repeat calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // dispose managed state (managed objects). An apply may still be finishing after
                    // its Running report, and a task that has not completed cannot be disposed.
                    if (applyConfigurationTask?.IsCompleted ?? false)
                    {
                        applyConfigurationTask.Dispose();
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// Accepts only BadCertificateHostNameInvalid, with an information log; every other
        /// validation error keeps its outcome. Attached only inside
        /// ApplyServerInterfaceConfiguration.
        /// </summary>
        private void OnServerEndpointAdapterUpdatedValidationError(CertificateValidator sender, CertificateValidationEventArgs e)
        {
            if (e.Error.StatusCode == StatusCodes.BadCertificateHostNameInvalid)
            {
                Log.Information("Warning: the server '" + e.Certificate.Subject + "' is configured to use a domain that does not appear in the certificate. Error is accepted.");
                e.Accept = true;
            }
        }

        /// <summary>
        /// During an application instance certificate check, accepts five errors with a warning:
        /// the certificate's or issuer's time validity, the host name, and unknown revocation
        /// status of the certificate or its issuer. The warning uses the same message builder as a
        /// hard failure. Other errors are left unaccepted, so the check can still fail on them.
        /// </summary>
        internal void SuppressedAppInstanceCertErrorsWarning(EventLogMessages.InstanceCertificateType instanceCertType,
            CertificateValidator sender, CertificateValidationEventArgs e)
        {
            StatusCode[] statusCodes = new StatusCode[]
            {
                StatusCodes.BadCertificateTimeInvalid,
                StatusCodes.BadCertificateIssuerTimeInvalid,
                StatusCodes.BadCertificateHostNameInvalid,
                StatusCodes.BadCertificateRevocationUnknown,
                StatusCodes.BadCertificateIssuerRevocationUnknown,
            };

            if (statusCodes.Contains(e.Error.StatusCode))
            {
                string error =
                    EventLogMessages.ApplicationInstanceCertInvalid(instanceCertType,
                        new ServiceResultException(e.Error));
                SendEventMessage(LogEventMessageRequest.Types.Type.Warning, error);
                e.Accept = true;
            }
        }

        /// <summary>
        /// Tags warnings with the server interface type;
        /// CheckServerInterfaceApplicationInstanceCertificate attaches and detaches this exact
        /// method, so the removal in finally matches the addition.
        /// </summary>
        internal void SuppressedServerInterfaceAppInstanceCertErrorsWarning(CertificateValidator sender,
            CertificateValidationEventArgs e)
        {
            SuppressedAppInstanceCertErrorsWarning(
                EventLogMessages.InstanceCertificateType.ServerInterface, sender, e);
        }

        /// <summary>
        /// Tags warnings with the client interface type;
        /// CheckClientInterfaceApplicationInstanceCertificate attaches and detaches this exact
        /// method.
        /// </summary>
        internal void SuppressedClientInterfaceAppInstanceCertErrorsWarning(CertificateValidator sender,
            CertificateValidationEventArgs e)
        {
            SuppressedAppInstanceCertErrorsWarning(
                EventLogMessages.InstanceCertificateType.ClientInterface, sender, e);
        }

        /// <summary>
        /// Exposes the live server configuration object, so callers see changes made by applies and
        /// by GetServerAppInstance.
        /// </summary>
        public ApplicationConfiguration ApplicationConfiguration =>
            applicationInstance.ApplicationConfiguration;
    }
}
