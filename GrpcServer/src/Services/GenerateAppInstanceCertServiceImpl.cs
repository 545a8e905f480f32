/*
 * Handles the GenerateAppInstanceCert gRPC call by logging it and raising the shared processor's
 * certificate reissue event with the request.
 */
#pragma warning disable 1591

using Grpc.Core;
using IPC.PluginToUAG;
using Serilog;

namespace GrpcServer.Services
{
    /// <summary>
    /// Implement the GenerateAppInstanceCert service.
    /// </summary>
    public class GenerateAppInstanceCertServiceImpl : GenerateAppInstanceCertService.GenerateAppInstanceCertServiceBase
    {
        private readonly GrpcServiceProcessor gRPCServiceProcessor;

        public GenerateAppInstanceCertServiceImpl(GrpcServiceProcessor gRPCServiceProcessor)
        {
            this.gRPCServiceProcessor = gRPCServiceProcessor;
        }

        public override Task<GenerateAppInstanceCertResponse> GenerateAppInstanceCert(GenerateAppInstanceCertRequest request, ServerCallContext context)
        {
            Log.Information($"Received call to GenerateAppInstanceCertServiceImpl::GenerateAppInstanceCert");
            gRPCServiceProcessor.GenerateAppInstanceCert(request);

            // Success is true whenever the event handlers return without throwing, whatever they
            // did, so it does not confirm that a certificate was produced.
            return Task.FromResult(new GenerateAppInstanceCertResponse { Success = true });
        }
    }
}
