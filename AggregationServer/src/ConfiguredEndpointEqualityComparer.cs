/*
 * Decides whether two configured endpoints are the same connection target by comparing their URL,
 * security mode, security policy URI and user identity. The hash code is built from the same four
 * fields, so the comparer can be used wherever endpoints are looked up or set-differenced.
 */
using System.Collections.Generic;
using Opc.Ua;

namespace AggregationServer
{
    internal class ConfiguredEndpointEqualityComparer: IEqualityComparer<ConfiguredEndpoint>
    {
        private readonly UserIdentityTokenEqualityComparer userIdentityTokenEqualityComparer = new UserIdentityTokenEqualityComparer();

        public bool Equals(ConfiguredEndpoint endpoint1, ConfiguredEndpoint endpoint2)
        {
            // Two null endpoints are equal; one null endpoint never equals a non-null one.
            if (endpoint1 == null && endpoint2 == null)
                return true;

            if (endpoint1 == null || endpoint2 == null)
                return false;

            // All other fields of the endpoint and its description are ignored, so endpoints
            // differing only in those count as equal.
            return endpoint1.EndpointUrl.Equals(endpoint2.EndpointUrl) &&
                   endpoint1.Description.SecurityMode.Equals(endpoint2.Description.SecurityMode) &&
                   endpoint1.Description.SecurityPolicyUri == endpoint2.Description.SecurityPolicyUri &&
                   userIdentityTokenEqualityComparer.Equals(endpoint1.UserIdentity, endpoint2.UserIdentity);
        }

        public int GetHashCode(ConfiguredEndpoint endpoint)
        {
            // Starts from 17 and multiplies by 23 before adding each field's hash; a null policy
            // URI adds 0, matching Equals where two null URIs compare equal.
            return (((unchecked(17 * 23)
                + endpoint.EndpointUrl.GetHashCode()) * 23
                + endpoint.Description.SecurityMode.GetHashCode()) * 23
                + (endpoint.Description.SecurityPolicyUri == null ? 0 : endpoint.Description.SecurityPolicyUri.GetHashCode())) * 23
                + userIdentityTokenEqualityComparer.GetHashCode(endpoint.UserIdentity);
        }
    }
}
