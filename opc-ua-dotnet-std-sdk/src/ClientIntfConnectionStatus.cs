/*
 * Translates session status events into one of three status strings, Connected, Connecting or
 * Disconnected, and passes each one with the connection name to the callback given at
 * construction. Subscription creation failures produce no update, and any status type without a
 * case throws.
 */
using System;
using Polly;
using Serilog;
using IPC;
using static AggregationServer.ClientInterfaceStatusEventArgs;

namespace opc_ua_dotnet_std_sdk
{
    public class ClientIntfConnectionStatus
    {
        public const string Connected = "Connected";
        public const string Connecting = "Connecting";
        public const string Disconnected = "Disconnected";
        private readonly Action<string, string> sendStatusUpdate;

        public ClientIntfConnectionStatus(Action<string, string> sendStatusUpdate)
        {
            this.sendStatusUpdate = sendStatusUpdate;
        }

        public void Update(AggregationServer.ClientInterfaceStatusEventArgs e)
        {
            // Created and reconnected both count as Connected, and failed and closing both count
            // as Disconnected, so a consumer of this string cannot tell a failure from a normal
            // close.
            switch (e.Type)
            {
                case AggregationServer.StatusType.SessionCreated:
                case AggregationServer.StatusType.SessionReconnected:
                    sendStatusUpdate(e.ConnectionName, Connected);
                    break;
                case AggregationServer.StatusType.SessionConnecting:
                case AggregationServer.StatusType.SessionReconnecting:
                    sendStatusUpdate(e.ConnectionName, Connecting);
                    break;
                case AggregationServer.StatusType.SessionFailed:
                case AggregationServer.StatusType.SessionClosing:
                    sendStatusUpdate(e.ConnectionName, Disconnected);
                    break;
                case AggregationServer.StatusType.SubscriptionCreationFailure:
                    break;
                default:
                    // Any StatusType without a case here, including one added to the enum later,
                    // raises an exception from Update.
                    throw new Exception("Unhandled AggregationServer.StatusType!");
            }
        }
    }
}
