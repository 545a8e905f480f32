/*
 * Compares user identity tokens by what they contain, type by type. All anonymous tokens are
 * equal, user-name tokens match on name and decrypted password, X.509 tokens match on certificate
 * thumbprint, and a pair of mixed or other types falls back to IsEqual. GetHashCode follows the
 * same type split, so tokens of unlisted types all hash alike.
 */
using System;
using System.Collections.Generic;
using Opc.Ua;

namespace AggregationServer
{
    internal class UserIdentityTokenEqualityComparer: IEqualityComparer<UserIdentityToken>
    {
        public bool Equals(UserIdentityToken userIdentity1, UserIdentityToken userIdentity2)
        {
            if (userIdentity1 == null && userIdentity2 == null)
                return true;

            if (userIdentity1 == null || userIdentity2 == null)
                return false;

            // A pair of different token types skips these branches and reaches IsEqual.
            if (userIdentity1 is AnonymousIdentityToken && userIdentity2 is AnonymousIdentityToken)
                return true;

            if (userIdentity1 is UserNameIdentityToken userName1 && userIdentity2 is UserNameIdentityToken userName2)
                return userName1.UserName.Equals(userName2.UserName) && string.Equals(userName1.DecryptedPassword, userName2.DecryptedPassword, StringComparison.Ordinal);

            if (userIdentity1 is X509IdentityToken x509User1 && userIdentity2 is X509IdentityToken x509User2)
                return x509User1.Certificate.Thumbprint.Equals(x509User2.Certificate.Thumbprint);

            // if equality between different identities is needed, it must be added above
            return userIdentity1.IsEqual(userIdentity2);
        }

        public int GetHashCode(UserIdentityToken userIdentity)
        {
            int hashCode = 17;

            // Every anonymous token hashes to 17 × 23 = 391.
            if (userIdentity is AnonymousIdentityToken)
            {
                hashCode *= 23;
            }
            else if (userIdentity is UserNameIdentityToken userName)
            {
                hashCode = hashCode * 23 + userName.UserName.GetHashCode();
                // A null password adds 0, consistent with two null passwords comparing equal.
                hashCode = hashCode * 23 + (userName.DecryptedPassword == null ? 0 : userName.DecryptedPassword.GetHashCode());
            }
            else if (userIdentity is X509IdentityToken x509User)
            {
                hashCode = hashCode * 23 + (x509User.Certificate.GetHashCode());
            }

            // all other cases will just hash to 17

            return hashCode;
        }
    }
}
