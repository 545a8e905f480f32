/*
 * Runs the gRPC server as a standalone console process. It initializes the shared utilities, then
 * builds a server on every local address with the default port and certificate paths. It blocks in
 * Run until the host shuts down, for example on Ctrl-C.
 */
using System;
using System.IO;

namespace GrpcServer
{
    public static class Program
    {
        private static void Main()
        {
            Console.Out.WriteLine("Executing UAG GRPC Server standalone (CTRL-C to exit)...");
            try
            {
                common.Utilities.Initialize();
                GrpcServerBuilder builder = new GrpcServerBuilder();
                builder
                    .WithAddress(System.Net.IPAddress.Any, OEMDefaults.OEMDefaultValues.uagServiceGRPCPort)
                    .WithInstanceCertificate(System.IO.Path.Combine(common.Utilities.installedAppDataPath, common.CertificateStorePathStrings.GrpcCertificatePath),
                                             System.IO.Path.Combine(common.Utilities.installedAppDataPath, common.CertificateStorePathStrings.GrpcPrivateKeyPath))
                    .Build()
                    .Run();
            }
            catch (Exception e)
            {
                // Any startup failure, such as an unreadable certificate, is printed rather than
                // rethrown, so the completion line still follows.
                Console.Out.WriteLine(e);
            }
            Console.Out.WriteLine("UAG GRPC Server standalone execution has completed!");
        }
    }
}
