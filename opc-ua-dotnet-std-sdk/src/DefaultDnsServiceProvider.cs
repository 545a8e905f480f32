/*
 * Passes host lookups straight to System.Net.Dns; it is the default IDnsServiceProvider when
 * EndpointUtilities is given none.
 */
using System.Net;

namespace opc_ua_dotnet_std_sdk
{
    internal class DefaultDnsServiceProvider : IDnsServiceProvider
    {
        public IPAddress[] GetHostAddresses(string hostNameOrAddress)
        {
            return System.Net.Dns.GetHostAddresses(hostNameOrAddress);
        }

        public string GetHostName()
        {
            return System.Net.Dns.GetHostName();
        }
    }
}
