/*
 * Contract for a disposable gateway server that can be started and stopped, and that handles
 * server-interface configuration and certificate-generation events raised by GrpcServer, plus
 * client interface requests, which report success as a bool.
 */
using GrpcServer;
using IPC.PluginToUAG;
using IPC.UAGToPlugin;
using Opc.Ua;
using Opc.Ua.Server;
using Serilog;
using System;

namespace opc_ua_dotnet_std_sdk
{
    public interface IUAGatewayServer : IDisposable
    {
        public bool Start();
        public void Stop();

        public void OnServerInterfaceConfigReceived(object? sender, GrpcServer.GrpcServer.OnServerInterfaceConfigReceivedEventArgs args);
        public bool OnClientInterfaceReceived(ClientInterfaceRequest request);

        public void OnGenerateAppInstanceCert(object? sender, GrpcServer.GrpcServer.OnGenerateAppInstanceCertEventArgs args);
    }
}
