using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Opc.Ua;
using Opc.Ua.Client;
using ISession = Opc.Ua.Client.ISession;
using Subscription = Opc.Ua.Client.Subscription;

namespace AggregationServer
{
    /// <summary>
    /// Owns the session to one remote server and its subscriptions, and reports the session's
    /// life as status events. The session object is also the lock callers take around changes to
    /// its subscriptions.
    /// </summary>
    public class ClientInterfaceSessionManager
    {
        private readonly ClientInterfaceConfiguration.Settings m_settings;
        private readonly ApplicationConfiguration m_configuration;
        private readonly ConfiguredEndpoint m_endpoint;
        private readonly SubscriptionBuilder m_subscriptionBuilder;
        private readonly object m_lock = new object();
        private readonly Log m_log = new Log();
        private ISession m_session;
        private bool m_keepAliveLost;

        public event EventHandler<ClientInterfaceStatusEventArgs> ClientInterfaceStatusEvent;

        /// <summary>
        /// The gateway never enables reverse connect on an endpoint, so the reverse connect
        /// manager is not used.
        /// </summary>
        public ClientInterfaceSessionManager(
            ClientInterfaceConfiguration.Settings settings,
            ApplicationConfiguration configuration,
            ConfiguredEndpoint endpoint,
            ReverseConnectManager reverseConnectManager,
            SubscriptionBuilder subscriptionBuilder)
        {
            m_settings = settings;
            m_configuration = configuration;
            m_endpoint = endpoint;
            m_subscriptionBuilder = subscriptionBuilder;
        }

        /// <summary>
        /// The open session, or null.
        /// </summary>
        public ISession Session => m_session;

        /// <summary>
        /// Returns the open session, opening one first when there is none. A failure is thrown
        /// with the cause as InnerException.
        /// </summary>
        public ISession GetSession()
        {
            lock (m_lock)
            {
                if (m_session != null)
                {
                    return m_session;
                }

                RaiseStatus(StatusType.SessionConnecting);
                try
                {
                    IUserIdentity identity = m_endpoint.UserIdentity switch
                    {
                        UserNameIdentityToken userName => new UserIdentity(userName),
                        X509IdentityToken x509 => new UserIdentity(x509),
                        _ => new UserIdentity()
                    };
                    m_session = Opc.Ua.Client.Session.Create(
                        m_configuration,
                        m_endpoint,
                        false,
                        m_settings.Name,
                        m_settings.SessionTimeout,
                        identity,
                        null).GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    throw new InvalidOperationException($"Could not create session to '{m_endpoint.EndpointUrl}': {e.Message}", e);
                }

                m_keepAliveLost = false;
                m_session.KeepAlive += OnKeepAlive;
                RaiseStatus(StatusType.SessionCreated);
                return m_session;
            }
        }

        public void CloseSession()
        {
            lock (m_lock)
            {
                if (m_session == null)
                {
                    return;
                }

                RaiseStatus(StatusType.SessionClosing);
                m_session.KeepAlive -= OnKeepAlive;
                try
                {
                    m_session.Close();
                }
                catch (Exception e)
                {
                    m_log.Do.LogTrace(e, "Error closing session of '" + m_settings.Name + "'.");
                }
                m_session = null;
            }
        }

        /// <summary>
        /// Forgets the session, so the next GetSession opens a new one.
        /// </summary>
        public void Reset()
        {
            lock (m_lock)
            {
                if (m_session != null)
                {
                    m_session.KeepAlive -= OnKeepAlive;
                }
                m_session = null;
                m_keepAliveLost = false;
            }
        }

        public IEnumerable<Subscription> GetSubscriptions()
        {
            return m_session?.Subscriptions;
        }

        /// <summary>
        /// Deletes the subscription on the remote server and removes it from the session.
        /// </summary>
        public void RemoveSubscription(Subscription subscription)
        {
            try
            {
                subscription.Delete(true);
            }
            catch (Exception e)
            {
                m_log.Do.LogTrace(e, "Error deleting subscription of '" + m_settings.Name + "'.");
            }
            (subscription.Session ?? m_session)?.RemoveSubscription(subscription);
        }

        /// <summary>
        /// Returns a subscription of the session with room for one more item, creating one when
        /// all are full. Returns null when the remote server refuses a new one.
        /// </summary>
        public Subscription GetNextAvailableSubscription()
        {
            ISession session = GetSession();
            // A setting of 0 or less (unset) means no limit.
            int max = m_settings.MaxMonitoredItemsPerSubscription > 0 ? m_settings.MaxMonitoredItemsPerSubscription : int.MaxValue;
            Subscription subscription = session.Subscriptions.FirstOrDefault(x => x.MonitoredItemCount < max);
            if (subscription != null)
            {
                return subscription;
            }

            subscription = m_subscriptionBuilder.BuildSubscription();
            session.AddSubscription(subscription);
            try
            {
                subscription.Create();
            }
            catch (Exception e)
            {
                session.RemoveSubscription(subscription);
                RaiseStatus(StatusType.SubscriptionCreationFailure, (e as ServiceResultException)?.StatusCode, e.Message);
                return null;
            }
            return subscription;
        }

        /// <summary>
        /// Finds the downstream item of a local item: its client handle is the local item's id.
        /// </summary>
        public Opc.Ua.Client.MonitoredItem FindCorrespondingDownstreamMonitoredItem(Opc.Ua.Server.IMonitoredItem monitoredItem)
        {
            if (monitoredItem is not Opc.Ua.Server.MonitoredItem localItem)
            {
                return null;
            }
            return GetSubscriptions()?.Select(x => x.FindItemByClientHandle(localItem.Id)).FirstOrDefault(x => x != null);
        }

        /// <summary>
        /// A bad keep-alive reports reconnecting once; the next good one reports reconnected.
        /// </summary>
        private void OnKeepAlive(ISession session, KeepAliveEventArgs e)
        {
            bool lost = ServiceResult.IsBad(e.Status);
            if (lost == m_keepAliveLost)
            {
                return;
            }

            m_keepAliveLost = lost;
            if (lost)
            {
                RaiseStatus(StatusType.SessionReconnecting, e.Status.Code, e.Status.ToString());
            }
            else
            {
                RaiseStatus(StatusType.SessionReconnected);
            }
        }

        private void RaiseStatus(StatusType type, uint? statusCode = null, string description = null)
        {
            ClientInterfaceStatusEvent?.Invoke(this, new ClientInterfaceStatusEventArgs()
            {
                Type = type,
                ConnectionName = m_settings.Name,
                EndpointUrl = m_endpoint.EndpointUrl,
                StatusCode = statusCode ?? ClientInterfaceStatusEventArgs.StatusCodeNotAvailable,
                Description = description
            });
        }
    }
}
