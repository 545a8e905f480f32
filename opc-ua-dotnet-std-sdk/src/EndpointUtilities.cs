/*
 * Decides whether a client-interface endpoint URL refers to this machine, on the same port as one
 * of the server-interface endpoints. Ports are compared first. Then the client host is resolved,
 * and its addresses are checked against those of the local host name and "localhost", using an
 * injectable IDnsServiceProvider. Any parse or lookup failure counts as not local.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace opc_ua_dotnet_std_sdk
{
    internal class EndpointUtilities
    {
        private readonly Uri clientEndpointUri;
        private readonly IDnsServiceProvider dns;

        /// <summary>
        /// If the URL cannot be parsed, the exception is only logged at Debug level. Because dns is
        /// assigned first, it is still set, but clientEndpointUri stays null and IsLocal then
        /// returns false.
        /// </summary>
        internal EndpointUtilities(string clientEndpointUri, IDnsServiceProvider dns = null)
        {
            try
            {
                this.dns = dns ?? new DefaultDnsServiceProvider();
                this.clientEndpointUri = new Uri(clientEndpointUri);
            }
            catch (Exception err)
            {
                Log.Debug($"Failed to initialize the client endpoint URI: {err}");
            }
        }

        internal bool IsLocal(IList<string> serverEndpointCollection)
        {
            if (clientEndpointUri == null)
            {
                Log.Debug($"Couldn't determine if ClientInterface endpoint URL is local (client URI is invalid)");
                return false;
            }
            if (serverEndpointCollection == null)
            {
                Log.Debug($"Couldn't deteremine if ClientInterface endpoint URL {clientEndpointUri} is local (null server interface endpoint collection)");
                return false;
            }
            try
            {
                // First throws when no endpoint matches, and the outer catch turns that into
                // false, so the result is true exactly when some endpoint passes the test.
                return serverEndpointCollection.First(serverEndpoint =>
                {
                    try
                    {
                        var serverEndpointUri = new Uri(serverEndpoint);
                        // Example: a client URL on port 4840 never matches a server endpoint on
                        // port 49320, whatever the host.
                        if (serverEndpointUri.Port != clientEndpointUri.Port)
                        {
                            return false;
                        }
                        var clientEndpointAddresses = GetAddresses(clientEndpointUri.DnsSafeHost);
                        var localHostAddresses = dns.GetHostAddresses(dns.GetHostName());
                        var localAddresses = dns.GetHostAddresses("localhost");
                        return localHostAddresses.Union(localAddresses).Intersect(clientEndpointAddresses).Any();
                    }
                    catch
                    {
                        return false;
                    }
                }) != null;
            }
            catch
            {
                return false;
            }
        }

        private List<IPAddress> GetAddresses(string host)
        {
            var addresses = new List<IPAddress>();
            IPAddress address;
            if (IPAddress.TryParse(host, out address))
            {
                addresses.Add(address);
            }
            else
            {
                foreach (var addr in dns.GetHostAddresses(host))
                {
                    addresses.Add(addr);
                }
            }
            return addresses;
        }
    }
}
