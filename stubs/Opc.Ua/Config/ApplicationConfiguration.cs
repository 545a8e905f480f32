// Stand-in for the OPC Foundation UA .NET Standard SDK (Opc.Ua): ApplicationConfiguration and its parts. Saved to and loaded from XML.
using System.Xml.Serialization;

namespace Opc.Ua
{
    public partial class ApplicationConfiguration
    {
        public string ApplicationName { get; set; }
        public string ApplicationUri { get; set; }
        public string ProductUri { get; set; }
        public ApplicationType ApplicationType { get; set; }
        public SecurityConfiguration SecurityConfiguration { get; set; }
        public TransportQuotas TransportQuotas { get; set; }
        public ServerConfiguration ServerConfiguration { get; set; }
        public ClientConfiguration ClientConfiguration { get; set; }
        public TraceConfiguration TraceConfiguration { get; set; }

        [XmlIgnore]
        public CertificateValidator CertificateValidator { get; set; }

        public void SaveToFile(string filePath)
        {
            using FileStream stream = File.Create(filePath);
            // XmlSerializer gives the file XmlSerializer's element layout, while the SDK's
            // SaveToFile writes it with DataContractSerializer in the OPC UA configuration schema,
            // so a file written by one need not load in the other.
            new XmlSerializer(GetType()).Serialize(stream, this);
        }

        public static ApplicationConfiguration LoadWithNoValidation(FileInfo file, Type systemType)
        {
            try
            {
                using FileStream stream = file.OpenRead();
                return (ApplicationConfiguration)new XmlSerializer(systemType ?? typeof(ApplicationConfiguration)).Deserialize(stream);
            }
            catch (Exception e) when (e is not ServiceResultException)
            {
                throw new ServiceResultException(StatusCodes.BadConfigurationError,
                    $"Could not load configuration file {file.FullName}: {e.InnerException?.Message ?? e.Message}");
            }
        }
    }

    public partial class SecurityConfiguration
    {
        public CertificateIdentifier ApplicationCertificate { get; set; }
        public CertificateTrustList TrustedIssuerCertificates { get; set; }
        public CertificateTrustList TrustedPeerCertificates { get; set; }
        public CertificateStoreIdentifier RejectedCertificateStore { get; set; }
        public CertificateTrustList UserIssuerCertificates { get; set; }
        public CertificateTrustList TrustedUserCertificates { get; set; }
        public bool AutoAcceptUntrustedCertificates { get; set; }
        public bool RejectSHA1SignedCertificates { get; set; }
        public bool RejectUnknownRevocationStatus { get; set; }
        public ushort MinimumCertificateKeySize { get; set; }
        public bool AddAppCertToTrustedStore { get; set; }
        public bool SendCertificateChain { get; set; }
    }

    public static partial class CertificateStoreType
    {
        /// <summary>
        /// Only Directory is defined here; the SDK also has X509Store for the operating system's
        /// certificate store, and this stub's store code reads directory paths only.
        /// </summary>
        public const string Directory = "Directory";
    }

    public partial class CertificateStoreIdentifier
    {
        public string StoreType { get; set; }
        public string StorePath { get; set; }
    }

    public partial class CertificateTrustList : CertificateStoreIdentifier
    {
    }

    public partial class CertificateIdentifier
    {
        public string StoreType { get; set; }
        public string StorePath { get; set; }
        public string SubjectName { get; set; }

        [XmlIgnore]
        public System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate { get; set; }
    }

    public partial class TransportQuotas
    {
        /// <summary>
        /// Every quota starts at 0 here and stays 0 when the XML leaves it out, whereas the SDK's
        /// TransportQuotas starts with nonzero defaults.
        /// </summary>
        public int OperationTimeout { get; set; }
        public int MaxStringLength { get; set; }
        public int MaxByteStringLength { get; set; }
        public int MaxArrayLength { get; set; }
        public int MaxMessageSize { get; set; }
        public int MaxBufferSize { get; set; }
        public int ChannelLifetime { get; set; }
        public int SecurityTokenLifetime { get; set; }
    }

    public partial class TraceConfiguration
    {
        public string OutputFilePath { get; set; }
        public bool DeleteOnLoad { get; set; }
    }

    public partial class ClientConfiguration
    {
        public int DefaultSessionTimeout { get; set; }
        public int MinSubscriptionLifetime { get; set; }
        public StringCollection WellKnownDiscoveryUrls { get; set; } = new StringCollection();
    }

    public partial class ServerConfiguration
    {
        public StringCollection BaseAddresses { get; set; } = new StringCollection();
        public ServerSecurityPolicyCollection SecurityPolicies { get; set; } = new ServerSecurityPolicyCollection();
        public UserTokenPolicyCollection UserTokenPolicies { get; set; } = new UserTokenPolicyCollection();
        /// <summary>
        /// As with TransportQuotas, these limits start at 0 here, not at the defaults that the
        /// SDK's ServerConfiguration sets.
        /// </summary>
        public int MinRequestThreadCount { get; set; }
        public int MaxRequestThreadCount { get; set; }
        public int MaxQueuedRequestCount { get; set; }
        public bool DiagnosticsEnabled { get; set; }
        public int MaxSessionCount { get; set; }
        public int MinSessionTimeout { get; set; }
        public int MaxSessionTimeout { get; set; }
        public int MaxBrowseContinuationPoints { get; set; }
        public int MaxQueryContinuationPoints { get; set; }
        public int MaxHistoryContinuationPoints { get; set; }
        public int MaxRequestAge { get; set; }
        public int MinPublishingInterval { get; set; }
        public int MaxPublishingInterval { get; set; }
        public int PublishingResolution { get; set; }
        public int MaxSubscriptionLifetime { get; set; }
        public int MaxMessageQueueSize { get; set; }
        public int MaxNotificationQueueSize { get; set; }
        public int MaxNotificationsPerPublish { get; set; }
        public int MinMetadataSamplingInterval { get; set; }
        public int MaxRegistrationInterval { get; set; }
        public int MinSubscriptionLifetime { get; set; }
        public int MaxPublishRequestCount { get; set; }
        public int MaxSubscriptionCount { get; set; }
        public int MaxEventQueueSize { get; set; }
        public int ShutdownDelay { get; set; }
        public int MaxTrustListSize { get; set; }
        public bool MultiCastDnsEnabled { get; set; }
        public StringCollection ServerCapabilities { get; set; } = new StringCollection();
        public SamplingRateGroupCollection AvailableSamplingRates { get; set; } = new SamplingRateGroupCollection();
        public EndpointDescription RegistrationEndpoint { get; set; }
        public StringCollection ServerProfileArray { get; set; } = new StringCollection();
        public StringCollection SupportedPrivateKeyFormats { get; set; } = new StringCollection();
        public OperationLimits OperationLimits { get; set; }
    }

    public partial class ServerSecurityPolicy
    {
        public MessageSecurityMode SecurityMode { get; set; }
        public string SecurityPolicyUri { get; set; }

        // Higher is more secure: policy strength, doubled in weight by encryption; None mode is 0.
        public static byte CalculateSecurityLevel(MessageSecurityMode mode, string policyUri)
        {
            byte strength = policyUri switch
            {
                SecurityPolicies.Basic128Rsa15 => 1,
                SecurityPolicies.Basic256 => 2,
                SecurityPolicies.Aes128_Sha256_RsaOaep => 3,
                SecurityPolicies.Basic256Sha256 => 4,
                SecurityPolicies.Aes256_Sha256_RsaPss => 5,
                _ => 0
            };
            return mode switch
            {
                MessageSecurityMode.Sign => strength,
                MessageSecurityMode.SignAndEncrypt => (byte)(strength * 2),
                _ => 0
            };
        }
    }

    public partial class ServerSecurityPolicyCollection : List<ServerSecurityPolicy>
    {
        public ServerSecurityPolicyCollection() { }
        public ServerSecurityPolicyCollection(IEnumerable<ServerSecurityPolicy> collection) : base(collection) { }
    }

    public partial class SamplingRateGroup
    {
        public double Start { get; set; }
        public double Increment { get; set; }
        public uint Count { get; set; }
    }

    public partial class SamplingRateGroupCollection : List<SamplingRateGroup>
    {
    }

    public partial class OperationLimits
    {
        public uint MaxNodesPerRead { get; set; }
        public uint MaxNodesPerWrite { get; set; }
        public uint MaxNodesPerMethodCall { get; set; }
        public uint MaxNodesPerBrowse { get; set; }
        public uint MaxNodesPerTranslateBrowsePathsToNodeIds { get; set; }
        public uint MaxMonitoredItemsPerCall { get; set; }
    }
}
