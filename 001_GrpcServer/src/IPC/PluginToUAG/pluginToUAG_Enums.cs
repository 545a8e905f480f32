#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace IPC.PluginToUAG {

  #region Enums
  /// <summary>
  /// Message mode.
  /// </summary>
  public enum MessageMode {
    /// <summary>
    /// None currently not applicable.
    /// </summary>
    [pbr::OriginalName("NONE_MM")] NoneMm = 0,
    /// <summary>
    /// Sign the message
    /// </summary>
    [pbr::OriginalName("SIGN")] Sign = 1,
    /// <summary>
    /// Sign and encrypt the message
    /// </summary>
    [pbr::OriginalName("SIGN_AND_ENCRYPT")] SignAndEncrypt = 2,
  }

  /// <summary>
  /// One of the agreed upon security policies between UAG Web and PS.
  /// </summary>
  public enum SecurityPolicyUri {
    /// <summary>
    /// Message should be sent unsecured. 
    /// </summary>
    [pbr::OriginalName("NONE_SP")] NoneSp = 0,
    /// <summary>
    /// Each value is sent on the wire as its number. Changing or reusing a number breaks
    /// compatibility with peers built from the same proto.
    /// </summary>
    [pbr::OriginalName("BASIC256SHA256")] Basic256Sha256 = 1,
    [pbr::OriginalName("AES128_SHA256_RSAOAEP")] Aes128Sha256Rsaoaep = 2,
    [pbr::OriginalName("AES256_SHA256_RSAPSS")] Aes256Sha256Rsapss = 3,
    [pbr::OriginalName("BASIC128RSA15")] Basic128Rsa15 = 4,
    [pbr::OriginalName("BASIC256")] Basic256 = 5,
  }

  /// <summary>
  /// How to handle discard oldest vs discard newest.
  /// </summary>
  public enum DiscardPolicy {
    /// <summary>
    /// Discard oldest message when queue full.
    /// </summary>
    [pbr::OriginalName("Discard_Oldest")] DiscardOldest = 0,
    /// <summary>
    /// Discard newest message when queue full.
    /// </summary>
    [pbr::OriginalName("Discard_Newest")] DiscardNewest = 1,
  }

  /// <summary>
  /// The accepted user authentication options.
  /// </summary>
  public enum UserIdentityPolicy {
    /// <summary>
    /// Zero is the proto3 default, so a request that leaves this field unset reads as Anonymous.
    /// </summary>
    [pbr::OriginalName("ANONYMOUS")] Anonymous = 0,
    [pbr::OriginalName("USERNAME_PASSWORD")] UsernamePassword = 1,
    /// <summary>
    /// These numbers are fixed by the proto contract and shared with peers, so they must stay
    /// stable.
    /// </summary>
    [pbr::OriginalName("X509_CERTIFICATE")] X509Certificate = 2,
  }

  /// <summary>
  /// Which certificate to reissue.
  /// </summary>
  public enum CertificateReissueRequestType {
    /// <summary>
    /// a.k.a. the server certificate, regenerate since partner server cert changed
    /// </summary>
    [pbr::OriginalName("Reissue_Server_Interface_Cert")] ReissueServerInterfaceCert = 0,
    /// <summary>
    /// a.k.a. the client certificate
    /// </summary>
    [pbr::OriginalName("Reissue_Client_Interface_Cert")] ReissueClientInterfaceCert = 1,
  }

  #endregion
}
#endregion Designer generated code
