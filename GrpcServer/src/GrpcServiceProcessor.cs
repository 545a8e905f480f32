using IPC.PluginToUAG;
using Serilog;

namespace GrpcServer
{
    /// <summary>
    /// Registered as a singleton, so every gRPC service and the GrpcServer wrapper share one
    /// instance and one set of handlers.
    /// </summary>
    public class GrpcServiceProcessor
    {
        /// <summary>
        /// Notify that GRPCServiceProcessor has received server interface configuration
        /// </summary>
        public event EventHandler<GrpcServer.OnServerInterfaceConfigReceivedEventArgs> OnServerInterfaceConfigReceived;

        /// <summary>
        /// Notify that GRPCServiceProcessor has received client interface configuration
        /// </summary>
        public IGrpcServer.OnClientInterfaceReceivedHandler OnClientInterfaceReceived
        {
            get => onClientInterfaceReceived;
            set
            { 
                // Null is refused so that ProcessClientInterface always has a handler to call.
                if (value == null)
                {
                    Log.Error("[GrpcServiceProcessor] Attempt to set OnClientInterfaceReceived to null ignored");
                }
                else
                {
                    onClientInterfaceReceived = value; 
                }
            }
        }
        private IGrpcServer.OnClientInterfaceReceivedHandler onClientInterfaceReceived;

        /// <summary>
        /// Notify that GRPCServer has received reissue instance certificate request
        /// </summary>
        public event EventHandler<GrpcServer.OnGenerateAppInstanceCertEventArgs> OnGenerateAppInstanceCert;

        /// <summary>
        /// Initializes the processor with a default client interface handler
        /// </summary>
        public GrpcServiceProcessor()
        {
            // Until a real handler is set, client interface requests are answered with failure.
            onClientInterfaceReceived = OnClientInterfaceReceivedDefault;
        }

        /// <summary>
        /// Process server interface config received event.
        /// </summary>
        /// <param name="request">The received ServerInterfaceRequest</param>
        public void ProcessServerInterfaceConfig(ServerInterfaceRequest request)
        {
            GrpcServer.OnServerInterfaceConfigReceivedEventArgs eventArgs = new GrpcServer.OnServerInterfaceConfigReceivedEventArgs() { request = request };
            Log.Information("Processing service interface config received event.");
            // Runs synchronously on the request thread. If a subscriber throws, the exception goes
            // back to the gRPC call.
            OnServerInterfaceConfigReceived?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Process client interface config received event.
        /// </summary>
        /// <param name="request">The received ClientInterfaceRequest</param>
        public bool ProcessClientInterface(ClientInterfaceRequest request)
        {
            Log.Information("Processing client interface config received event.");
           
            // The caller sees false both when the handler rejects the request and when it throws.
            bool result = false;
            try
            {
                result = onClientInterfaceReceived.Invoke(request);
            }
            catch(Exception ex)
            {
                // Only the exception message is logged, not the stack trace.
                Log.Error("[GrpcServiceProcessor] Unexpected exception " + ex.Message + " processing client interface configuration");
            }
            return result;
        }
        /// <summary>
        /// Process application instance certificate reissue request received event.
        /// </summary>
        /// <param name="request">The received GenerateAppInstanceCertRequest</param>
        public void GenerateAppInstanceCert(GenerateAppInstanceCertRequest request)
        {
            GrpcServer.OnGenerateAppInstanceCertEventArgs eventArgs = new GrpcServer.OnGenerateAppInstanceCertEventArgs() { request = request };
            // Run before the event is raised, so a null request fails here before any subscriber
            // runs.
            Log.Information($"Processing generate application instance certificate event with request type '{request.CertificateReissueRequestType}'");
            OnGenerateAppInstanceCert?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Fallback used before a handler is registered. It always reports failure.
        /// </summary>
        private bool OnClientInterfaceReceivedDefault(ClientInterfaceRequest request)
        {
            return false;
        }
    }
}
