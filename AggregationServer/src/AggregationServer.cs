/*
 * Builds the server's master node manager from a kept list of client interface configurations,
 * creating one ClientInterfaceNodeManager per entry, and while running brings the live set in line
 * with a new list. m_lock guards the kept list, the manager list and the permission delegate; the
 * permission setter, the reconcile and the start all take it. Until CreateMasterNodeManager has
 * run and the server is running, SetClientInterfaceConfigurations only replaces the kept list.
 * Status events from each manager and from its session manager are re-raised as this server's own
 * event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Opc.Ua;
using Opc.Ua.Server;

namespace AggregationServer
{
    /// <summary>
    /// A server that puts each configured downstream server's address space under its Objects
    /// folder, through one ClientInterfaceNodeManager per client interface configuration. The last
    /// configuration list is kept, so every start builds the same client interfaces.
    /// </summary>
    public class AggregationServer : StandardServer
    {
        private readonly object m_lock = new object();
        private readonly ApplicationConfiguration m_clientConfiguration;
        private readonly List<ClientInterfaceNodeManager> m_clientNodeManagers = new List<ClientInterfaceNodeManager>();
        private readonly Log m_log = new Log();
        /// <summary>
        /// Always a private copy made by Clone; CreateMasterNodeManager reads it at every start.
        /// </summary>
        private List<ClientInterfaceConfiguration> m_configurations;
        private ClientInterfaceNodeManager.CheckUserPermissionsDelegate m_checkUserPermissions;
        private IServerInternal m_server;
        private MasterNodeManager m_masterNodeManager;

        /// <summary>
        /// Set by the subclass after construction; handed to every client interface.
        /// </summary>
        protected NamespaceURICache namespaceURICache;

        public event EventHandler<ClientInterfaceStatusEventArgs> ClientInterfaceStatusEvent;

        /// <param name="configuration">The client-interface configuration the downstream
        /// sessions use.</param>
        public AggregationServer(
            List<ClientInterfaceConfiguration> clientConfigurations,
            ApplicationConfiguration configuration,
            ILoggerFactory loggerFactory)
        {
            // Factory is static, so the factory of the most recently constructed server serves
            // every Log instance in the process.
            Log.Factory = loggerFactory;
            m_clientConfiguration = configuration;
            // Copied so that later changes to the caller's list do not alter what a start builds.
            m_configurations = Clone(clientConfigurations);
        }

        /// <summary>
        /// Copied to every client interface, including those already running.
        /// </summary>
        public ClientInterfaceNodeManager.CheckUserPermissionsDelegate CheckUserPermissions
        {
            get => m_checkUserPermissions;
            set
            {
                lock (m_lock)
                {
                    m_checkUserPermissions = value;
                    // Runs under the lock, so each manager gets the new delegate either here or
                    // from CreateClientInterface, which reads the field when it builds the
                    // manager.
                    m_clientNodeManagers.ForEach(x => x.CheckUserPermissions = value);
                }
            }
        }

        /// <summary>
        /// Keeps the list for later starts and, on a running server, adds and removes client
        /// interfaces so the running set matches it. Unchanged ones are left alone.
        /// </summary>
        public void SetClientInterfaceConfigurations(List<ClientInterfaceConfiguration> configurations)
        {
            lock (m_lock)
            {
                m_configurations = Clone(configurations);
                // m_server is set together with m_masterNodeManager, so checking the manager first
                // keeps m_server from being read while it is still null.
                if (m_masterNodeManager == null || !m_server.IsRunning)
                {
                    return;
                }

                // Each running manager is turned back into a configuration so the comparer can
                // match it against the new list.
                var running = m_clientNodeManagers.Select(x => new ClientInterfaceConfiguration(x.Endpoint, x.Settings)).ToList();
                new CollectionSynchronizer<ClientInterfaceConfiguration>()
                {
                    // Removal finds the manager by endpoint reference, which matches for
                    // configurations built from the running list above.
                    EqualityComparer = new ConfigurationComparer(),
                    RemoveAction = x => RemoveClientInterface(m_clientNodeManagers.First(nm => nm.Endpoint == x.ConfiguredEndpoint)),
                    AddAction = AddClientInterface
                }.Synchronize(m_configurations, running);
            }
        }

        protected override MasterNodeManager CreateMasterNodeManager(IServerInternal server, ApplicationConfiguration configuration)
        {
            lock (m_lock)
            {
                m_server = server;
                // A restart builds every manager again from the kept list, so the list is emptied
                // and holds only this start's managers.
                m_clientNodeManagers.Clear();
                INodeManager[] nodeManagers = m_configurations.Select(CreateClientInterface).ToArray();
                // Kept so a running server can register and unregister namespaces when client
                // interfaces are added or removed.
                return m_masterNodeManager = new FenvovoNodeManager(server, configuration, null, nodeManagers);
            }
        }

        private ClientInterfaceNodeManager CreateClientInterface(ClientInterfaceConfiguration configuration)
        {
            var nodeManager = new ClientInterfaceNodeManager(
                m_server,
                m_clientConfiguration,
                configuration.ConfiguredEndpoint,
                null,
                false,
                configuration.ConfiguredSettings,
                namespaceURICache);
            // Hands the current delegate to managers that are created after the setter has run.
            nodeManager.CheckUserPermissions = m_checkUserPermissions;
            nodeManager.ClientInterfaceStatusEvent += OnClientInterfaceStatus;
            // The manager and its session manager both raise status, and both are routed to the
            // same forwarding handler.
            nodeManager.ClientInterfaceSessionManager.ClientInterfaceStatusEvent += OnClientInterfaceStatus;
            m_clientNodeManagers.Add(nodeManager);
            return nodeManager;
        }

        /// <summary>
        /// Does for one manager on a running server what the start does for all.
        /// </summary>
        private void AddClientInterface(ClientInterfaceConfiguration configuration)
        {
            m_log.Do.LogDebug($"Adding client interface '{configuration.ConfiguredSettings.Name}'.");
            ClientInterfaceNodeManager nodeManager = CreateClientInterface(configuration);
            foreach (ushort index in nodeManager.NamespaceIndexes)
            {
                // Registering each namespace lets the master send requests for those namespaces to
                // the new manager.
                m_masterNodeManager.RegisterNamespaceManager(m_server.NamespaceUris.GetString(index), nodeManager);
            }
            m_masterNodeManager.NodeManagers.Add(nodeManager);

            var externalReferences = new Dictionary<NodeId, IList<IReference>>();
            nodeManager.CreateAddressSpace(externalReferences);
            // The references that CreateAddressSpace collects for nodes outside the new manager
            // are offered to every manager, the new one included.
            foreach (INodeManager other in m_masterNodeManager.NodeManagers)
            {
                other.AddReferences(externalReferences);
            }
        }

        private void RemoveClientInterface(ClientInterfaceNodeManager nodeManager)
        {
            m_log.Do.LogDebug($"Removing client interface '{nodeManager.Settings.Name}'.");
            // Unregistered before its nodes are deleted, so the master stops routing requests to a
            // manager that is being torn down.
            m_masterNodeManager.NodeManagers.Remove(nodeManager);
            foreach (ushort index in nodeManager.NamespaceIndexes)
            {
                m_masterNodeManager.UnregisterNamespaceManager(m_server.NamespaceUris.GetString(index), nodeManager);
            }
            m_clientNodeManagers.Remove(nodeManager);
            nodeManager.DeleteAddressSpace();
            // Its namespaces are not kept for a later start.
            if (nodeManager.Endpoint.Description?.Server != null)
            {
                namespaceURICache?.RemoveAllURIsThatIncludeURN(nodeManager.GenerateServerUrn());
            }
            nodeManager.Dispose();
        }

        private void OnClientInterfaceStatus(object sender, ClientInterfaceStatusEventArgs e)
        {
            // The sender becomes this server; the args still carry the connection name and
            // endpoint URL.
            ClientInterfaceStatusEvent?.Invoke(this, e);
        }

        private static List<ClientInterfaceConfiguration> Clone(List<ClientInterfaceConfiguration> configurations)
        {
            // A null list becomes an empty one, so a start builds no client interfaces. The copy
            // is shallow, so nested objects such as endpoints are shared with the caller.
            return (configurations ?? new List<ClientInterfaceConfiguration>()).Select(x => (ClientInterfaceConfiguration)x.MemberwiseClone()).ToList();
        }

        /// <summary>
        /// Configurations are equal when their endpoints and settings are.
        /// </summary>
        private sealed class ConfigurationComparer : IEqualityComparer<ClientInterfaceConfiguration>
        {
            private readonly ConfiguredEndpointEqualityComparer m_endpointComparer = new ConfiguredEndpointEqualityComparer();

            public bool Equals(ClientInterfaceConfiguration x, ClientInterfaceConfiguration y)
            {
                // When the endpoint matches but the settings differ, the configurations are
                // unequal, so the reconcile replaces the manager instead of keeping it.
                return m_endpointComparer.Equals(x.ConfiguredEndpoint, y.ConfiguredEndpoint) && x.ConfiguredSettings.Equals(y.ConfiguredSettings);
            }

            public int GetHashCode(ClientInterfaceConfiguration x)
            {
                // Both parts go into the hash, so configurations that compare equal also hash
                // equal, as the comparer contract requires.
                return m_endpointComparer.GetHashCode(x.ConfiguredEndpoint) * 23 + x.ConfiguredSettings.GetHashCode();
            }
        }
    }
}
