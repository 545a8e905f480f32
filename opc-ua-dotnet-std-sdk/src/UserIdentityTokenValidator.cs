/*
 * Turns OPC UA user identity tokens into IUserIdentity objects with granted roles, and answers
 * per-operation permission checks. ValidateUserIdentityToken dispatches on token type. User-name
 * tokens go through the injected authentication delegate. X509 tokens go through
 * X509UserCertificateValidator and then the authorization delegate, keyed by the certificate's
 * common name. Anonymous or untyped tokens get the Anonymous role. ValidateUserPermissions later
 * maps an identity back to a user name and reads its Browse, Read or Write flag from the same
 * authorization delegate.
 */
using IPC.UAGToPlugin;
using Opc.Ua;
using Opc.Ua.Server;
using System;
using System.Security.Cryptography.X509Certificates;

namespace opc_ua_dotnet_std_sdk
{
    public class UserIdentityTokenValidator : IUserIdentityTokenValidator
    {
        public delegate bool IsAuthenticatedDelegate(string username, string password);
        public delegate AuthorizationResponse IsAuthorizedDelegate(string username);
        private readonly IsAuthenticatedDelegate isAuthenticated;
        private readonly IsAuthorizedDelegate isAuthorized;

        /// <summary>
        /// Null delegates are replaced with defaults: authentication then always fails, and
        /// authorization returns a default-constructed AuthorizationResponse.
        /// </summary>
        public UserIdentityTokenValidator(IsAuthenticatedDelegate isAuthenticated, IsAuthorizedDelegate isAuthorized)
        {
            this.isAuthenticated = isAuthenticated ?? ((string u, string p) => false);
            this.isAuthorized = isAuthorized ?? ((string u) => new AuthorizationResponse());
        }

        public ICertificateValidator? X509UserCertificateValidator { get; set; }

        /// <summary>
        /// Order matters: user-name and X509 tokens are matched first. A null token, or one whose
        /// exact type is the base UserIdentityToken, is treated as anonymous. Any other token
        /// subclass is rejected.
        /// </summary>
        public IUserIdentity ValidateUserIdentityToken(UserIdentityToken userIdentityToken)
        {
            if (userIdentityToken is UserNameIdentityToken userNameToken)
            {
                return ValidateUserNameIdentityToken(userNameToken);
            }
            if (userIdentityToken is X509IdentityToken X509CertificateToken)
            {
                return ValidateX509CertificateIdentityToken(X509CertificateToken);
            }
            if (userIdentityToken is AnonymousIdentityToken ||
                userIdentityToken == null ||
                userIdentityToken.GetType() == typeof(UserIdentityToken))
            {
                return ValidateAnonymousIdentityToken();
            }
            throw new ServiceResultException(new ServiceResult(StatusCodes.BadIdentityTokenRejected));
        }

        private IUserIdentity ValidateUserNameIdentityToken(UserNameIdentityToken userNameToken)
        {
            // Throws only when both fields are blank; if just one is blank, the pair is still
            // passed to the authentication delegate.
            if (string.IsNullOrWhiteSpace(userNameToken.UserName) && string.IsNullOrWhiteSpace(userNameToken.DecryptedPassword))
            {
                ThrowEmptyUsernamePassword();
            }
            if (!isAuthenticated(userNameToken.UserName, userNameToken.DecryptedPassword))
            {
                ThrowUnauthorizedUser();
            }
            // A successfully authenticated user-name identity gets the authenticated-user,
            // configure-admin and security-admin roles.
            var user = new SystemConfigurationIdentity(new UserIdentity(userNameToken));
            user.GrantedRoleIds.Add(ObjectIds.WellKnownRole_AuthenticatedUser);
            user.GrantedRoleIds.Add(ObjectIds.WellKnownRole_ConfigureAdmin);
            user.GrantedRoleIds.Add(ObjectIds.WellKnownRole_SecurityAdmin);
            return user;
        }

        private IUserIdentity ValidateX509CertificateIdentityToken(X509IdentityToken X509CertificateToken)
        {
            var certificate = X509CertificateToken.Certificate;
            if (certificate == null)
            {
                // ThrowNoValidCertificates always throws, so certificate is non-null past this
                // point.
                ThrowNoValidCertificates();
            }
            ValidateX509Certificate(certificate);
            var username = GetX509CertificateCommonName(certificate);
            // A certificate that passes validation but whose common name is not a configured user
            // is not rejected; it gets an identity with only the Anonymous role.
            if (isAuthorized(username).IsUserConfigured == false)
            {
                Utils.LogInfo(Utils.TraceMasks.Security, "Granting Anonymous user privileges to the X509 user '" + username + "'");
                var anonymousUser = new UserIdentity(X509CertificateToken);
                anonymousUser.GrantedRoleIds.Add(ObjectIds.WellKnownRole_Anonymous);
                return anonymousUser;
            }
            var user = new SystemConfigurationIdentity(new UserIdentity(X509CertificateToken));
            Utils.LogInfo(Utils.TraceMasks.Security, "X509 Token Accepted: " + user?.DisplayName);

            user.GrantedRoleIds.Add(ObjectIds.WellKnownRole_AuthenticatedUser);
            user.GrantedRoleIds.Add(ObjectIds.WellKnownRole_ConfigureAdmin);
            user.GrantedRoleIds.Add(ObjectIds.WellKnownRole_SecurityAdmin);
            return user;
        }

        private static IUserIdentity ValidateAnonymousIdentityToken()
        {
            var user = new UserIdentity();
            user.GrantedRoleIds.Add(ObjectIds.WellKnownRole_Anonymous);
            return user;
        }

        public bool ValidateUserPermissions(IUserIdentity userIdentity, PermissionType permissionType)
        {
            // Resolves the name the authorization delegate is keyed by: the certificate common
            // name for X509 identities, a fixed name for anonymous ones, otherwise the display
            // name.
            string username = userIdentity.DisplayName;
            if (userIdentity.TokenType == UserTokenType.Certificate)
            {
                // Assumes an identity of certificate token type carries an X509IdentityToken.
                X509Certificate2? x509cert = (userIdentity.GetIdentityToken() as X509IdentityToken).Certificate;
                username = GetX509CertificateCommonName(x509cert);
            }
            else if (userIdentity.TokenType == UserTokenType.Anonymous)
            {
                username = "Data Client";
            }

            var authResponse = isAuthorized(username);
            // Permission types other than Browse, Read and Write are always denied.
            return permissionType switch
            {
                PermissionType.Browse => authResponse.CanBrowse,
                PermissionType.Read => authResponse.CanRead,
                PermissionType.Write => authResponse.CanWrite,
                _ => false,
            };
        }

        private static void ThrowEmptyUsernamePassword()
        {
            throw new ServiceResultException(new ServiceResult(StatusCodes.BadIdentityTokenInvalid));
        }

        private static void ThrowUnauthorizedUser()
        {
            throw new ServiceResultException(new ServiceResult(StatusCodes.BadUserAccessDenied));
        }

        private static void ThrowNoValidCertificates()
        {
            throw new ServiceResultException(new ServiceResult(StatusCodes.BadNoValidCertificates));
        }

        /// <summary>
        /// Returns the text after "CN=" in the first comma-separated part of the subject that
        /// contains it, or empty when there is no certificate or no CN. Example: subject "O=Plant,
        /// CN=Station7" splits into "O=Plant" and " CN=Station7"; in the second part, "CN=" is
        /// found at index 1, so the method returns "Station7".
        /// </summary>
        public static string GetX509CertificateCommonName(X509Certificate2? X509Certificate)
        {
            var subject = X509Certificate?.Subject ?? "";
            if (subject.IndexOf("CN=") != -1)
            {
                var csStrings = subject.Split(",");
                foreach (var csString in csStrings)
                {
                    var cnIndex = csString.IndexOf("CN=");
                    if (cnIndex != -1)
                    {
                        // Skips the three characters of "CN=" and keeps everything after them in
                        // this part.
                        return csString[(cnIndex + 3)..];
                    }
                }
            }
            return string.Empty;
        }

        private void ValidateX509Certificate(X509Certificate2 userX509cert)
        {
            var validator = X509UserCertificateValidator;
            // Without a configured validator, no X509 user token can be accepted.
            if (validator == null)
            {
                throw new ServiceResultException(StatusCodes.BadIdentityTokenRejected);
            }
            try
            {
                validator.Validate(userX509cert);
            }
            catch (Exception)
            {
                throw new ServiceResultException(StatusCodes.BadIdentityTokenRejected);
            }
        }
    }
}
