/*
 * Contract for placing the application certificate where the UA server reads it.
 */
namespace kepserver_ua_connection
{
    public interface IMelvilinUAServer
    {
        void UpdateCertificate();
    }
}
