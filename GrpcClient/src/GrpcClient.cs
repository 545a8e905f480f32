/*
 * Sends the gateway's reports and user checks to the plugin as blocking gRPC calls over one
 * channel that the constructor creates. The constructor reads the instance certificate and its
 * private key from PEM files under the installed app-data folder. It presents that certificate as
 * the TLS client certificate and accepts the server only when the server's certificate hash equals
 * the same certificate's thumbprint. Calls wrapped in TryCall log the exception's message and
 * return normally, so IsAuthenticated then yields false and IsAuthorized an empty
 * AuthorizationResponse.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using Grpc.Net.Client;
using IPC.UAGToPlugin;
using Serilog;

namespace GrpcClient
{
    /// <summary>
    /// Talks to the plugin over HTTP/2 with TLS. Both ends present the instance certificate, and the
    /// plugin is accepted only when its certificate has the same thumbprint, as GrpcServer does with
    /// its clients. Reports the gateway does not guard are logged and dropped when the plugin is not
    /// reachable; the user checks then deny.
    /// </summary>
    public class GrpcClient : IGrpcClient
    {
        private readonly UAGToPluginService.UAGToPluginServiceClient client;

        public GrpcClient(string serverAddress)
        {
            X509Certificate2 instanceCertificate = X509Certificate2.CreateFromPemFile(
                Path.Combine(common.Utilities.installedAppDataPath, common.CertificateStorePathStrings.GrpcCertificatePath),
                Path.Combine(common.Utilities.installedAppDataPath, common.CertificateStorePathStrings.GrpcPrivateKeyPath));
            // Round-trips the certificate through a PKCS#12 export and reload so its private key
            // is no longer ephemeral. The Windows TLS stack (SChannel) cannot use an ephemeral key
            // for a client certificate.
            instanceCertificate = X509CertificateLoader.LoadPkcs12(instanceCertificate.Export(X509ContentType.Pfx), null);
            var handler = new SocketsHttpHandler();
            handler.SslOptions.ClientCertificates = new X509CertificateCollection { instanceCertificate };
            // Chain and name errors are ignored; only the pin decides. Both sides are uppercase
            // hex SHA-1 hashes, so the ordinal Equals matches the same certificate. A server that
            // sends no certificate gives null, and Equals(null) rejects it.
            handler.SslOptions.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) =>
                instanceCertificate.Thumbprint.Equals(certificate?.GetCertHashString());
            client = new UAGToPluginService.UAGToPluginServiceClient(
                GrpcChannel.ForAddress(serverAddress, new GrpcChannelOptions { HttpHandler = handler }));
        }

        public void UpdateHealthSync(HealthStatusRequest.Types.Status status, string message) =>
            TryCall(() => client.UpdateHealth(new HealthStatusRequest { Status = status, Message = message }));

        public void LogEventMessageSync(LogEventMessageRequest.Types.Type type, string message) =>
            TryCall(() => client.LogEventMessage(new LogEventMessageRequest { Type = type, Message = message }));

        public void UpdateClientConnectionStatusSync(string connectionName, string status) =>
            TryCall(() => client.UpdateClientConnectionStatus(new ClientConnectionStatusRequest { ConnectionName = connectionName, Status = status }));

        public void SessionCountChangedSync(uint sessionCount) =>
            client.SessionCountChanged(new SessionCountRequest { SessionCount = sessionCount });

        public bool IsAuthenticated(string username, string password)
        {
            bool result = false;
            // If the call throws, the assignment never runs and result stays false, so a failed
            // call denies the user.
            TryCall(() => result = client.Authenticate(new AuthenticationRequest { Username = username, Password = password }).IsAuthenticated);
            return result;
        }

        public AuthorizationResponse IsAuthorized(string username)
        {
            // Starts with proto3 default field values, and the caller gets exactly this object
            // when the call fails.
            AuthorizationResponse result = new AuthorizationResponse();
            TryCall(() => result = client.Authorize(new AuthorizationRequest { Username = username }));
            return result;
        }

        private static void TryCall(Action call)
        {
            try
            {
                call();
            }
            catch (Exception ex)
            {
                Log.Error($"[GrpcClient] Call to the UA Gateway plugin failed: {ex.Message}");
            }
        }
    }
}
