/*
 * Builds fresh OPC UA stack ApplicationConfiguration objects for the gateway. One has server
 * settings for the server interface, one has client settings for the client interface, and the
 * third is a variant of the server one for X509 user certificates. Each call creates new objects.
 * Certificate stores are directories under the installed app data path, and URIs are built from
 * the machine's fully qualified domain name. Nothing here loads or validates the configurations;
 * callers receive them exactly as built.
 */
using Opc.Ua;
using IPC;

namespace opc_ua_dotnet_std_sdk
{
    /// <summary>
    /// The three factory methods share no state apart from the base address field.
    /// </summary>
    internal static class DefaultApplicationConfiguration
    {
        /// <summary>
        /// Evaluated once, when the class is first used, so the host name is fixed at that point.
        /// It holds a single http address on port 4840 in a public mutable field, and the server
        /// configuration below receives a new collection built from it.
        /// </summary>
        public static StringCollection DefaultServerInterfaceBaseAddresses =
            new StringCollection(new string[] { $"http://{common.Utilities.GetHostFullyQualifiedDomainName()}:4840/UA/UAGateway/ServerInterface" });

        // ServerInterface
        public static ApplicationConfiguration CreateDefaultServerInterfaceApplicationConfiguration()
        {
            // Untrusted certificates are not auto-accepted, certificates whose revocation status
            // is unknown are rejected, SHA1-signed ones are allowed, and keys under 2048 bits are
            // refused. The application's own certificate is not added to the trusted store, and
            // the certificate chain is sent with it. Each of the six stores is a directory named
            // by its own server-interface path constant.
            SecurityConfiguration securityConfiguration = new SecurityConfiguration
            {
                AutoAcceptUntrustedCertificates = false,
                RejectSHA1SignedCertificates = false,
                MinimumCertificateKeySize = 2048,
                AddAppCertToTrustedStore = false,
                SendCertificateChain = true,
                RejectUnknownRevocationStatus = true,
                ApplicationCertificate = new CertificateIdentifier
                {
                    StoreType = CertificateStoreType.Directory,
                    StorePath = $"{common.Utilities.installedAppDataPath}/{common.CertificateStorePathStrings.ServerInterfaceApplicationCertPath}",
                    SubjectName = "VALBEZA OPC UA Gateway Server Interface"
                },
                TrustedIssuerCertificates = new CertificateTrustList
                {
                    StoreType = CertificateStoreType.Directory,
                    StorePath = $"{common.Utilities.installedAppDataPath}/{common.CertificateStorePathStrings.ServerInterfaceTrustedIssuerCertPath}"
                },
                TrustedPeerCertificates = new CertificateTrustList
                {
                    StoreType = CertificateStoreType.Directory,
                    StorePath = $"{common.Utilities.installedAppDataPath}/{common.CertificateStorePathStrings.ServerInterfaceTrustedPeerCertPath}"
                },
                RejectedCertificateStore = new CertificateStoreIdentifier
                {
                    StoreType = CertificateStoreType.Directory,
                    StorePath = $"{common.Utilities.installedAppDataPath}/{common.CertificateStorePathStrings.ServerInterfaceRejectedCertPath}"
                },
                UserIssuerCertificates = new CertificateTrustList
                {
                    StoreType = CertificateStoreType.Directory,
                    StorePath = $"{common.Utilities.installedAppDataPath}/{common.CertificateStorePathStrings.ServerInterfaceUserIssuerCertPath}"
                },
                TrustedUserCertificates = new CertificateTrustList
                {
                    StoreType = CertificateStoreType.Directory,
                    StorePath = $"{common.Utilities.installedAppDataPath}/{common.CertificateStorePathStrings.ServerInterfaceTrustedUserCertPath}"
                },
            };

            // Values are in milliseconds and bytes: a 10-minute operation timeout (600000), 1 MiB
            // strings and byte strings (1048576), 4 MiB messages (4194304), arrays of up to 65535
            // elements, a 5-minute channel lifetime and a 1-hour security token lifetime.
            TransportQuotas transportQuotas = new TransportQuotas
            {
                OperationTimeout = 600000,
                MaxStringLength = 1048576,
                MaxByteStringLength = 1048576,
                MaxArrayLength = 65535,
                MaxMessageSize = 4194304,
                MaxBufferSize = 65535,
                ChannelLifetime = 300000,
                SecurityTokenLifetime = 3600000
            };

            // Allows up to 128 sessions with timeouts between 10 s and 1 h, publishing intervals
            // between 100 ms and 1 h, and up to 100 subscriptions. Each sampling rate group yields
            // Count rates, starting at Start and stepping by Increment: 5 to 100 ms by 5, then
            // 100, 200, 300 and 400, then 500 and 750, then 1000 to 10500 by 500. SecurityPolicies
            // starts empty here, and the registration endpoint points at a discovery server on
            // this host at port 4840 using SignAndEncrypt.
            ServerConfiguration serverConfiguration = new ServerConfiguration
            {
                MinRequestThreadCount = 5,
                MaxRequestThreadCount = 100,
                MaxQueuedRequestCount = 2000,
                DiagnosticsEnabled = true,
                MaxSessionCount = 128,
                MinSessionTimeout = 10000,
                MaxSessionTimeout = 3600000,
                MaxBrowseContinuationPoints = 10,
                MaxQueryContinuationPoints = 10,
                MaxHistoryContinuationPoints = 100,
                MaxRequestAge = 600000,
                MinPublishingInterval = 100,
                MaxPublishingInterval = 3600000,
                PublishingResolution = 50,
                MaxSubscriptionLifetime = 3600000,
                MaxMessageQueueSize = 100,
                MaxNotificationQueueSize = 100,
                MaxNotificationsPerPublish = 1000,
                MinMetadataSamplingInterval = 1000,
                MaxRegistrationInterval = 0,
                MinSubscriptionLifetime = 10000,
                MaxPublishRequestCount = 20,
                MaxSubscriptionCount = 100,
                MaxEventQueueSize = 10000,
                ShutdownDelay = 5,
                MaxTrustListSize = 0,
                MultiCastDnsEnabled = false,
                ServerCapabilities = new StringCollection { "DA" },
                SecurityPolicies = new ServerSecurityPolicyCollection(),
                AvailableSamplingRates = new SamplingRateGroupCollection
                    {
                    new SamplingRateGroup { Start = 5.0, Increment = 5.0, Count = 20 },
                    new SamplingRateGroup { Start = 100.0, Increment = 100.0, Count = 4 },
                    new SamplingRateGroup { Start = 500.0, Increment = 250.0, Count = 2 },
                    new SamplingRateGroup { Start = 1000.0, Increment = 500.0, Count = 20 },
                    },
                RegistrationEndpoint = new EndpointDescription
                {
                    EndpointUrl = $"opc.tcp://{common.Utilities.GetHostFullyQualifiedDomainName()}:4840",
                    SecurityMode = MessageSecurityMode.SignAndEncrypt,
                    Server = new ApplicationDescription
                    {
                        ApplicationUri = $"opc.tcp://{common.Utilities.GetHostFullyQualifiedDomainName()}:4840",
                        ApplicationType = ApplicationType.DiscoveryServer,
                        DiscoveryUrls = new StringCollection { $"opc.tcp://{common.Utilities.GetHostFullyQualifiedDomainName()}:4840" }
                    }
                },
                ServerProfileArray = new StringCollection { "http://opcfoundation.org/UA-Profile/Server/StandardUA2017",
                "http://opcfoundation.org/UA-Profile/Server/DataAccess", "http://opcfoundation.org/UA-Profile/Server/Methods" },
                SupportedPrivateKeyFormats = new StringCollection { "PFX", "PEM" },
                OperationLimits = new OperationLimits
                {
                    MaxNodesPerRead = 1000,
                    MaxNodesPerWrite = 1000,
                    MaxNodesPerMethodCall = 250,
                    MaxNodesPerBrowse = 2500,
                    MaxNodesPerTranslateBrowsePathsToNodeIds = 1000,
                    MaxMonitoredItemsPerCall = 1000
                },
                BaseAddresses = new StringCollection(DefaultServerInterfaceBaseAddresses)
            };

            // The server and client configurations write to the same relative log path, and both
            // delete it on load.
            TraceConfiguration traceConfiguration = new TraceConfiguration
            {
                OutputFilePath = $"Logs/UAGateway.log.txt",
                DeleteOnLoad = true,
            };

            // Declared as ClientAndServer. The application URI embeds the host's fully qualified
            // domain name, so it differs between machines, and its ServerInterface suffix keeps it
            // distinct from the client interface URI built below.
            ApplicationConfiguration applicationConfiguration = new ApplicationConfiguration
            {
                ApplicationName = "UA Gateway",
                ApplicationUri = $"urn:{common.Utilities.GetHostFullyQualifiedDomainName()}:UA:UAGateway:ServerInterface",
                ProductUri = $"uri:valbeza:UAGateway",
                ApplicationType = ApplicationType.ClientAndServer,
                SecurityConfiguration = securityConfiguration,
                TransportQuotas = transportQuotas,
                ServerConfiguration = serverConfiguration,
                TraceConfiguration = traceConfiguration
            };

            return applicationConfiguration;
        }

        // Client_Interface
        public static ApplicationConfiguration CreateDefaultClientInterfaceApplicationConfiguration()
        {
            // Same rules as the server interface, except that keys down to 1024 bits are accepted;
            // every store path comes from the client-interface path constants.
            SecurityConfiguration securityConfiguration = new SecurityConfiguration
            {
                AutoAcceptUntrustedCertificates = false,
                RejectSHA1SignedCertificates = false,
                MinimumCertificateKeySize = 1024,
                AddAppCertToTrustedStore = false,
                SendCertificateChain = true,
                RejectUnknownRevocationStatus = true,
                ApplicationCertificate = new CertificateIdentifier
                {
                    StoreType = CertificateStoreType.Directory,
                    StorePath = $"{common.Utilities.installedAppDataPath}/{common.CertificateStorePathStrings.ClientInterfaceApplicationCertPath}",
                    SubjectName = "VALBEZA OPC UA Gateway Client Interface"
                },
                TrustedIssuerCertificates = new CertificateTrustList
                {
                    StoreType = CertificateStoreType.Directory,
                    StorePath = $"{common.Utilities.installedAppDataPath}/{common.CertificateStorePathStrings.ClientInterfaceTrustedIssuerCertPath}"
                },
                TrustedPeerCertificates = new CertificateTrustList
                {
                    StoreType = CertificateStoreType.Directory,
                    StorePath = $"{common.Utilities.installedAppDataPath}/{common.CertificateStorePathStrings.ClientInterfaceTrustedPeerCertPath}"
                },
                RejectedCertificateStore = new CertificateStoreIdentifier
                {
                    StoreType = CertificateStoreType.Directory,
                    StorePath = $"{common.Utilities.installedAppDataPath}/{common.CertificateStorePathStrings.ClientInterfaceRejectedCertPath}"
                },
                UserIssuerCertificates = new CertificateTrustList
                {
                    StoreType = CertificateStoreType.Directory,
                    StorePath = $"{common.Utilities.installedAppDataPath}/{common.CertificateStorePathStrings.ClientInterfaceUserIssuerCertPath}"
                },
                TrustedUserCertificates = new CertificateTrustList
                {
                    StoreType = CertificateStoreType.Directory,
                    StorePath = $"{common.Utilities.installedAppDataPath}/{common.CertificateStorePathStrings.ClientInterfaceTrustedUserCertPath}"
                },
            };

            // Identical to the server quotas except for a 2-minute operation timeout (120000 ms)
            // instead of 10 minutes.
            TransportQuotas transportQuotas = new TransportQuotas
            {
                OperationTimeout = 120000,
                MaxStringLength = 1048576,
                MaxByteStringLength = 1048576,
                MaxArrayLength = 65535,
                MaxMessageSize = 4194304,
                MaxBufferSize = 65535,
                ChannelLifetime = 300000,
                SecurityTokenLifetime = 3600000
            };

            // Requests 60-second sessions and subscriptions lasting at least 10 s. It lists three
            // discovery URLs on the local host: opc.tcp on port 4840 and two http forms.
            ClientConfiguration clientConfiguration = new ClientConfiguration
            {
                DefaultSessionTimeout = 60000,
                MinSubscriptionLifetime = 10000,
                WellKnownDiscoveryUrls = new StringCollection
                {
                    $"opc.tcp://{common.Utilities.GetHostFullyQualifiedDomainName()}:4840",
                    $"http://{common.Utilities.GetHostFullyQualifiedDomainName()}:52601/UADiscovery",
                    $"http://{common.Utilities.GetHostFullyQualifiedDomainName()}/UADiscovery/Default.svc"
                }
            };

            TraceConfiguration traceConfiguration = new TraceConfiguration
            {
                OutputFilePath = $"Logs/UAGateway.log.txt",
                DeleteOnLoad = true
            };

            // Declared as a plain Client with no ServerConfiguration, and its application URI ends
            // in ClientInterface.
            ApplicationConfiguration applicationConfiguration = new ApplicationConfiguration
            {
                ApplicationName = "UA Gateway",
                ApplicationUri = $"urn:{common.Utilities.GetHostFullyQualifiedDomainName()}:UA:UAGateway:ClientInterface",
                ProductUri = $"uri:valbeza:UAGateway",
                ApplicationType = ApplicationType.Client,
                SecurityConfiguration = securityConfiguration,
                TransportQuotas = transportQuotas,
                ClientConfiguration = clientConfiguration,
                TraceConfiguration = traceConfiguration
            };

            return applicationConfiguration;
        }

        /// <summary>
        /// Starts from a complete server-interface configuration and replaces only the rejected
        /// certificate store, pointing it at the ServerInterfaceRejectedUserCertPath store; every
        /// other setting matches the server interface.
        /// </summary>
        public static ApplicationConfiguration CreateDefaultX509UserApplicationConfiguration()
        {
            // Each call builds new objects, so replacing the store below does not affect
            // configurations returned by other calls.
            var config = CreateDefaultServerInterfaceApplicationConfiguration();

            config.SecurityConfiguration.RejectedCertificateStore =
                new CertificateStoreIdentifier
                {
                    StoreType = CertificateStoreType.Directory,
                    StorePath = $"{common.Utilities.installedAppDataPath}/{common.CertificateStorePathStrings.ServerInterfaceRejectedUserCertPath}"
                };

            return config;
        }
    }
}
