/*
 * Turns session and subscription status events into log messages at Info, Warning or Error level
 * and sends them through the callback given at construction. Session failures are deduplicated:
 * each pair of status code and endpoint URL is logged once and then remembered. A later
 * SessionCreated for that endpoint forgets its remembered failures, so the next failure there is
 * logged again. SessionConnecting is ignored, and unknown status types throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;
using IPC;
using IPC.UAGToPlugin;
using static AggregationServer.ClientInterfaceStatusEventArgs;

namespace opc_ua_dotnet_std_sdk
{
    public class ClientIntfStatusEventLogger
    {
        private readonly Action<LogEventMessageRequest.Types.Type, String> sendEventMessage;
        /// <summary>
        /// Keyed by both status code and endpoint URL text, so the same code from two endpoints, or
        /// two different codes from one endpoint, are each logged.
        /// </summary>
        private HashSet<(uint statusCode, string endpoint)> eventArgsCache;

        public ClientIntfStatusEventLogger(Action<LogEventMessageRequest.Types.Type, String> sendEventMessage)
        {
            this.sendEventMessage = sendEventMessage;
            eventArgsCache = new HashSet<(uint, string)>();
        }

        public void LogMessage(AggregationServer.ClientInterfaceStatusEventArgs e)
        {
            switch (e.Type)
            {
                case AggregationServer.StatusType.SessionCreated:
                    // Rebuilds the set without this endpoint's entries. Example: after failures
                    // with codes A and B at endpoint X and code A at endpoint Y, a session created
                    // at X leaves only (A, Y).
                    eventArgsCache = eventArgsCache.Where(x => x.endpoint != e.EndpointUrl.ToString()).ToHashSet();
                    sendEventMessage(LogEventMessageRequest.Types.Type.Info, $"Created session with downstream server. | Endpoint URL = '{e.EndpointUrl}'");
                    break;
                case AggregationServer.StatusType.SessionFailed:
                    // Endpoints are compared by their string form, which is the same form used
                    // when the pair is added below.
                    if (eventArgsCache.Contains((e.StatusCode, e.EndpointUrl.ToString())))
                    {
                        break; // Skip logging if this error has already been logged
                    }
                    // Formats the code as uppercase hexadecimal, so 255 becomes "FF"; the
                    // StatusCodeNotAvailable value prints as "n/a".
                    var statusCode = e.StatusCode != StatusCodeNotAvailable ? e.StatusCode.ToString("X") : "n/a";
                    sendEventMessage(LogEventMessageRequest.Types.Type.Error, $"Failure while establishing session with downstream server. | Endpoint URL = '{e.EndpointUrl}', Status Code = '{statusCode}', Description = '{e.Description}'");
                    eventArgsCache.Add((e.StatusCode, e.EndpointUrl.ToString()));
                    break;
                case AggregationServer.StatusType.SessionReconnecting:
                    sendEventMessage(LogEventMessageRequest.Types.Type.Warning, $"Reconnecting session with downstream server. | Endpoint URL = '{e.EndpointUrl}'");
                    break;
                case AggregationServer.StatusType.SessionReconnected:
                    sendEventMessage(LogEventMessageRequest.Types.Type.Info, $"Reconnected session with downstream server. | Endpoint URL = '{e.EndpointUrl}'");
                    break;
                case AggregationServer.StatusType.SessionClosing:
                    sendEventMessage(LogEventMessageRequest.Types.Type.Info, $"Closed session with downstream server. | Endpoint URL = '{e.EndpointUrl}'");
                    break;
                case AggregationServer.StatusType.SubscriptionCreationFailure:
                    // Uses the same formatting as session failures but is not deduplicated, so
                    // every subscription failure is logged.
                    var subStatusCode = e.StatusCode != StatusCodeNotAvailable ? e.StatusCode.ToString("X") : "n/a";
                    sendEventMessage(LogEventMessageRequest.Types.Type.Warning, $"Failed to add subscription for device | Endpoint URL = '{e.EndpointUrl}', Status Code = '{subStatusCode}', Description = '{e.Description}'");
                    break;
                case AggregationServer.StatusType.SessionConnecting:
                    break;
                default:
                    throw new Exception("Unhandled AggregationServer.SessionStatusType!");
            }
        }
    }
}
