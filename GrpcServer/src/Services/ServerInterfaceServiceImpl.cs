/*
 * Handles the AddServerInterfaceConfig gRPC call. It logs the full request, raises the shared
 * processor's server interface event with it, and replies with success.
 */
#pragma warning disable 1591

using Grpc.Core;
using IPC.PluginToUAG;
using Serilog;

namespace GrpcServer.Services
{

    /// <summary>
    /// Implement the ServerInterfaceService.
    /// </summary>
    public class ServerInterfaceServiceImpl : ServerInterfaceService.ServerInterfaceServiceBase
    {
        private readonly GrpcServiceProcessor gRPCServiceProcessor;

        public ServerInterfaceServiceImpl(GrpcServiceProcessor gRPCServiceProcessor)
        {
            this.gRPCServiceProcessor = gRPCServiceProcessor;
        }

        /// <summary>
        /// Add server interface config.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="context"></param>
        /// <returns>ServerInterfaceResponse</returns>
        public override Task<ServerInterfaceResponse> AddServerInterfaceConfig(ServerInterfaceRequest request, ServerCallContext context)
        {
            Log.Information($"Received call to ServerInterfaceServiceImpl::AddServerInterfaceConfig: {request}");
            gRPCServiceProcessor.ProcessServerInterfaceConfig(request);

            // Success is true whenever the subscribers return without throwing, including when
            // none are attached; an exception from a subscriber escapes this method and fails the
            // call instead.
            return Task.FromResult(new ServerInterfaceResponse { Success = true });
        }
    }
}
