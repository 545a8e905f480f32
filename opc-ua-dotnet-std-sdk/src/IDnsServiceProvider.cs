/*
 * Declares host-name lookup and host-address resolution behind an interface.
 */
using Opc.Ua;
using Opc.Ua.Server;

namespace opc_ua_dotnet_std_sdk
{
    internal interface IDnsServiceProvider
    {
        string GetHostName();
        System.Net.IPAddress[] GetHostAddresses(string hostOrAddress);
    }
}
