// Stand-in for the OPC Foundation UA .NET Standard SDK (Opc.Ua): endpoint descriptions, security policy and profile URIs, ClientBase checks. Plain holders.
using System.Collections;
using System.Xml.Serialization;

namespace Opc.Ua
{
    public static partial class SecurityPolicies
    {
        public const string None = "http://opcfoundation.org/UA/SecurityPolicy#None";
        public const string Basic128Rsa15 = "http://opcfoundation.org/UA/SecurityPolicy#Basic128Rsa15";
        public const string Basic256 = "http://opcfoundation.org/UA/SecurityPolicy#Basic256";
        public const string Basic256Sha256 = "http://opcfoundation.org/UA/SecurityPolicy#Basic256Sha256";
        public const string Aes128_Sha256_RsaOaep = "http://opcfoundation.org/UA/SecurityPolicy#Aes128_Sha256_RsaOaep";
        public const string Aes256_Sha256_RsaPss = "http://opcfoundation.org/UA/SecurityPolicy#Aes256_Sha256_RsaPss";
    }

    public static partial class Profiles
    {
        public const string UaTcpTransport = "http://opcfoundation.org/UA-Profile/Transport/uatcp-uasc-uabinary";
    }

    public partial class ApplicationDescription
    {
        public string ApplicationUri { get; set; }
        public ApplicationType ApplicationType { get; set; }
        public StringCollection DiscoveryUrls { get; set; } = new StringCollection();

        [XmlIgnore]
        public LocalizedText ApplicationName { get; set; }
    }

    public partial class EndpointDescription
    {
        public string EndpointUrl { get; set; }
        public ApplicationDescription Server { get; set; } = new ApplicationDescription();
        public MessageSecurityMode SecurityMode { get; set; }
        public string SecurityPolicyUri { get; set; }
        public UserTokenPolicyCollection UserIdentityTokens { get; set; } = new UserTokenPolicyCollection();
        public string TransportProfileUri { get; set; }
        public byte SecurityLevel { get; set; }
    }

    public partial class ReverseConnectEndpoint
    {
        public bool Enabled { get; set; }
    }

    public partial class ConfiguredEndpoint
    {
        public EndpointDescription Description { get; private set; } = new EndpointDescription();
        public Uri EndpointUrl => Uri.TryCreate(Description.EndpointUrl, UriKind.Absolute, out Uri url) ? url : null;
        public UserIdentityToken UserIdentity { get; set; }
        public int SelectedUserTokenPolicyIndex { get; set; }
        public ReverseConnectEndpoint ReverseConnect { get; set; }

        public UserTokenPolicy SelectedUserTokenPolicy =>
            SelectedUserTokenPolicyIndex >= 0 && SelectedUserTokenPolicyIndex < (Description.UserIdentityTokens?.Count ?? 0)
                ? Description.UserIdentityTokens[SelectedUserTokenPolicyIndex]
                : null;

        public void Update(EndpointDescription description)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
        }

        public new object MemberwiseClone() => base.MemberwiseClone();
    }

    public partial class ClientBase
    {
        public static void ValidateResponse(IList response, IList request)
        {
            if (response == null || response.Count != request?.Count)
            {
                throw new ServiceResultException(StatusCodes.BadUnexpectedError,
                    $"The server returned {response?.Count ?? 0} results for {request?.Count ?? 0} requests.");
            }
        }

        public static void ValidateDiagnosticInfos(DiagnosticInfoCollection response, IList request)
        {
            if (response != null && response.Count != 0 && response.Count != request?.Count)
            {
                throw new ServiceResultException(StatusCodes.BadUnexpectedError,
                    $"The server returned {response.Count} diagnostics for {request?.Count ?? 0} requests.");
            }
        }
    }
}
