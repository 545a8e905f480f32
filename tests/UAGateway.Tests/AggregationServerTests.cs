/*
 * Exercises the aggregation gateway in process. NamespaceMapper and NamespaceURICache are checked
 * directly against namespace tables and a temporary JSON file. The server tests start a TestServer
 * through ApplicationInstance and drive its master node manager with hand-built OperationContexts.
 * A downstream Device is another StandardServer in the same process, and a client interface can
 * reach it only because both run here; endpoints on ports where nothing was started have no server
 * behind them. Each test that starts a server stops it in a finally block or by disposal, and each
 * temporary file is deleted in a finally block.
 */
using AggregationServer;
using Opc.Ua;
using Opc.Ua.Configuration;
using Opc.Ua.Server;
using Xunit;
using Server = AggregationServer.AggregationServer;

namespace UAGateway.Tests;

public class AggregationServerTests
{
    const string UaUri = "http://opcfoundation.org/UA/";

    /// <summary>
    /// Exposes the gateway's protected server state for assertions. ServerInternal throws
    /// BadServerHalted while no server state exists, so Master, NamespaceUris and ClientInterfaces
    /// can be used only between Start and Stop. ClientInterfaces keeps the master's registration
    /// order, which the name assertions compare against.
    /// </summary>
    sealed class TestServer : Server
    {
        /// <summary>
        /// When a file is given, the namespaceURICache field is replaced with a cache that persists
        /// to that file, so a test can reload the file and see what the gateway wrote. Otherwise
        /// the base class's cache stays in place.
        /// </summary>
        public TestServer(List<ClientInterfaceConfiguration> configurations, string cacheFile = null) : base(configurations, new ApplicationConfiguration(), null)
        {
            if (cacheFile != null) namespaceURICache = new(new NamespaceURICacheSerializer(cacheFile));
        }

        public MasterNodeManager Master => ServerInternal.NodeManager;
        public NamespaceTable NamespaceUris => ServerInternal.NamespaceUris;
        public List<ClientInterfaceNodeManager> ClientInterfaces => Master.NodeManagers.OfType<ClientInterfaceNodeManager>().ToList();
    }

    // A downstream server started in this process: the folder Line under Objects, with the variables Level and Speed, in "urn:device".
    internal sealed class Device : StandardServer
    {
        public readonly int Port = GrpcLinkTests.FreePort();
        /// <summary>
        /// Set by the node manager while the address space is built during Start, so both are null
        /// until the constructor's Start returns.
        /// </summary>
        public BaseDataVariableState Level, Speed;

        /// <summary>
        /// Starts on construction: Start runs StartApplication, which creates and starts the master
        /// node manager below. It then registers the server, so an endpoint URL with this port on
        /// localhost resolves to it. Disposing stops the server, and a later Stop then does
        /// nothing.
        /// </summary>
        public Device() => Start(new ApplicationConfiguration { ApplicationUri = "urn:device-app", ServerConfiguration = new ServerConfiguration { BaseAddresses = { $"opc.tcp://localhost:{Port}" } } });

        /// <summary>
        /// Adds this node manager beside the master's built-in managers and hands it the Device, so
        /// the manager can store the variables it creates.
        /// </summary>
        protected override MasterNodeManager CreateMasterNodeManager(IServerInternal server, ApplicationConfiguration configuration) =>
            new MasterNodeManager(server, configuration, null, new NodeManager(server, configuration, this));

        sealed class NodeManager(IServerInternal server, ApplicationConfiguration configuration, Device device) : CustomNodeManager2(server, configuration, "urn:device")
        {
            /// <summary>
            /// Builds Objects/Line with the children Level and Speed. Line's inverse Organizes
            /// reference links Line up to Objects. The forward reference stored in
            /// externalReferences for ObjectsFolder is what lets a browse of Objects list Line.
            /// </summary>
            public override void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences)
            {
                var line = new FolderState(null) { NodeId = new NodeId("Line", NamespaceIndex), BrowseName = new QualifiedName("Line", NamespaceIndex) };
                line.AddReference(ReferenceTypeIds.Organizes, true, ObjectIds.ObjectsFolder);
                externalReferences[ObjectIds.ObjectsFolder] = [new NodeStateReference(ReferenceTypeIds.Organizes, false, line.NodeId)];
                BaseDataVariableState Variable(string name)
                {
                    // Both variables start at 1.5. AccessLevel 3 is CurrentRead plus CurrentWrite,
                    // and the write through the gateway needs the write bit.
                    var variable = new BaseDataVariableState(line) { NodeId = new NodeId(name, NamespaceIndex), BrowseName = new QualifiedName(name, NamespaceIndex), Value = 1.5, AccessLevel = 3 };
                    line.AddChild(variable);
                    return variable;
                }
                (device.Level, device.Speed) = (Variable("Level"), Variable("Speed"));
                // Registers Line together with its children in this manager's namespace.
                AddPredefinedNode(SystemContext, line);
            }
        }
    }

    /// <summary>
    /// Builds an unsecured client interface configuration for localhost at the given port. Only the
    /// name is set, and the tests see that name as Settings.Name and as the browse name of the
    /// interface's folder under Objects.
    /// </summary>
    static ClientInterfaceConfiguration Config(string name, int port)
    {
        var endpoint = new ConfiguredEndpoint();
        endpoint.Update(new EndpointDescription { EndpointUrl = $"opc.tcp://localhost:{port}", SecurityMode = MessageSecurityMode.None, SecurityPolicyUri = SecurityPolicies.None });
        return new ClientInterfaceConfiguration(endpoint, new ClientInterfaceConfiguration.Settings { Name = name });
    }

    /// <summary>
    /// Returns the instance so that a test can stop it and start the same server object again.
    /// </summary>
    static async Task<ApplicationInstance> Start(Server server)
    {
        var application = new ApplicationInstance { ApplicationConfiguration = new ApplicationConfiguration { ServerConfiguration = new ServerConfiguration() } };
        await application.Start(server);
        return application;
    }

    static NamespaceMapper Mapper(string[] local, string[] remote, string applicationUri) =>
        Mapper(new NamespaceTable(local), remote, applicationUri);

    /// <summary>
    /// Marks the diagnostics namespace as a type system namespace. The first test expects that
    /// namespace to be carried over under its own URI rather than prefixed with the application
    /// URI.
    /// </summary>
    static NamespaceMapper Mapper(NamespaceTable local, string[] remote, string applicationUri)
    {
        var mapper = new NamespaceMapper { TypeSystemNamespaceUris = [Namespaces.OpcUaDiagnostics] };
        mapper.Initialize(local, new NamespaceTable(remote), applicationUri);
        return mapper;
    }

    [Fact]
    public void NamespaceMapper_MapsIdsNamesAndVariantsToLocalIndexesAndBack()
    {
        // Remote index 1 (urn:remote) is appended as local 2 with the application URI as prefix.
        // Remote index 2 (diagnostics) becomes local 3 unchanged, so the remote-to-local indexes
        // are 0 to 0, 1 to 2 and 2 to 3.
        var mapper = Mapper([UaUri, "urn:gateway"], [UaUri, "urn:remote", Namespaces.OpcUaDiagnostics], "urn:app:A");

        Assert.Equal([UaUri, "urn:gateway", "urn:app:A:urn:remote", Namespaces.OpcUaDiagnostics], mapper.LocalNamespaceUris.ToArray());
        Assert.Equal([0, 2, 3], mapper.LocalNamespaceIndexes);
        var remoteId = new NodeId("Tag", 1);
        Assert.Equal(new NodeId("Tag", 2), mapper.ToLocalId(remoteId));
        Assert.Equal(remoteId, mapper.ToRemoteId(new NodeId("Tag", 2)));
        // ToLocalName reads index 2 as a remote index (diagnostics, local 3). ToRemoteName reads
        // it as a local index (urn:app:A:urn:remote, remote 1).
        Assert.Equal(new QualifiedName("Name", 3), mapper.ToLocalName(new QualifiedName("Name", 2)));
        Assert.Equal(new QualifiedName("Name", 1), mapper.ToRemoteName(new QualifiedName("Name", 2)));
        // Variants are mapped element by element, including NodeId arrays: remote (Tag,1) and
        // (5,2) become local (Tag,2) and (5,3).
        Assert.Equal(new NodeId("Tag", 2), mapper.ToLocalVariant(new Variant(remoteId)).Value);
        Assert.Equal([new NodeId("Tag", 2), new NodeId(5u, 3)], (NodeId[])mapper.ToLocalVariant(new Variant(new[] { remoteId, new NodeId(5u, 2) })).Value);
        Assert.Equal([remoteId], (NodeId[])mapper.ToRemoteVariant(new Variant(new[] { new NodeId("Tag", 2) })).Value);
        // Index 7 is not in the remote table.
        Assert.Equal(new NodeId(9u, 7), mapper.ToLocalId(new NodeId(9u, 7)));
    }

    [Fact]
    public void NamespaceURICache_UpdatesReloadsMergesAndRemovesOneClientInterface()
    {
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        try
        {
            var cache = new NamespaceURICache(new NamespaceURICacheSerializer(file));
            var first = Mapper([UaUri, "urn:gateway"], [UaUri, "urn:r1"], "urn:app:A");
            cache.Update(first, "urn:app:A");
            // AB's mapper is built on A's local table, so AB's URI sits at local index 3 after A's
            // URI at 2. The reload below shows that both URIs end up in the same file.
            cache.Update(Mapper(first.LocalNamespaceUris, [UaUri, "urn:r2"], "urn:app:AB"), "urn:app:AB");
            // A's next update keeps AB's entries: "urn:app:A" is only the start of AB's URN.
            cache.Update(first, "urn:app:A");

            var reloaded = new NamespaceURICache(new NamespaceURICacheSerializer(file));
            reloaded.Load();
            // Index 1, which held urn:gateway in the mappers' tables and belongs to no client
            // interface, comes back as a single space. The cached URIs therefore keep indexes 2
            // and 3.
            Assert.Equal([UaUri, " ", "urn:app:A:urn:r1", "urn:app:AB:urn:r2"], reloaded.MergeNamespaceTable(new NamespaceTable([UaUri])).ToArray());

            // Removes A's URI but keeps AB's, although "urn:app:A" is a prefix of "urn:app:AB".
            // The fresh load shows that the removal reaches the file.
            reloaded.RemoveAllURIsThatIncludeURN("urn:app:A");
            var afterRemove = new NamespaceURICache(new NamespaceURICacheSerializer(file));
            afterRemove.Load();
            Assert.Equal(["urn:app:AB:urn:r2"], afterRemove.GetURIs());
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void NamespaceURICache_MissingOrCorruptFileGivesEmptyCache()
    {
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        try
        {
            var cache = new NamespaceURICache(new NamespaceURICacheSerializer(file));
            // Load throws neither for a missing file nor for text that is not JSON. Both cases
            // leave the cache empty, including a second load on the same instance.
            cache.Load();
            Assert.Equal(0, cache.Count);
            File.WriteAllText(file, "{ not json");
            cache.Load();
            Assert.Equal(0, cache.Count);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public async Task AggregationServer_RunsOneClientInterfacePerConfigurationAndReconfiguresLive()
    {
        // No server is started on ports 48401 to 48403 in this process, so no interface can open a
        // session. The test needs only the node managers and their local folders.
        var server = new TestServer([Config("A", 48401), Config("B", 48402)]);
        // Allows everything. The asserts check that this very delegate instance is handed to every
        // client interface, including ones added later.
        ClientInterfaceNodeManager.CheckUserPermissionsDelegate check = (identity, permission) => true;
        server.CheckUserPermissions = check;
        var failed = new TaskCompletionSource<ClientInterfaceStatusEventArgs>();
        // Uses TrySetResult because the handler may run more than once for A; only the first
        // failure is kept.
        server.ClientInterfaceStatusEvent += (sender, e) =>
        {
            if (e.Type == StatusType.SessionFailed && e.ConnectionName == "A") failed.TrySetResult(e);
        };
        var application = await Start(server);
        try
        {
            Assert.Equal(["A", "B"], server.ClientInterfaces.Select(x => x.Settings.Name));
            Assert.All(server.ClientInterfaces, x => Assert.Same(check, x.CheckUserPermissions));

            // No transport here: the first metadata update (after 5 s) cannot open the session.
            var e = await failed.Task.WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Equal(new Uri("opc.tcp://localhost:48401"), e.EndpointUrl);
            Assert.Equal(StatusCodes.BadNotConnected, e.StatusCode);

            // A's own folder is checked locally: it has no such method. With no session, a monitored item on it fails with the
            // session's error, and a history read that also holds another manager's node is answered for A's node alone.
            OperationContext Context(RequestType type) => new(new RequestHeader(), type, null);
            server.Master.Browse(Context(RequestType.Browse), null, 0, [new BrowseDescription { NodeId = ObjectIds.ObjectsFolder, ResultMask = (uint)BrowseResultMask.All }], out var browsed, out _);
            var folderA = (NodeId)browsed[0].References.Single(r => r.BrowseName?.Name == "A").NodeId;
            server.Master.Call(Context(RequestType.Call), [new CallMethodRequest { ObjectId = folderA, MethodId = new NodeId(1u) }], out var called, out _);
            Assert.Equal(StatusCodes.BadMethodInvalid, called[0].StatusCode);
            // The master fills these lists by index, so each list holds one null slot per request.
            var errors = new List<ServiceResult> { null };
            server.Master.CreateMonitoredItems(Context(RequestType.CreateMonitoredItems), 1, 100, TimestampsToReturn.Both,
                [new MonitoredItemCreateRequest { ItemToMonitor = new ReadValueId { NodeId = folderA, AttributeId = Attributes.DisplayName }, RequestedParameters = new MonitoringParameters() }],
                errors, new List<MonitoringFilterResult> { null }, new List<IMonitoredItem> { null }, false);
            Assert.Equal(StatusCodes.BadNotConnected, errors[0].Code);
            // No assertion follows: the call must return without throwing, although ObjectsFolder
            // belongs to another node manager.
            server.ClientInterfaces[0].HistoryRead(Context(RequestType.HistoryRead), null, TimestampsToReturn.Both, false,
                [new HistoryReadValueId { NodeId = ObjectIds.ObjectsFolder }, new HistoryReadValueId { NodeId = folderA }], new List<HistoryReadResult> { null, null }, new List<ServiceResult> { null, null });

            var kept = server.ClientInterfaces[1];
            // A is dropped, B's manager is reused as it is, and C is created; the resulting order
            // is B, C, as given.
            server.SetClientInterfaceConfigurations([Config("B", 48402), Config("C", 48403)]);
            Assert.Equal(["B", "C"], server.ClientInterfaces.Select(x => x.Settings.Name));
            Assert.Same(kept, server.ClientInterfaces[0]);
            Assert.Same(check, server.ClientInterfaces[1].CheckUserPermissions);

            // The same server object started again brings back the last list.
            application.Stop();
            await application.Start(server);
            Assert.Equal(["B", "C"], server.ClientInterfaces.Select(x => x.Settings.Name));
        }
        finally
        {
            application.Stop();
        }
    }

    [Fact]
    public async Task AggregationServer_BrowsesReadsWritesAndMonitorsADeviceThroughItsClientInterface()
    {
        // Disposed at the end of the method, after the finally block. If the test got as far as
        // device.Stop, this second Stop finds no state and returns.
        using var device = new Device();
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        var server = new TestServer([Config("Device", device.Port)], file);
        var statuses = new List<StatusType>();
        // Status events can arrive on other threads, so every add and every read takes the lock on
        // the list.
        server.ClientInterfaceStatusEvent += (sender, e) => { lock (statuses) statuses.Add(e.Type); };
        var application = await Start(server);
        try
        {
            OperationContext Context(RequestType type) => new(new RequestHeader(), type, null);
            ExpandedNodeId Child(ExpandedNodeId parent, string name)
            {
                server.Master.Browse(Context(RequestType.Browse), null, 0, [new BrowseDescription { NodeId = (NodeId)parent, ResultMask = (uint)BrowseResultMask.All }], out var results, out _);
                return results[0].References.SingleOrDefault(r => r.BrowseName?.Name == name)?.NodeId;
            }

            // The first metadata update (after 5 s) opens the session; then the device's nodes appear under the client interface's folder.
            ExpandedNodeId root = Child(ObjectIds.ObjectsFolder, "Device");
            // Polls by browsing for up to 30 s. Once Line is visible, exactly two statuses must
            // have been reported: connecting, then created.
            Assert.True(SpinWait.SpinUntil(() => Child(root, "Line") != null, TimeSpan.FromSeconds(30)));
            lock (statuses) Assert.Equal([StatusType.SessionConnecting, StatusType.SessionCreated], statuses);
            var level = (NodeId)Child(Child(root, "Line"), "Level");
            // The device's urn:device namespace is registered in the gateway as
            // ":Device:urn:device", and Level keeps its string identifier under that index. The
            // same URI must also be in the cache file handed to TestServer.
            Assert.Equal(new NodeId("Level", (ushort)server.NamespaceUris.GetIndex(":Device:urn:device")), level);
            var cache = new NamespaceURICache(new NamespaceURICacheSerializer(file));
            cache.Load();
            Assert.Contains(":Device:urn:device", cache.GetURIs());

            // Read returns the device variable's initial 1.5, and the written 2.5 lands in the
            // device's own variable object.
            server.Master.Read(Context(RequestType.Read), 0, TimestampsToReturn.Both, [new ReadValueId { NodeId = level }], out var values, out _);
            Assert.Equal(1.5, values[0].Value);
            server.Master.Write(Context(RequestType.Write), [new WriteValue { NodeId = level, Value = new DataValue(new Variant(2.5)) }], out var results, out _);
            Assert.Equal(StatusCodes.Good, results[0].Code);
            Assert.Equal(2.5, device.Level.Value);

            // An event item refused beside it leaves Level's item its initial value.
            var items = new List<IMonitoredItem> { null, null };
            MonitoredItemCreateRequest Item(NodeId node, uint attribute) => new() { ItemToMonitor = new ReadValueId { NodeId = node, AttributeId = attribute }, MonitoringMode = MonitoringMode.Reporting, RequestedParameters = new MonitoringParameters { QueueSize = 10 } };
            var errors = new List<ServiceResult> { null, null };
            server.Master.CreateMonitoredItems(Context(RequestType.CreateMonitoredItems), 1, 100, TimestampsToReturn.Both,
                [Item(level, Attributes.Value), Item((NodeId)Child(root, "Line"), Attributes.EventNotifier)], errors, new List<MonitoringFilterResult> { null, null }, items, false);
            Assert.Equal(StatusCodes.BadAttributeIdInvalid, errors[1].Code);
            // The accepted item holds the current value 2.5 among its queued samples, even though
            // the other request in the same call failed.
            Assert.Contains(((Opc.Ua.Server.MonitoredItem)items[0]).QueuedValues.ToArray(), v => Equals(v.Value, 2.5));
            device.Level.Value = 7.0;
            // ClearChangeMasks reports the new value to the device server's monitors; only then
            // can 7.0 reach the gateway's item, which the test waits up to 10 s for.
            device.Level.ClearChangeMasks(null, false);
            Assert.True(SpinWait.SpinUntil(() => ((Opc.Ua.Server.MonitoredItem)items[0]).QueuedValues.ToArray().Any(v => Equals(v.Value, 7.0)), TimeSpan.FromSeconds(10)));

            // The device stops: the next keep-alive reports the lost connection.
            device.Stop();
            Assert.True(SpinWait.SpinUntil(() => { lock (statuses) return statuses.Contains(StatusType.SessionReconnecting); }, TimeSpan.FromSeconds(15)));
        }
        finally
        {
            application.Stop();
            File.Delete(file);
        }
    }

    [Fact]
    public async Task FenvovoNodeManager_AnswersEventNotifierMonitoredItemWithBadAttributeIdInvalid()
    {
        // With an empty configuration list no client interface node manager exists, so the request
        // is handled by the server's own node managers.
        var server = new TestServer([]);
        var application = await Start(server);
        try
        {
            var request = new MonitoredItemCreateRequest
            {
                ItemToMonitor = new ReadValueId { NodeId = ObjectIds.Server, AttributeId = Attributes.EventNotifier },
                MonitoringMode = MonitoringMode.Reporting,
                RequestedParameters = new MonitoringParameters()
            };
            var errors = new List<ServiceResult> { null };
            var items = new List<IMonitoredItem> { null };
            server.Master.CreateMonitoredItems(new OperationContext(new RequestHeader(), RequestType.CreateMonitoredItems, null), 1, 100, TimestampsToReturn.Both,
                [request], errors, new List<MonitoringFilterResult> { null }, items, false);
            // EventNotifier is refused for the Server object itself, not only for nodes behind a
            // client interface.
            Assert.Equal(StatusCodes.BadAttributeIdInvalid, errors[0].Code);
            // No item is left behind in a node manager for the rejected request.
            Assert.Null(items[0]);
        }
        finally
        {
            application.Stop();
        }
    }

    [Theory]
    [InlineData(60, 7, 9u)]
    [InlineData(60, 6, 10u)]
    [InlineData(60, 0, 60u)]
    public void SubscriptionBuilder_RoundsLifetimeCountUp(int lifetime, int publishingInterval, uint expected)
    {
        // LifetimeCount is the lifetime divided by the publishing interval, rounded up. 60/7 is
        // about 8.6 and gives 9, and 60/6 is exactly 10 and stays 10. An interval of 0 gives the
        // lifetime itself, 60, instead of dividing by zero.
        var settings = new ClientInterfaceConfiguration.Settings { SubscriptionLifetime = lifetime, PublishingInterval = publishingInterval };
        Assert.Equal(expected, new SubscriptionBuilder(x => x, settings).BuildSubscription().LifetimeCount);
    }
}
