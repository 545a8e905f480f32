/*
 * Builds client subscriptions whose data-change and event notifications are copied into
 * server-side monitored items. Each incoming client item must have its Handle set to the matching
 * Opc.Ua.Server.MonitoredItem; until then its notifications are dropped. For every notification
 * the item is looked up under a lock on the session, its variants are passed through the
 * ToLocalVariantHandler callback, and the result is queued on the server item after the lock is
 * released.
 */
using System.Collections.Generic;
using System;
using Microsoft.Extensions.Logging;
using Opc.Ua.Client;
using Opc.Ua.Server;
using Opc.Ua;
using MonitoredItem = Opc.Ua.Server.MonitoredItem;
using Subscription = Opc.Ua.Client.Subscription;

namespace AggregationServer
{
    public class SubscriptionBuilder
    {
        /// <summary>
        /// Supplies PublishingInterval and SubscriptionLifetime, both read when a subscription is
        /// built.
        /// </summary>
        private readonly ClientInterfaceConfiguration.Settings m_settings;
        /// <summary>
        /// Applied to every data value and event field before it is queued.
        /// </summary>
        private ToLocalVariantHandler m_ToLocalVariantCallback;
        private readonly Log m_log;

        public SubscriptionBuilder(ToLocalVariantHandler callback, ClientInterfaceConfiguration.Settings settings)
        {
            m_ToLocalVariantCallback = callback;
            m_settings = settings;
            m_log = new Log();
        }

        /// <summary>
        /// Keep-alive count, notification limit and priority are fixed; only the publishing
        /// interval and the lifetime count come from the settings. With the item cache disabled,
        /// notifications reach the two fast callbacks below as raw lists.
        /// </summary>
        public Subscription BuildSubscription()
        {
            return new Subscription()
            {
                PublishingInterval = m_settings.PublishingInterval,
                KeepAliveCount = 100,
                LifetimeCount = CalculateRequestedSubscriptionLifetimeCount(),
                MaxNotificationsPerPublish = 10000,
                Priority = 1,
                PublishingEnabled = true,
                TimestampsToReturn = TimestampsToReturn.Both,
                DisableMonitoredItemCache = true,
                FastDataChangeCallback = OnDataChangeNotification,
                FastEventCallback = OnEventNotification,
                RepublishAfterTransfer = true
            };
        }

        /// <summary>
        /// Handles the items one at a time, so an item with an unknown or unset handle is skipped
        /// without affecting the rest of the batch.
        /// </summary>
        public void OnDataChangeNotification(
            Subscription subscription,
            DataChangeNotification notification,
            IList<string> stringTable)
        {
            for (int i = 0; i < notification.MonitoredItems.Count; i++)
            {
                MonitoredItem monitoredItem = null;
                DataValue value = null;
                ServiceResult error = null;
                // The lock covers only the lookup and conversion; QueueValue is called after the
                // lock has been released.
                lock (subscription.Session)
                {
                    Opc.Ua.Client.MonitoredItem clientItem = subscription.FindItemByClientHandle(notification.MonitoredItems[i].ClientHandle);
                    if (clientItem != null)
                    {
                        Opc.Ua.MonitoredItemNotification item = notification.MonitoredItems[i];

                        // Any status other than Good, uncertain codes included, produces an error
                        // that carries the diagnostic info resolved against stringTable.
                        if (item.Value.StatusCode != StatusCodes.Good)
                        {
                            error = new ServiceResult(item.Value.StatusCode, item.DiagnosticInfo, stringTable);
                        }

                        // value is the notification's own DataValue, so the conversion and
                        // timestamp below change the notification in place.
                        value = item.Value;
                        
                        value.WrappedValue = m_ToLocalVariantCallback(item.Value.WrappedValue);
                        // Only the server timestamp is replaced with the current UTC time; the
                        // source timestamp is kept.
                        value.ServerTimestamp = DateTime.UtcNow;

                        if (clientItem.Handle is MonitoredItem serverItem)
                        {
                            monitoredItem = serverItem;
                        }
                        else
                        {
                            m_log.Do.LogWarning($"OnDataChangeNotification: MonitoredItem.Handle is not yet set to type Opc.Ua.Server.MonitoredItem for ClientHandle={notification.MonitoredItems[i].ClientHandle} in SubscriptionId={subscription.Id}.");
                        }
                    }
                    else
                    {
                        m_log.Do.LogTrace($"OnDataChangeNotification received with unknown ClientHandle={notification.MonitoredItems[i].ClientHandle} for SubscriptionId={subscription.Id}.");
                    }
                }

                // Reached for unknown client handles and for items whose Handle is not yet a
                // server item.
                if (monitoredItem == null)
                {
                    continue;
                }

                // Non-data-change server items are ignored even when a value arrived for them.
                if (monitoredItem.IsDataChangeItem())
                {
                    monitoredItem.QueueValue(value, error);
                }
            }
        }

        /// <summary>
        /// Mirrors the data-change path, converting every field of each event in place before it is
        /// queued.
        /// </summary>
        public void OnEventNotification(
            Subscription subscription,
            EventNotificationList notification,
            IList<string> stringTable)
        {
            for (int i = 0; i < notification.Events.Count; i++)
            {
                MonitoredItem monitoredItem = null;
                EventFieldList eventFields = null;
                lock (subscription.Session)
                {
                    Opc.Ua.Client.MonitoredItem clientItem = subscription.FindItemByClientHandle(notification.Events[i].ClientHandle);
                    if (clientItem != null)
                    {
                        eventFields = notification.Events[i];
                        for (int ii = 0; ii < eventFields.EventFields.Count; ii++)
                        {
                            // Each field is overwritten in the notification's own list.
                            eventFields.EventFields[ii] = m_ToLocalVariantCallback(eventFields.EventFields[ii]);
                        }
                        if (clientItem.Handle is MonitoredItem serverItem)
                        {
                            monitoredItem = serverItem;
                            // Replaces the upstream client handle with the server item's client
                            // handle so the queued event carries the server item's handle.
                            eventFields.ClientHandle = monitoredItem.ClientHandle;
                        }

                    }
                }

                if (monitoredItem == null)
                {
                    continue;
                }

                // Unlike data changes, events are queued without checking the item's kind.
                monitoredItem.QueueEvent(eventFields);
            }
        }

        private uint CalculateRequestedSubscriptionLifetimeCount()
        {
            // Round up
            int lifetime = m_settings.SubscriptionLifetime;
            int publishingInterval = Math.Max(1, m_settings.PublishingInterval);
            // Ceiling division: SubscriptionLifetime 60 with PublishingInterval 7 gives 60 / 7 =
            // 8, remainder 4, so 9. A PublishingInterval of 0 (as fast as the server can) is
            // divided as 1.
            bool hasFractionalLifetimeCount = lifetime % publishingInterval != 0;

            int lifetimeCount = lifetime / publishingInterval;

            if (hasFractionalLifetimeCount)
                lifetimeCount += 1;

            // An exact division, such as a lifetime of 60 with interval 6, gives 10 with no
            // increment.
            return (uint)lifetimeCount;
        }
    }
}
