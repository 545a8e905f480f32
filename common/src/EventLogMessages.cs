/*
 * Builds the text of event log messages about OPC UA instance certificates, endpoint failures and
 * client sessions, embedding the status code and message of a ServiceResultException where one is
 * given.
 */
using Opc.Ua;

namespace common
{
    public static class EventLogMessages
    {
        public enum InstanceCertificateType
        {
            ServerInterface,
            ClientInterface,
        }
        public static string ApplicationInstanceCertInvalid(InstanceCertificateType instanceCertType, ServiceResultException sre)
        {
            // Any value other than ServerInterface takes the client wording, and the certificate
            // name is the same string used as the certificate store folder name.
            string instanceCert = instanceCertType == InstanceCertificateType.ServerInterface ? CertificateStorePathStrings.ServerInterface : CertificateStorePathStrings.ClientInterface;
            string connectionTypeString = instanceCertType == InstanceCertificateType.ServerInterface ? "clients" : "servers";
            // Shows both the exception's own status code and the status code of its Result,
            // followed by the exception message.
            return $"The {instanceCert} Application Instance Certificate is invalid and will need to be updated (UA {connectionTypeString} must trust the new certificate to connect) | Status code = {sre.StatusCode} ({sre.Result.StatusCode}), Description = {sre.Message}";

        }
        public static string InvalidServerEndpointFailureError(ServiceResultException sre)
        {
            return $"An invalid server endpoint has failed on server interface start. | Status code = {sre.StatusCode}, Description = {sre.Message}";
        }

        public static string ServerInterfaceSessionCreatedByClient(string applicationUri)
        {
            return $"Client established a session with the server interface. | Client ApplicationUri: {applicationUri}";
        }
    }
}
