/*
 * Gathers the listen address, port and certificate and key paths for a GrpcServer, starting from
 * defaults that bind to every local address. Each With call overwrites the earlier values and
 * returns the same builder, so the calls chain in any order.
 */
using IPC.PluginToUAG;
using System.Net;

namespace GrpcServer
{
    public class GrpcServerBuilder
    {
        private IPAddress address = IPAddress.Any;
        private int listeningPort = OEMDefaults.OEMDefaultValues.uagServiceGRPCPort;
        private string certificatePath = System.IO.Path.Combine(common.Utilities.installedAppDataPath, common.CertificateStorePathStrings.GrpcCertificatePath);
        private string privateKeyPath = System.IO.Path.Combine(common.Utilities.installedAppDataPath, common.CertificateStorePathStrings.GrpcPrivateKeyPath);

        public GrpcServerBuilder WithAddress(IPAddress address, int listeningPort)
        {
            this.address = address;
            this.listeningPort = listeningPort;
            return this;
        }

        public GrpcServerBuilder WithInstanceCertificate(string certificatePath, string privateKeyPath)
        {
            this.certificatePath = certificatePath;
            this.privateKeyPath = privateKeyPath;
            return this;
        }

        /// <summary>
        /// The server reads the PEM certificate and key while it is being constructed, so a missing
        /// or unreadable file fails here rather than at start.
        /// </summary>
        public GrpcServer Build()
        {
            return new GrpcServer(address, listeningPort, certificatePath, privateKeyPath);
        }
    }
}
