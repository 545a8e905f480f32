using Opc.Ua;
using System;

namespace AggregationServer
{
    /// <summary>
    /// An object used to hold settings for a client interface.
    /// </summary>
    public class ClientInterfaceConfiguration
    {
        /// <summary>
        /// The default client interface name is Root. This value will be used
        /// if a Name configuration value is not provided in the config file.
        /// </summary>
        public const string DefaultClientName = "Root";

        /// <summary>
        /// The default session timeout value.
        /// </summary>
        public const uint DefaultSessionTimeout = 60000;

        /// <summary>
        /// The default publishing interval.
        /// </summary>
        public const int DefaultPublishingInterval = 500;

        /// <summary>
        /// The default subscription lifetime.
        /// </summary>
        public const int DefaultSubscriptionLifetime = 500000;

        /// <summary>
        /// The default maximum monitored items per subscription value.
        /// </summary>
        public const int DefaultMaxMonitoredItemsPerSubscription = int.MaxValue;

        /// <summary>
        /// The default passthrough enabled value.
        /// </summary>
        public const bool DefaultPassthroughEnabledSetting = true;

        /// <summary>
        /// The default monitored item queue size.
        /// </summary>
        public const int DefaultQueueSize = 1;

        /// <summary>
        /// The default discard oldest value.
        /// </summary>
        public const bool DefaultDiscardOldest = true;

        /// <summary>
        /// Constructs an instance of a <c>ClientInterfaceConfiguration</c>.
        /// </summary>
        /// <param name="configuredEndpoint">
        /// The <c>configuredEndpoint</c> that will be used to connect to the remote server.
        /// </param>
        public ClientInterfaceConfiguration(ConfiguredEndpoint configuredEndpoint)
            : this(configuredEndpoint, new ClientInterfaceConfiguration.Settings())
        {
        }

        /// <summary>
        /// Constructs an instance of a <c>ClientInterfaceConfiguration</c>.
        /// </summary>
        /// <param name="configuredEndpoint">
        /// The <c>configuredEndpoint</c> that will be used to connect to the remote server.
        /// </param>
        /// <param name="settings">
        /// An object containing all of the configured settings to initialize the client with.
        /// </param>
        public ClientInterfaceConfiguration(ConfiguredEndpoint configuredEndpoint, Settings settings)
        {
            // Both values are stored as given with no null check, so a null endpoint or settings
            // only fails when it is first used.
            ConfiguredEndpoint = configuredEndpoint;
            ConfiguredSettings = settings;
        }

        /// <summary>
        /// Gets the ConfiguredEndpoint object.
        /// </summary>
        public ConfiguredEndpoint ConfiguredEndpoint { get; }

        /// <summary>
        /// Gets the object containing the all of the settings for this configuration.
        /// </summary>
        public Settings ConfiguredSettings { get; }

        /// <summary>
        /// Performs a memberwise clone of the configuration object.
        /// </summary>
        public object MemberwiseClone()
        {
            // The same Settings instance is passed on, so the clone and the original share one
            // Settings object and a change made through either is seen by both.
            return new ClientInterfaceConfiguration(
                ConfiguredEndpoint.MemberwiseClone() as ConfiguredEndpoint,
                ConfiguredSettings);
        }

        /// <summary>
        /// An object for tracking all of the configuration settings for a client interface.
        /// </summary>
        public class Settings
        {
            /// <summary>
            /// The Name of the client interface. This will be used for the
            /// application name that is passed to the remote aggregation
            /// server. This field is required, but will default to Root.
            /// </summary>
            public string Name { get; set; } = DefaultClientName;

            /// <summary>
            /// The session timeout value that will be used when
            /// connecting to the remote server.
            /// </summary>
            public uint SessionTimeout { get; set; } = DefaultSessionTimeout;

            /// <summary>
            /// The publishing interval that will be used with the remote server.
            /// </summary>
            public int PublishingInterval { get; set; } = DefaultPublishingInterval;

            /// <summary>
            /// The subscription lifetime for subscriptions on the remote server.
            /// </summary>
            public int SubscriptionLifetime { get; set; } = DefaultSubscriptionLifetime;

            /// <summary>
            /// The max monitored items used for subscription items on the
            /// remote server.
            /// </summary>
            public int MaxMonitoredItemsPerSubscription { get; set; }
                = DefaultMaxMonitoredItemsPerSubscription;

            /// <summary>
            /// Setting passthrough to be enabled or disabled on this client interface.
            /// </summary>
            public bool PassthroughEnabled { get; set; } = DefaultPassthroughEnabledSetting;

            /// <summary>
            /// This is the default value used for the monitored item queue size.
            /// </summary>
            public int MonitoredItemNotificationQueueSize { get; set; } = DefaultQueueSize;

            /// <summary>
            /// The setting for discarding the oldest value in the queue.
            /// </summary>
            public bool DiscardOldest { get; set; } = DefaultDiscardOldest;

            /// <summary>
            /// Check if these settings are considered equal to the settings being passed in.
            /// </summary>
            /// <param name="settings2">The settings that these settings are being compared to.</param>
            /// <returns>True/False indicating if these settings are equal to the settings being compared to.</returns>
            public bool Equals(Settings settings2)
            {
                if (this == null && settings2 == null)
                {
                    return true;
                }
                else if (this == null || settings2 == null)
                {
                    return false;
                }

                // This compares exactly the fields that GetHashCode mixes, so equal settings give
                // equal hashes. Name is compared ordinally, so "Root" and "root" differ, and Name
                // must not be null.
                return Name.Equals(settings2.Name, StringComparison.Ordinal)
                    && PublishingInterval.Equals(settings2.PublishingInterval)
                    && SubscriptionLifetime.Equals(settings2.SubscriptionLifetime)
                    && SessionTimeout.Equals(settings2.SessionTimeout)
                    && MaxMonitoredItemsPerSubscription.Equals(settings2.MaxMonitoredItemsPerSubscription)
                    && PassthroughEnabled.Equals(settings2.PassthroughEnabled)
                    && MonitoredItemNotificationQueueSize.Equals(settings2.MonitoredItemNotificationQueueSize)
                    && DiscardOldest.Equals(settings2.DiscardOldest);
            }

            /// <summary>
            /// Return a new hash code representing the properties/values of these settings.
            /// </summary>
            /// <returns>The hash code for the properties/values of these settings.</returns>
            public override int GetHashCode()
            {
                // Each step multiplies the running hash by 23 and adds the next field's hash, so
                // field order matters. Arithmetic is unchecked by default, so overflow wraps
                // instead of throwing. For example, starting at 17 with a Name hash of 5 gives 17
                // * 23 + 5 = 396, and the next step with PublishingInterval 500 gives 396 * 23 +
                // 500 = 9608.
                int hash = 17;
                // Name must not be null here, or this throws NullReferenceException.
                hash = hash * 23 + Name.GetHashCode();
                hash = hash * 23 + PublishingInterval.GetHashCode();
                hash = hash * 23 + SessionTimeout.GetHashCode();
                hash = hash * 23 + SubscriptionLifetime.GetHashCode();
                hash = hash * 23 + MaxMonitoredItemsPerSubscription.GetHashCode();
                hash = hash * 23 + PassthroughEnabled.GetHashCode();
                hash = hash * 23 + MonitoredItemNotificationQueueSize.GetHashCode();
                hash = hash * 23 + DiscardOldest.GetHashCode();
                return hash;
            }
        }
    }
}
