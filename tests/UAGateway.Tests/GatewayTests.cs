/*
 * Tests the gateway end to end over gRPC. Each Rig starts the plugin from GrpcLinkTests and,
 * unless told not to, a UAGatewayServer connected to it. Tests send configuration the way the
 * plugin would, then read back both the resulting OPC UA ApplicationConfiguration and the requests
 * stored in FakePlugin.Calls. The gateway answers asynchronously, so Rig.Apply and Rig.WaitFor
 * poll that shared list, for example counting RUNNING health reports. Some tests call the status,
 * event-logging and identity-validation classes directly, with delegates that collect what they
 * output.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AggregationServer;
using common;
using IPC.PluginToUAG;
using IPC.UAGToPlugin;
using kepserver_ua_connection;
using Microsoft.AspNetCore.Builder;
using Opc.Ua;
using opc_ua_dotnet_std_sdk;
using Health = IPC.UAGToPlugin.HealthStatusRequest.Types.Status;
using EventType = IPC.UAGToPlugin.LogEventMessageRequest.Types.Type;
using UserIdentityPolicy = IPC.PluginToUAG.UserIdentityPolicy;
using MessageMode = IPC.PluginToUAG.MessageMode;
using StatusCode = Opc.Ua.StatusCode;

namespace UAGateway.Tests;

public class GatewayTests
{
    /// <summary>
    /// Builds a request with the given adapter and port pairs, one None/None security policy and an
    /// anonymous token policy. Tests add more policies to these collections.
    /// </summary>
    private static ServerInterfaceRequest ServerRequest(params (string adapter, uint port)[] addresses) => new()
    {
        ServerInterfaceConfiguration = new()
        {
            BaseAddresses = { addresses.Select(a => new BaseAddress { NetworkAdapter = a.adapter, Port = a.port }) },
            SecurityPolicies = { new IPC.PluginToUAG.SecurityPolicy { MessageMode = MessageMode.NoneMm, SecurityPolicy_ = SecurityPolicyUri.NoneSp } },
            UserTokenPolicies = { new IPC.PluginToUAG.UserTokenPolicy { TokenType = UserIdentityPolicy.Anonymous } },
        }
    };

    [Fact]
    public void ServerInterfaceConfigurationIsAppliedAndTheServerStarted()
    {
        using var rig = new Rig();
        var request = ServerRequest(("all", 4841), ("LocalHost", 4842), ("gw-host", 4843));
        var config = request.ServerInterfaceConfiguration;
        // Basic256 and Basic128Rsa15 both come out as Basic256Sha256, while Aes256Sha256Rsapss is
        // kept, so the four requested policies give four entries.
        config.SecurityPolicies.Add(new[] { (MessageMode.Sign, SecurityPolicyUri.Basic256), (MessageMode.SignAndEncrypt, SecurityPolicyUri.Basic128Rsa15),
            (MessageMode.SignAndEncrypt, SecurityPolicyUri.Aes256Sha256Rsapss) }.Select(p => new IPC.PluginToUAG.SecurityPolicy { MessageMode = p.Item1, SecurityPolicy_ = p.Item2 }));
        // The username and certificate token policies are given Basic256Sha256, and the anonymous
        // one keeps None.
        config.UserTokenPolicies.Add(new[] { UserIdentityPolicy.UsernamePassword, UserIdentityPolicy.X509Certificate }.Select(t => new IPC.PluginToUAG.UserTokenPolicy { TokenType = t }));
        config.ServerRegistration = new() { Enabled = true, MaxRegistrationIntervalMs = 5000 };
        // int.MaxValue is not applied as given; the queue size comes out as 1000000000.
        config.CommunicationConfig = new() { MaxNotificationQueueSize = int.MaxValue, MaxSessionTimeout = 7000 };
        // Passing 1 waits for the first RUNNING report, because this is the first apply on a new
        // rig.
        var server = rig.Apply(request, 1);

        Assert.Equal(new[] { $"opc.tcp://{Utilities.GetHostFullyQualifiedDomainName()}:4841", "opc.tcp://127.0.0.1:4842", "opc.tcp://gw-host:4843" }, server.BaseAddresses);
        Assert.Equal(new[] { (MessageSecurityMode.None, SecurityPolicies.None), (MessageSecurityMode.Sign, SecurityPolicies.Basic256Sha256),
            (MessageSecurityMode.SignAndEncrypt, SecurityPolicies.Basic256Sha256), (MessageSecurityMode.SignAndEncrypt, SecurityPolicies.Aes256_Sha256_RsaPss) },
            server.SecurityPolicies.Select(p => (p.SecurityMode, p.SecurityPolicyUri)));
        Assert.Equal(new[] { (UserTokenType.Anonymous, SecurityPolicies.None), (UserTokenType.UserName, SecurityPolicies.Basic256Sha256), (UserTokenType.Certificate, SecurityPolicies.Basic256Sha256) },
            server.UserTokenPolicies.Select(p => (p.TokenType, p.SecurityPolicyUri)));
        Assert.Equal((5000, 1000000000, 7000), (server.MaxRegistrationInterval, server.MaxNotificationQueueSize, server.MaxSessionTimeout));
        // One apply sends STARTING, CONFIGURING and RUNNING in that order.
        Assert.Equal(new[] { Health.Starting, Health.Configuring, Health.Running }, rig.Seen<HealthStatusRequest>().Select(h => h.Status));
        Assert.Contains(rig.Seen<LogEventMessageRequest>(), e => e.Type == EventType.ServerIntfEventOut && e.Message.StartsWith("Using .NET"));

        // Registration disabled writes 0 and a negative queue size becomes 0; then an interval-less registration keeps it.
        config.ServerRegistration = new() { Enabled = false, MaxRegistrationIntervalMs = 5000 };
        config.CommunicationConfig = new() { MaxNotificationQueueSize = -3 };
        // The old server reference shows the new queue size, so the same ServerConfiguration
        // object is updated in place. A communication config with no session timeout leaves 7000
        // unchanged.
        Assert.Equal((0, 0, 7000), (rig.Apply(request, 2).MaxRegistrationInterval, server.MaxNotificationQueueSize, server.MaxSessionTimeout));
        config.ServerRegistration = new() { Enabled = true };
        config.CommunicationConfig = new() { MaxNotificationQueueSize = 500 };
        Assert.Equal((0, 500), (rig.Apply(request, 3).MaxRegistrationInterval, server.MaxNotificationQueueSize));
    }

    [Fact]
    public void ClientConfigurationIsRefusedBeforeTheServerRunsAndAppliedAfterWithoutSelfConnectingOnes()
    {
        using var rig = new Rig();
        // The free port serves as the gateway's own server port, and port + 1 stands for a
        // different server.
        uint port = (uint)GrpcLinkTests.FreePort();
        // Each client has an empty communication config, so every setting keeps its default.
        ClientInterfaceConfig Client(string name, string url) => new() { Name = name, EndpointURL = url, CommunicationConfig = new() };
        var request = new ClientInterfaceRequest
        {
            ClientInterfaceConfigurations =
            {
                Client("self", $"opc.tcp://localhost:{port}"), Client("self-ip", $"opc.tcp://127.0.0.1:{port}/path"),
                Client("self-host", $"opc.tcp://{Dns.GetHostName()}:{port}"), Client("downstream", $"opc.tcp://localhost:{port + 1}"),
                Client("unresolved", $"opc.tcp://no-such-host.invalid:{port}"),
            }
        };

        // No server is running yet, so the whole request is refused and no connection status is
        // reported.
        Assert.False(rig.Gateway.OnClientInterfaceReceived(request));
        Assert.Empty(rig.Seen<ClientConnectionStatusRequest>());
        rig.Apply(ServerRequest(("localhost", port)), 1);
        // The same request is accepted once the server runs on the port the clients target.
        Assert.True(rig.Gateway.OnClientInterfaceReceived(request));

        // EndpointUtilities.IsLocal: same port and a host of this machine; another port or an unknown host is not local.
        Assert.Equal(new[] { "self", "self-ip", "self-host" }.Select(n => $"Connection to {n} failed. | The gateway's client is not allowed to connect to its own server endpoint."),
            rig.Seen<LogEventMessageRequest>().Where(e => e.Type == EventType.Warning).Select(e => e.Message));
        // The downstream ones cannot be reached in the stand-in: each failure reaches the plugin as a status, then an event.
        Rig.WaitFor(() => rig.Seen<LogEventMessageRequest>().Count(e => e.Type == EventType.Error) == 2);
        // The error event names the endpoint that failed, including its port.
        Assert.Contains(rig.Seen<LogEventMessageRequest>(), e => e.Type == EventType.Error && e.Message.Contains($"localhost:{port + 1}"));
        // Connecting statuses are filtered out, repeats are removed and the result is sorted, so
        // the order in which the two failures arrive does not matter. The three refused clients
        // report no status.
        Assert.Equal(new[] { "downstream:Disconnected", "unresolved:Disconnected" },
            rig.Seen<ClientConnectionStatusRequest>().Where(s => s.Status != ClientIntfConnectionStatus.Connecting).Select(s => $"{s.ConnectionName}:{s.Status}").Distinct().Order());
    }

    [Fact]
    public void CertificateReissueRecreatesThatCertificateAndReappliesTheConfiguration()
    {
        using var rig = new Rig();
        // The stores are looked up under TestAppData.Path, the directory the gateway is assumed to
        // use for its program data in these tests.
        string Certs(string store) => Path.Combine(TestAppData.Path, store, "certs");
        string[] Files(string store) => Directory.GetFiles(Certs(store), "*.der");
        string server = CertificateStorePathStrings.ServerInterfaceApplicationCertPath, client = CertificateStorePathStrings.ClientInterfaceApplicationCertPath;
        // Applying a server configuration creates both application certificates.
        rig.Apply(ServerRequest(("localhost", (uint)GrpcLinkTests.FreePort())), 1);

        // Each store must hold exactly one .der file, so a reissue can be detected by a change of
        // file name.
        var (serverCert, clientCert) = (Assert.Single(Files(server)), Assert.Single(Files(client)));
        // Reissuing the client certificate must leave the server certificate's file unchanged and
        // replace the client's with a file of a new name.
        rig.Gateway.OnGenerateAppInstanceCert(null, new() { request = new() { CertificateReissueRequestType = CertificateReissueRequestType.ReissueClientInterfaceCert } });
        Assert.Equal(serverCert, Assert.Single(Files(server)));
        string newClientCert = Assert.Single(Files(client));
        Assert.NotEqual(clientCert, newClientCert);
        // The new client certificate is also copied, under the same file name, into the Fenvovo
        // trusted store.
        Assert.True(File.Exists(Path.Combine(TestAppData.Path, CertificateStorePathStrings.FenvovoUaServerTrustedCertPath, Path.GetFileName(newClientCert))));
        // Reapplying the configuration after a reissue leads to a second RUNNING report.
        Rig.WaitFor(() => rig.Seen<HealthStatusRequest>().Count(h => h.Status == Health.Running) == 2);

        // Reissuing the server certificate works the other way round: the server file changes and
        // the client file stays.
        rig.Gateway.OnGenerateAppInstanceCert(null, new() { request = new() { CertificateReissueRequestType = CertificateReissueRequestType.ReissueServerInterfaceCert } });
        Assert.NotEqual(serverCert, Assert.Single(Files(server)));
        Assert.Equal(newClientCert, Assert.Single(Files(client)));
        Rig.WaitFor(() => rig.Seen<HealthStatusRequest>().Count(h => h.Status == Health.Running) == 3);
    }

    [Fact]
    public void TheGatewayIsDisposedWhileAnApplyStillWaitsForThePluginsAnswer()
    {
        // Each health report sent to the plugin is answered one second late, which keeps every
        // apply running long enough for requests to overlap. This setting is static, so the
        // finally block resets it for later tests.
        GrpcLinkTests.FakePlugin.HealthReplyDelay = TimeSpan.FromSeconds(1);
        try
        {
            // Requests that arrive during an apply wait for it: the second is chained to the first, and a third, sent while
            // the second runs, follows that one. The rig is disposed as soon as the plugin has recorded RUNNING, before it answers.
            using var rig = new Rig();
            var request = ServerRequest(("localhost", (uint)GrpcLinkTests.FreePort()));
            // Two requests are sent back to back without waiting, so the second one arrives while
            // the first apply is still running.
            rig.Gateway.OnServerInterfaceConfigReceived(null, new() { request = request });
            rig.Gateway.OnServerInterfaceConfigReceived(null, new() { request = request });
            // Two CONFIGURING reports show that the second apply has started.
            Rig.WaitFor(() => rig.Seen<HealthStatusRequest>().Count(h => h.Status == Health.Configuring) == 2);
            // This third request waits for the third RUNNING report. Leaving the using block then
            // disposes the rig while the plugin's delayed reply is still pending.
            rig.Apply(request, 3);
            // The health reports do not interleave: each CONFIGURING is followed by its RUNNING
            // before the next starts, which shows the applies run one after another.
            Assert.Equal(new[] { Health.Starting, Health.Configuring, Health.Running, Health.Configuring, Health.Running, Health.Configuring, Health.Running },
                rig.Seen<HealthStatusRequest>().Select(h => h.Status));
        }
        finally
        {
            GrpcLinkTests.FakePlugin.HealthReplyDelay = TimeSpan.Zero;
        }
    }

    [Fact]
    public void StatusEventsBecomeConnectionStatusesAndARepeatedFailureIsReportedOnceUntilConnected()
    {
        var statuses = new List<string>();
        // The callback turns each mapped status into "name:status". Naming each event after its
        // type lets the list show which type produced which status.
        var connectionStatus = new ClientIntfConnectionStatus((name, status) => statuses.Add($"{name}:{status}"));
        foreach (StatusType type in Enum.GetValues<StatusType>())
        {
            connectionStatus.Update(new() { Type = type, ConnectionName = type.ToString() });
        }
        // The six entries show which status each event type maps to.
        Assert.Equal(new[] { "SessionCreated:Connected", "SessionFailed:Disconnected", "SessionConnecting:Connecting", "SessionReconnecting:Connecting",
            "SessionReconnected:Connected", "SessionClosing:Disconnected" }, statuses);

        var events = new List<(EventType, string)>();
        // The logger reports each event through the delegate as a type and a message.
        var logger = new ClientIntfStatusEventLogger((type, message) => events.Add((type, message)));
        Uri a = new("opc.tcp://a:1"), b = new("opc.tcp://b:1");
        void Raise(StatusType type, Uri url, uint code) => logger.LogMessage(new() { Type = type, EndpointUrl = url, StatusCode = code, Description = "d" });
        // Expected trace, in order: the first failure of a logs an error; the identical repeat is
        // dropped; a failure of a without a code is new and logs an error; the first failure of b
        // logs an error. For a, Connecting logs nothing and Created logs info. The repeated
        // failure of b is dropped, because b never connected. After a connected, its failure logs
        // an error again.
        Raise(StatusType.SessionFailed, a, 0x80AE0000);
        Raise(StatusType.SessionFailed, a, 0x80AE0000);
        Raise(StatusType.SessionFailed, a, ClientInterfaceStatusEventArgs.StatusCodeNotAvailable);
        Raise(StatusType.SessionFailed, b, 0x80AE0000);
        Raise(StatusType.SessionConnecting, a, 0);
        Raise(StatusType.SessionCreated, a, 0);
        Raise(StatusType.SessionFailed, b, 0x80AE0000);
        Raise(StatusType.SessionFailed, a, 0x80AE0000);
        Assert.Equal(new[] { EventType.Error, EventType.Error, EventType.Error, EventType.Info, EventType.Error }, events.Select(e => e.Item1));
        // The Uri adds the trailing slash, and the code is shown as eight hexadecimal digits.
        Assert.Equal("Failure while establishing session with downstream server. | Endpoint URL = 'opc.tcp://a:1/', Status Code = '80AE0000', Description = 'd'", events[0].Item2);
        Assert.Contains("Status Code = 'n/a'", events[1].Item2);
        Assert.Contains("opc.tcp://b:1/", events[2].Item2);
        // The failure after reconnecting gives exactly the same event as the first one.
        Assert.Equal(events[0], events[4]);
    }

    [Fact]
    public void UserIdentityTokensAndPermissionsAreDecidedByThePlugin()
    {
        // Only the plugin and the gRPC client are started; the validator here needs no gateway.
        using var rig = new Rig(gateway: false);
        var validator = new UserIdentityTokenValidator(rig.Client.IsAuthenticated, rig.Client.IsAuthorized);
        void Refused(StatusCode code, UserIdentityToken token) =>
            Assert.Equal(code, Assert.Throws<ServiceResultException>(() => validator.ValidateUserIdentityToken(token)).StatusCode);

        // The plugin accepts op with password pw, and the identity is given the
        // authenticated-user, configure-admin and security-admin roles.
        var op = validator.ValidateUserIdentityToken(new UserNameIdentityToken { UserName = "op", DecryptedPassword = "pw" });
        Assert.Equal(new NodeId[] { ObjectIds.WellKnownRole_AuthenticatedUser, ObjectIds.WellKnownRole_ConfigureAdmin, ObjectIds.WellKnownRole_SecurityAdmin },
            ((Opc.Ua.Server.SystemConfigurationIdentity)op).GrantedRoleIds);
        Refused(StatusCodes.BadUserAccessDenied, new UserNameIdentityToken { UserName = "op", DecryptedPassword = "wrong" });
        // A blank user name is refused before the plugin is asked: the next assertion shows only
        // two authentication requests.
        Refused(StatusCodes.BadIdentityTokenInvalid, new UserNameIdentityToken { UserName = " ", DecryptedPassword = "" });
        Assert.Equal(new[] { "op:pw", "op:wrong" }, rig.Seen<AuthenticationRequest>().Select(r => $"{r.Username}:{r.Password}"));

        // An anonymous token, a null token and a plain base token are all given the anonymous role
        // alone.
        foreach (var token in new[] { new AnonymousIdentityToken(), null, new UserIdentityToken() })
        {
            Assert.Equal(new NodeId[] { ObjectIds.WellKnownRole_Anonymous }, ((UserIdentity)validator.ValidateUserIdentityToken(token)).GrantedRoleIds);
        }
        using var rsa = RSA.Create(2048);
        // A self-signed certificate, valid from yesterday until tomorrow, so its dates are not why
        // it is refused.
        var certificate = new CertificateRequest("CN=op", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        Refused(StatusCodes.BadIdentityTokenRejected, new X509IdentityToken { Certificate = certificate });
        // A certificate token that has no certificate gives a different code than a certificate
        // that is refused.
        Refused(StatusCodes.BadNoValidCertificates, new X509IdentityToken());

        // The plugin lets "op" read and write, and anonymous users ("Data Client") browse.
        var anonymous = new UserIdentity();
        var kinds = new[] { PermissionType.Browse, PermissionType.Read, PermissionType.Write, PermissionType.None };
        // For op, Browse, Read, Write and None give false, true, true and false. For the anonymous
        // identity, only Browse gives true.
        Assert.Equal(new[] { false, true, true, false }, kinds.Select(k => validator.ValidateUserPermissions(op, k)));
        Assert.Equal(new[] { true, false, false, false }, kinds.Select(k => validator.ValidateUserPermissions(anonymous, k)));
        // The permission checks for the anonymous identity are sent to the plugin under the user
        // name "Data Client".
        Assert.Equal(new[] { "op", "Data Client" }, rig.Seen<AuthorizationRequest>().Select(r => r.Username).Distinct());
    }

    [Fact]
    public async Task ClientSessionsOnTheGatewayAreAuthenticatedCountedAndAuthorizedByThePlugin()
    {
        using var rig = new Rig();
        // The device is a second OPC UA server, which the gateway connects to as one of its client
        // interfaces.
        using var device = new AggregationServerTests.Device();
        uint port = (uint)GrpcLinkTests.FreePort();
        rig.Apply(ServerRequest(("localhost", port)), 1);
        // Sent without a communication config, the client interface keeps its name.
        Assert.True(rig.Gateway.OnClientInterfaceReceived(new() { ClientInterfaceConfigurations = { new ClientInterfaceConfig { Name = "Device", EndpointURL = $"opc.tcp://localhost:{device.Port}" } } }));
        // The gateway reaches the device asynchronously, so the test waits until the plugin hears
        // that "Device" is connected.
        Rig.WaitFor(() => rig.Seen<ClientConnectionStatusRequest>().Any(s => s.ConnectionName == "Device" && s.Status == ClientIntfConnectionStatus.Connected));

        var endpoint = new ConfiguredEndpoint();
        endpoint.Update(new EndpointDescription { EndpointUrl = $"opc.tcp://localhost:{port}" });
        Task<Opc.Ua.Client.ISession> Open(string password) =>
            Opc.Ua.Client.Session.Create(new ApplicationConfiguration { ApplicationUri = "urn:client" }, endpoint, false, "client", 60000, new UserIdentity("viewer", password), null);
        var session = await Open("viewer1");
        Assert.Contains(rig.Seen<AuthenticationRequest>(), r => r.Username == "viewer");
        // Opening the session makes the gateway report a session count of 1 to the plugin.
        Assert.Equal(1u, rig.Seen<SessionCountRequest>().Last().SessionCount);
        Assert.Contains(rig.Seen<LogEventMessageRequest>(), e => e.Type == EventType.Info && e.Message.Contains("urn:client"));

        // The device's Level, in the namespace the gateway mapped once its metadata update ran.
        var level = new ReadValueIdCollection { new ReadValueId() };
        // The device namespace appears only after the gateway's metadata update, so the namespace
        // table is fetched again and Level is read until it returns 1.5.
        Rig.WaitFor(() =>
        {
            session.FetchNamespaceTables();
            level[0].NodeId = new NodeId("Level", (ushort)Array.FindIndex(session.NamespaceUris.ToArray(), u => u?.EndsWith(":urn:device") == true));
            session.Read(null, 0, TimestampsToReturn.Both, level, out var values, out _);
            return Equals(values[0].Value, 1.5);
        });
        // The plugin does not let "viewer" write, so the write comes back bad and the device's
        // value stays at 1.5.
        session.Write(null, [new WriteValue { NodeId = level[0].NodeId, Value = new DataValue(new Variant(9.0)) }], out var results, out _);
        Assert.True(StatusCode.IsBad(results[0]));
        Assert.Equal(1.5, device.Level.Value);
        Assert.Contains(rig.Seen<AuthorizationRequest>(), r => r.Username == "viewer");

        // With a wrong password, session creation itself fails with BadUserAccessDenied.
        Assert.Equal(StatusCodes.BadUserAccessDenied, (await Assert.ThrowsAsync<ServiceResultException>(() => Open("wrong"))).StatusCode);
        session.Close();
        // Closing the session makes the gateway report a count of 0 again.
        Assert.Equal(0u, rig.Seen<SessionCountRequest>().Last().SessionCount);
    }

    // The plugin on 127.0.0.1 and, as InversionOfControl joins them, a gateway with a real GrpcServer and GrpcClient, the
    // validator answered through that client and MelvilinUAServer with FileOps; the gateway is started.
    private sealed class Rig : IDisposable
    {
        /// <summary>
        /// The plugin's web host, which Dispose shuts down last.
        /// </summary>
        private readonly WebApplication plugin;
        private readonly GrpcServer.GrpcServer grpcServer;
        public readonly GrpcClient.GrpcClient Client;
        public readonly UAGatewayServer Gateway;

        public Rig(bool gateway = true)
        {
            // The call list is static and shared with other rigs, so it is cleared under its lock,
            // and Seen then shows only this rig's calls.
            lock (GrpcLinkTests.FakePlugin.Calls) GrpcLinkTests.FakePlugin.Calls.Clear();
            // StartPlugin returns, through the out parameter, the port the plugin listens on, and
            // the client is pointed at it.
            plugin = GrpcLinkTests.StartPlugin(GrpcLinkTests.Instance, out int port);
            Client = new GrpcClient.GrpcClient($"https://127.0.0.1:{port}");
            // Without the gateway, grpcServer and Gateway stay null, and Dispose only stops the
            // plugin.
            if (!gateway) return;

            // The gateway's own gRPC server listens on a free loopback port.
            grpcServer = new GrpcServer.GrpcServerBuilder().WithAddress(IPAddress.Loopback, GrpcLinkTests.FreePort()).Build();
            var melvilinUaServer = new MelvilinUAServer(new FileOps(), ProductStrings.CreateProgramDataPath(CertificateStorePathStrings.ClientInterfaceApplicationPublicCertPath),
                ProductStrings.CreateProgramDataPath(CertificateStorePathStrings.FenvovoUaServerTrustedCertPath));
            Gateway = new UAGatewayServer(new UserIdentityTokenValidator(Client.IsAuthenticated, Client.IsAuthorized), grpcServer, Client, melvilinUaServer);
            // Start has to succeed before a test sends any configuration.
            Assert.True(Gateway.Start());
        }

        public List<T> Seen<T>()
        {
            // A copy is taken under the lock, so callers can go through it while the plugin keeps
            // recording calls.
            lock (GrpcLinkTests.FakePlugin.Calls) return GrpcLinkTests.FakePlugin.Calls.OfType<T>().ToList();
        }

        // Sends a server interface configuration and waits for the plugin to hear the given count of RUNNING.
        public ServerConfiguration Apply(ServerInterfaceRequest request, int running)
        {
            // The call returns before the apply finishes, so the method waits for the RUNNING
            // count instead.
            Gateway.OnServerInterfaceConfigReceived(null, new() { request = request });
            WaitFor(() => Seen<HealthStatusRequest>().Count(h => h.Status == Health.Running) == running);
            return Gateway.ApplicationConfiguration.ServerConfiguration;
        }

        /// <summary>
        /// Polls for up to 15 seconds; a condition that is still false by then fails the test.
        /// </summary>
        public static void WaitFor(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(15)));

        public void Dispose()
        {
            // The gateway is stopped and disposed before its gRPC server and the plugin are
            // disposed. The null checks cover a rig built with gateway set to false.
            Gateway?.Stop();
            Gateway?.Dispose();
            grpcServer?.Dispose();
            // DisposeAsync is waited on so that the plugin has stopped before the next test starts
            // its own plugin.
            plugin.DisposeAsync().AsTask().Wait();
        }
    }
}
