using IPC.PluginToUAG;
using System;

namespace GrpcServer
{
    /// <summary>
    /// Disposing the server releases the host and its listening port.
    /// </summary>
    public interface IGrpcServer : IDisposable
    {
        /// <summary>
        /// Returns whether the client interface configuration was accepted. The result is passed
        /// back to the caller in the gRPC reply.
        /// </summary>
        public delegate bool OnClientInterfaceReceivedHandler(ClientInterfaceRequest request);

        /// <summary>
        /// Notify that GRPCServer has received server interface configuration
        /// </summary>
        public event EventHandler<GrpcServer.OnServerInterfaceConfigReceivedEventArgs> OnServerInterfaceConfigReceived;

        /// <summary>
        /// Notify that GRPCServer has received client interface configuration
        /// </summary>
        public OnClientInterfaceReceivedHandler OnClientInterfaceReceived { set; }

        /// <summary>
        /// Notify that GRPCServer has received application instance certificate reissue request
        /// </summary>
        public event EventHandler<GrpcServer.OnGenerateAppInstanceCertEventArgs> OnGenerateAppInstanceCert;

        /// <summary>
        /// Port to access the gRPC server
        /// </summary>
        public int Port { get; }

        /// <summary>
        /// Start the server.
        /// </summary>
        public void Start();

        /// <summary>
        /// Stop the server.
        /// </summary>
        public void Stop();
    }
}
