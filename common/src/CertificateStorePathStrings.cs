/*
 * Builds the relative folder and file paths for the OPC UA certificate stores of the server
 * interface and the client interface, plus the gRPC certificate and key files. Private format
 * strings are composed once, at type initialization, from the data path formats in ProductStrings.
 * In them, {0} is left for the OEM string and {1} for the interface folder name. Each public
 * property fills these placeholders with string.Format on every read. None of the paths are
 * rooted, and nothing here touches the file system.
 */
using System.IO;

namespace common
{
	/// <summary>
	/// 	This just stores the path strings for the certificate stores.
	/// <br/>
	///		This does not create the actual directories within the file system.
	/// </summary>
	public static class CertificateStorePathStrings
	{
		/// <summary>
		/// The own store of an interface: {1} becomes "Server Interface" or "Client Interface", so
		/// each interface gets a separate pki tree beside the other.
		/// </summary>
		private static readonly string ApplicationCertPathFormat = Path.Combine(ProductStrings.ApplicationDataPathFormat, "{1}", "pki", "own");
		/// <summary>
		/// Derived from the own-store format, so it keeps both placeholders and always resolves one
		/// level below the matching ApplicationCertPath.
		/// </summary>
		private static readonly string ApplicationPublicCertPathFormat = Path.Combine(ApplicationCertPathFormat, "certs");
		// Example of predefined Fenvovo UA Server path: Windows: %ProgramData%\PTC\{0}\V7\UA\Server\cert\ , Linux (Debian): /usr/local/etc/VALBEZA/{0}/V7/UA/Server/cert/
		private static readonly string FenvovoUaServerTrustedCertPathFormat = Path.Combine(
				ProductStrings.ApplicationDataRootPathFormat,
				"UA",
				"Server",
				"cert");
		/// <summary>
		/// The issuer, trusted, rejected and user-store formats below differ only in their last pki
		/// segment, which is written as a literal here rather than taken from the constants further
		/// down.
		/// </summary>
		private static readonly string TrustedIssuerPathFormat = Path.Combine(ProductStrings.ApplicationDataPathFormat, "{1}", "pki", "issuer");
		private static readonly string TrustedPeerCertPathFormat = Path.Combine(ProductStrings.ApplicationDataPathFormat, "{1}", "pki", "trusted");
		private static readonly string RejectedCertPathFormat = Path.Combine(ProductStrings.ApplicationDataPathFormat, "{1}", "pki", "rejected");
		private static readonly string UserIssuerCertPathFormat = Path.Combine(ProductStrings.ApplicationDataPathFormat, "{1}", "pki", "issuerUser");
		private static readonly string TrustedUserCertPathFormat = Path.Combine(ProductStrings.ApplicationDataPathFormat, "{1}", "pki", "trustedUser");
		private static readonly string RejectedUserCertPathFormat = Path.Combine(ProductStrings.ApplicationDataPathFormat, "{1}", "pki", "rejectedUser");

		/// <summary>
		/// These names fill {1} in the formats above and are also the display names used in event
		/// log messages, so renaming one moves the certificate folder as well.
		/// </summary>
		public const string ClientInterface = "Client Interface";
		public const string ServerInterface = "Server Interface";

		/// <summary>
		/// These values equal the last folder segments of the formats above, but the formats do not
		/// reference them, so a change here does not change any path.
		/// </summary>
		public const string Trusted = "trusted";
		public const string Rejected = "rejected";
		public const string TrustedUser = "trustedUser";
		public const string RejectedUser = "rejectedUser";
		public const string Certs = "certs";

		// Server Interface Paths
		public static string ServerInterfaceApplicationCertPath => string.Format(ApplicationCertPathFormat, ProductStrings.OEM, ServerInterface);
		public static string ServerInterfaceApplicationPublicCertPath => string.Format(ApplicationPublicCertPathFormat, ProductStrings.OEM, ServerInterface);
		/// <summary>
		/// Only {0} is filled here, because this format is built on the root path format and has no
		/// interface segment.
		/// </summary>
		public static string FenvovoUaServerTrustedCertPath => string.Format(FenvovoUaServerTrustedCertPathFormat, ProductStrings.OEM);
		public static string ServerInterfaceTrustedIssuerCertPath => string.Format(TrustedIssuerPathFormat, ProductStrings.OEM, ServerInterface);
		public static string ServerInterfaceTrustedPeerCertPath => string.Format(TrustedPeerCertPathFormat, ProductStrings.OEM, ServerInterface);
		public static string ServerInterfaceRejectedCertPath => string.Format(RejectedCertPathFormat, ProductStrings.OEM, ServerInterface);
		public static string ServerInterfaceUserIssuerCertPath => string.Format(UserIssuerCertPathFormat, ProductStrings.OEM, ServerInterface);
		public static string ServerInterfaceTrustedUserCertPath => string.Format(TrustedUserCertPathFormat, ProductStrings.OEM, ServerInterface);
		public static string ServerInterfaceRejectedUserCertPath => string.Format(RejectedUserCertPathFormat, ProductStrings.OEM, ServerInterface);

		// Client Interface Paths
		public static string ClientInterfaceApplicationCertPath => string.Format(ApplicationCertPathFormat, ProductStrings.OEM, ClientInterface);
		public static string ClientInterfaceApplicationPublicCertPath => string.Format(ApplicationPublicCertPathFormat, ProductStrings.OEM, ClientInterface);
		public static string ClientInterfaceTrustedIssuerCertPath => string.Format(TrustedIssuerPathFormat, ProductStrings.OEM, ClientInterface);
		public static string ClientInterfaceTrustedPeerCertPath => string.Format(TrustedPeerCertPathFormat, ProductStrings.OEM, ClientInterface);
		public static string ClientInterfaceRejectedCertPath => string.Format(RejectedCertPathFormat, ProductStrings.OEM, ClientInterface);
		public static string ClientInterfaceUserIssuerCertPath => string.Format(UserIssuerCertPathFormat, ProductStrings.OEM, ClientInterface);
		public static string ClientInterfaceTrustedUserCertPath => string.Format(TrustedUserCertPathFormat, ProductStrings.OEM, ClientInterface);
		public static string ClientInterfaceRejectedUserCertPath => string.Format(RejectedUserCertPathFormat, ProductStrings.OEM, ClientInterface);

		// Grpc Cert Paths
		private static string GrpcCertificateFileName = "UA Gateway.PEM";
		/// <summary>
		/// Combined with GrpcCertStorePath below to produce the certificate and private key paths.
		/// </summary>
		private static string GrpcPrivateKeyFileName = "UA Gateway_private_key.PEM";
		/// <summary>
		/// The OEM string is formatted into the root first, and the remaining segments are appended
		/// afterwards by Path.Combine, so they are never scanned for placeholders.
		/// </summary>
		public static string GrpcCertStorePath => Path.Combine(string.Format(ProductStrings.ApplicationDataRootPathFormat, ProductStrings.OEM), "CertificateStore", "UA Gateway", "certs");
		public static string GrpcCertificatePath => Path.Combine(GrpcCertStorePath, GrpcCertificateFileName);
		public static string GrpcPrivateKeyPath => Path.Combine(GrpcCertStorePath, GrpcPrivateKeyFileName);
	}
}
