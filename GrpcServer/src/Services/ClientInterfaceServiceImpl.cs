/*
 * Handles the AddClientInterfaceConfig gRPC call. It logs a copy of the request with passwords
 * masked, passes the unmasked request to the shared GrpcServiceProcessor, and returns that
 * processor's boolean verdict as the response's Success flag.
 */
#pragma warning disable 1591

using Grpc.Core;
using IPC.PluginToUAG;
using Serilog;

namespace GrpcServer.Services
{

    /// <summary>
    /// Implement the ClientInterfaceService.
    /// </summary>
    public class ClientInterfaceServiceImpl : ClientInterfaceService.ClientInterfaceServiceBase
    {
        private readonly GrpcServiceProcessor gRPCServiceProcessor;

        public ClientInterfaceServiceImpl(GrpcServiceProcessor gRPCServiceProcessor)
        {
            this.gRPCServiceProcessor = gRPCServiceProcessor;
        }

        /// <summary>
        /// Add client interface config.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="context"></param>
        /// <returns>ClientInterfaceResponse</returns>
        public override Task<ClientInterfaceResponse> AddClientInterfaceConfig(ClientInterfaceRequest request, ServerCallContext context)
        {
            // Mask passwords before logging the request
            ClientInterfaceRequest logRequest = request.Clone();
            foreach (var clientInterfaceConfig in logRequest.ClientInterfaceConfigurations)
            {
                // Only the clone is masked, so the processor still receives the real passwords;
                // empty passwords stay empty, which leaves visible in the log which entries had
                // none.
                if (!string.IsNullOrEmpty(clientInterfaceConfig.Password))
                {
                    clientInterfaceConfig.Password = "******";
                }
            }

            Log.Information($"Received ClientInterfaceRequest: {logRequest}");

            // This is false when no handler has been set or the handler threw, because the
            // processor falls back to false in both cases.
            bool result = gRPCServiceProcessor.ProcessClientInterface(request);
            return Task.FromResult(new ClientInterfaceResponse { Success = result });
        }
    }
}
