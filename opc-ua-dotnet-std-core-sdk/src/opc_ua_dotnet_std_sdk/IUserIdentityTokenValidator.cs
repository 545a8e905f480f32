/*
 * Contract that turns a user identity token into an identity, checks its permissions and holds the
 * X.509 user certificate validator.
 */
namespace opc_ua_dotnet_std_sdk;

using Opc.Ua;

public interface IUserIdentityTokenValidator
{
    ICertificateValidator X509UserCertificateValidator { get; set; }

    IUserIdentity ValidateUserIdentityToken(UserIdentityToken userIdentityToken);

    bool ValidateUserPermissions(IUserIdentity userIdentity, PermissionType permissionType);
}
