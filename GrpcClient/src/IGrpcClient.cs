/*
 * Declares the gateway-to-plugin operations: four one-way reports (health, event log, client
 * connection status, session count) and two queries that decide a user's authentication and
 * authorization.
 */
using IPC.UAGToPlugin;

namespace GrpcClient
{
    /// <summary>
    /// The gateway's calls to its plugin (IPC.UAGToPlugin).
    /// </summary>
    public interface IGrpcClient
    {
        void UpdateHealthSync(HealthStatusRequest.Types.Status status, string message);
        void LogEventMessageSync(LogEventMessageRequest.Types.Type type, string message);
        void UpdateClientConnectionStatusSync(string connectionName, string status);
        void SessionCountChangedSync(uint sessionCount);
        bool IsAuthenticated(string username, string password);
        AuthorizationResponse IsAuthorized(string username);
    }
}
