/*
 * Holds the settings for one client-side OPC UA connection: the endpoint URL, message mode,
 * security policy, identity and credentials, plus an optional nested group of subscription and
 * queue settings. A plain string converts implicitly to an instance with no security and anonymous
 * identity. GetSecurityPolicyURI turns the chosen SecurityPolicy into the URI string the OPC UA
 * stack expects.
 */
using System;
using Opc.Ua;
using kepserver_ua_connection;
using IPC;

namespace opc_ua_dotnet_std_sdk
{
    public sealed class ClientInterfaceConnectionConfiguration
    {
        // Address URL [Should start with opc.tcp://]
        public string UrlName { get; set; }

        // Message Security Mode - Sign, SignAndEncrypt
        public MessageMode messageMode { get; set; }


        // Security Policy
        public SecurityPolicy securityPolicy { get; set; }

        // User Identity
        public UserIdentityPolicy userIdentityPolicy { get; set; }

        // User Name
        public string Username { get; set; }

        // Password
        public string Password { get; set; }

        // Communication Settings

        public CommunicationSettings Settings { get; set; }

        /// <summary>
        /// Every property starts at a default, most of them taken from
        /// AggregationServer.ClientInterfaceConfiguration, so a new instance works without setting
        /// anything; MaxMonitoredItemsPerSubscription defaults to int.MaxValue and DiscardOldest to
        /// true.
        /// </summary>
        public class CommunicationSettings
        {
            // Subscription Name
            public string Name { get; set; } = "Root";

            // Session Timeout (m/s)
            public uint SessionTimeout { get; set; } = AggregationServer.ClientInterfaceConfiguration.DefaultSessionTimeout;

            // Publishing Interval [0,300000] (m/s)
            public int PublishingInterval { get; set; } = AggregationServer.ClientInterfaceConfiguration.DefaultPublishingInterval;

            // Subscription Lifetime [0,0xFFFFFFFF] (m/s)
            public int SubscriptionLifetime { get; set; } = AggregationServer.ClientInterfaceConfiguration.DefaultSubscriptionLifetime;

            // Max Monitored Items Per Subscription [0,0xFFFFFFFF]
            public int MaxMonitoredItemsPerSubscription { get; set; } = int.MaxValue;

            // Enable passthrough
            public bool PassthroughEnabled { get; set; } = true;

            // Notification Queue Size [0,0xFFFFFF]
            public int MonitoredItemNotificationQueueSize { get; set; } = AggregationServer.ClientInterfaceConfiguration.DefaultQueueSize;

            // Discard Policy -> true (Discard Oldest), false (Discard Newest)
            public bool DiscardOldest { get; set; } = true;
        }

        public static implicit operator ClientInterfaceConnectionConfiguration(string url) => new ClientInterfaceConnectionConfiguration
        {
            UrlName = url,
            messageMode = MessageMode.None,
            securityPolicy = SecurityPolicy.None,
            userIdentityPolicy = UserIdentityPolicy.Anonymous,
            Username = null,
            Password = null,
            Settings = null
        };

        /// <summary>
        /// Maps each enum value to the matching SecurityPolicies URI constant from the OPC UA
        /// stack; any value outside the six listed cases yields an empty string instead of
        /// throwing.
        /// </summary>
        public static string GetSecurityPolicyURI(SecurityPolicy policy) => policy switch
        {
            SecurityPolicy.Aes128_Sha256_Rsa_Oaep => SecurityPolicies.Aes128_Sha256_RsaOaep,
            SecurityPolicy.Aes256_Sha256_Rsa_Pss => SecurityPolicies.Aes256_Sha256_RsaPss,
            SecurityPolicy.Basic256Sha256 => SecurityPolicies.Basic256Sha256,
            SecurityPolicy.Basic128Rsa15 => SecurityPolicies.Basic128Rsa15,
            SecurityPolicy.Basic256 => SecurityPolicies.Basic256,
            SecurityPolicy.None => SecurityPolicies.None,
            _ => String.Empty,
        };
    }
}
