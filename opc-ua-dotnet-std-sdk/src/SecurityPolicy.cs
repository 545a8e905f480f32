namespace opc_ua_dotnet_std_sdk;

/// <summary>
/// Message security mode of an endpoint. Max marks the last valid value for range checks; Invalid
/// (0) means nothing was chosen, so a default-initialized value is never a real mode.
/// </summary>
public enum MessageMode
{
    /// <summary>
    /// An enum value indicating nothing has been selected for the message mode type.
    /// </summary>
    Invalid,

    /// <summary>
    /// No encryption should be used.
    /// </summary>
    None,

    /// <summary>
    /// Outgoing messages should be signed.
    /// </summary>
    Sign,

    /// <summary>
    /// Outgoing messages should be signed and encrypted.
    /// </summary>
    SignEncrypt,

    /// <summary>
    /// The last enum value in the set.
    /// </summary>
    Max = SignEncrypt,
};

/// <summary>
/// Security policy of an endpoint. Invalid is 0 and Max equals the last real policy, so a valid
/// value lies strictly above Invalid and at most Max. New policies must go before Max is updated to
/// them.
/// </summary>
public enum SecurityPolicy
{
    /// <summary>
    /// An enum value indicating nothing has been selected for the security policy.
    /// </summary>
    Invalid,

    /// <summary>
    /// No security policy should be applied.
    /// </summary>
    None,

    /// <summary>
    /// Standard 256-bit encryption.
    /// </summary>
    Basic256,

    /// <summary>
    /// 128-bit encryption, RSA 1.5.
    /// </summary>
    Basic128Rsa15,

    /// <summary>
    /// Standard 256-bit encryption with SHA-256.
    /// https://reference.opcfoundation.org/Core/Part7/v104/docs/6.11
    /// </summary>
    Basic256Sha256,

    /// <summary>
    /// 256-bit encryption, SHA-256, PSS, RSA-OAEP
    /// </summary>
    /// https://reference.opcfoundation.org/Core/Part7/v104/docs/6.7.6
    Aes256_Sha256_Rsa_Pss,

    /// <summary>
    /// 128-bit encryption, SHA-256, OAEP
    /// </summary>
    /// https://reference.opcfoundation.org/Core/Part7/v104/docs/6.7.7
    Aes128_Sha256_Rsa_Oaep,

    /// <summary>
    /// The last enum value in the set.
    /// </summary>
    Max = Aes128_Sha256_Rsa_Oaep
};

/// <summary>
/// Kind of user identity token an endpoint accepts. Invalid is 0 and Max equals IssuedToken, so
/// range checks cover Anonymous through IssuedToken.
/// </summary>
public enum UserIdentityPolicy
{
    /// <summary>
    /// An enum value indicating nothing has been selected for the server token configuration.
    /// </summary>
    Invalid,

    /// <summary>
    /// No encryption or token validation should be used. The user is anonymous.
    /// </summary>
    Anonymous,

    /// <summary>
    /// The user is identified by a username and clear-text password.
    /// </summary>
    UserName,

    /// <summary>
    /// The user is identified by their X509 certificate.
    /// </summary>
    Certificate,

    /// <summary>
    /// The user is identified by an issued token.
    /// </summary>
    IssuedToken,

    /// <summary>
    /// The last enum value in the set.
    /// </summary>
    Max = IssuedToken,
};
