/*
 * Tests the gateway's gRPC link in both directions over mutual TLS on loopback. One self-signed
 * certificate, Instance, is written as PEM files under the test app data path. The gateway's
 * GrpcServer loads those files, and the tests call it through hand-built unary method descriptors
 * while presenting a client certificate. In the other direction, StartPlugin hosts FakePlugin on
 * Kestrel and accepts only a client presenting Instance. GrpcClient calls it, and FakePlugin
 * records every request in a static list that the tests compare in order. A second certificate,
 * Other, plays a stranger on either side.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Google.Protobuf;
using Grpc.AspNetCore.Server.Model;
using Grpc.Core;
using Grpc.Net.Client;
using IPC.PluginToUAG;
using IPC.UAGToPlugin;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace UAGateway.Tests;

public class GrpcLinkTests
{
    // The instance certificate, as PEM files under the test app data path, and a stranger's certificate.
    private static readonly string CertPath = Path.Combine(TestAppData.Path, common.CertificateStorePathStrings.GrpcCertificatePath),
        KeyPath = Path.Combine(TestAppData.Path, common.CertificateStorePathStrings.GrpcPrivateKeyPath);
    /// <summary>
    /// Static fields initialise in textual order, so CertPath and KeyPath are already set when
    /// NewCertificate(true) writes the files the server reads. Other is never written anywhere, so
    /// neither side recognises it.
    /// </summary>
    internal static readonly X509Certificate2 Instance = NewCertificate(true), Other = NewCertificate(false);

    [Fact]
    public void ClientInterfaceRequestIsAnsweredByTheHandlerWithPasswordsMaskedInTheLog()
    {
        var sink = new Sink();
        _ = Instance; // the test app data, whose set-up starts the program's own logger, comes first
        var previous = Log.Logger;
        // The sink replaces the global Serilog logger to capture what the server logs during this
        // test. The finally block puts back the logger that the test app data set-up installed.
        Log.Logger = new LoggerConfiguration().WriteTo.Sink(sink).CreateLogger();
        try
        {
            using var server = StartServer(out int port);
            var request = new ClientInterfaceRequest { ClientInterfaceConfigurations = { new ClientInterfaceConfig { Name = "dev", Username = "op", Password = "secret" } } };
            // Each Send opens a new channel and connection through Call and returns only the
            // response's Success flag.
            bool Send() => Call<ClientInterfaceRequest, ClientInterfaceResponse>(port, Instance, "ClientInterfaceService", "AddClientInterfaceConfig", request).Success;

            // With no handler assigned, the server answers Success false rather than failing the
            // call.
            Assert.False(Send());
            ClientInterfaceRequest seen = null;
            server.OnClientInterfaceReceived = r => { seen = r; return true; };
            Assert.True(Send());
            // Protobuf messages compare by value, so this shows the handler receives the password
            // unmasked; masking applies only to the log.
            Assert.Equal(request, seen);
            // A throwing handler is likewise turned into Success false, not an RPC error.
            server.OnClientInterfaceReceived = r => throw new InvalidOperationException("boom");
            Assert.False(Send());
            // Stop returns once the host has stopped, after the request in progress is answered.
            bool answered = false;
            var answering = new ManualResetEventSlim();
            // The event tells the test that the handler has started, so Stop is called while the
            // request is in flight. The 500 ms sleep keeps it in flight long enough.
            server.OnClientInterfaceReceived = r => { answering.Set(); Thread.Sleep(500); return answered = true; };
            Task<bool> pending = Task.Run(Send);
            answering.Wait();
            server.Stop();
            Assert.True(answered);
            Assert.True(pending.Result);

            // The sink stores the message template text, not the rendered message, so the masked
            // value must appear in that text. No template may contain the password.
            Assert.Contains(sink, l => l.StartsWith("Received ClientInterfaceRequest") && l.Contains("\"******\""));
            Assert.DoesNotContain(sink, l => l.Contains("secret"));
        }
        finally
        {
            Log.Logger = previous;
        }
    }

    [Fact]
    public void ServerInterfaceAndCertificateRequestsRaiseTheirEventsAndSucceed()
    {
        using var server = StartServer(out int port);
        ServerInterfaceRequest serverSeen = null;
        GenerateAppInstanceCertRequest certSeen = null;
        // Only these event subscriptions are attached; no Func handler is set, and both calls
        // still report success.
        server.OnServerInterfaceConfigReceived += (_, e) => serverSeen = e.request;
        server.OnGenerateAppInstanceCert += (_, e) => certSeen = e.request;
        var serverRequest = new ServerInterfaceRequest { ServerInterfaceConfiguration = new() { BaseAddresses = { new BaseAddress { NetworkAdapter = "localhost", Port = 49330 } } } };
        var certRequest = new GenerateAppInstanceCertRequest { CertificateReissueRequestType = CertificateReissueRequestType.ReissueClientInterfaceCert };

        Assert.True(Call<ServerInterfaceRequest, ServerInterfaceResponse>(port, Instance, "ServerInterfaceService", "AddServerInterfaceConfig", serverRequest).Success);
        Assert.True(Call<GenerateAppInstanceCertRequest, GenerateAppInstanceCertResponse>(port, Instance, "GenerateAppInstanceCertService", "GenerateAppInstanceCert", certRequest).Success);
        Assert.Equal(serverRequest, serverSeen);
        Assert.Equal(certRequest, certSeen);
    }

    [Fact]
    public void ClientWithAnotherCertificateIsRefused()
    {
        using var server = StartServer(out int port);
        bool raised = false;
        server.OnGenerateAppInstanceCert += (_, _) => raised = true;

        // The server rejects a client certificate other than Instance, so the call fails with an
        // RpcException before any handler runs.
        Assert.ThrowsAny<RpcException>(() => Call<GenerateAppInstanceCertRequest, GenerateAppInstanceCertResponse>(port, Other, "GenerateAppInstanceCertService", "GenerateAppInstanceCert", new()));
        Assert.False(raised);
    }

    [Fact]
    public void GrpcClientDeliversEachCallToThePlugin()
    {
        // Calls is static and shared by every FakePlugin instance, so it is cleared before each
        // block.
        FakePlugin.Calls.Clear();
        using (var plugin = StartPlugin(Instance, out int port))
        {
            // The plugin accepts only Instance's thumbprint, so the calls recorded below show that
            // this client presented Instance.
            var client = new GrpcClient.GrpcClient($"https://127.0.0.1:{port}");
            // The empty message equals the protobuf default, which is why the expected request
            // below leaves Message unset.
            client.UpdateHealthSync(HealthStatusRequest.Types.Status.Running, "");
            client.LogEventMessageSync(LogEventMessageRequest.Types.Type.Warning, "careful");
            client.UpdateClientConnectionStatusSync("dev", "Connected");
            client.SessionCountChangedSync(3);
            Assert.True(client.IsAuthenticated("op", "pw"));
            Assert.False(client.IsAuthenticated("op", "wrong"));
            // IsAuthorized returns the plugin's reply as is. For "op" that is configured, read and
            // write, with browse left false.
            Assert.Equal(new AuthorizationResponse { IsUserConfigured = true, CanRead = true, CanWrite = true }, client.IsAuthorized("op"));

            // Each Sync call completes before the next starts, so the element-by-element order
            // compared here is deterministic.
            Assert.Equal(new IMessage[]
            {
                new HealthStatusRequest { Status = HealthStatusRequest.Types.Status.Running },
                new LogEventMessageRequest { Type = LogEventMessageRequest.Types.Type.Warning, Message = "careful" },
                new ClientConnectionStatusRequest { ConnectionName = "dev", Status = "Connected" },
                new SessionCountRequest { SessionCount = 3 },
                new AuthenticationRequest { Username = "op", Password = "pw" },
                new AuthenticationRequest { Username = "op", Password = "wrong" },
                new AuthorizationRequest { Username = "op" },
            }, FakePlugin.Calls);
        }

        // A plugin presenting another certificate is refused: reports are dropped, the user checks deny,
        // and the session count (which the gateway guards itself) throws.
        FakePlugin.Calls.Clear();
        using (var plugin = StartPlugin(Other, out int port))
        {
            var client = new GrpcClient.GrpcClient($"https://127.0.0.1:{port}");
            client.UpdateHealthSync(HealthStatusRequest.Types.Status.Faulted, "x");
            client.LogEventMessageSync(LogEventMessageRequest.Types.Type.Error, "x");
            client.UpdateClientConnectionStatusSync("dev", "Disconnected");
            Assert.False(client.IsAuthenticated("op", "pw"));
            // A refused call yields a default AuthorizationResponse, with every flag false.
            Assert.Equal(new AuthorizationResponse(), client.IsAuthorized("op"));
            Assert.ThrowsAny<RpcException>(() => client.SessionCountChangedSync(1));
            Assert.Empty(FakePlugin.Calls);
        }
    }

    /// <summary>
    /// Creates a 2048-bit RSA self-signed certificate for CN=localhost, valid from a day before now
    /// to a day after. Only the instance certificate is saved as certificate PEM and PKCS#8 key
    /// PEM. The result is exported to PFX and loaded back with no password, so the returned
    /// certificate carries the private key it needs to present itself in a TLS handshake.
    /// </summary>
    private static X509Certificate2 NewCertificate(bool instance)
    {
        using RSA rsa = RSA.Create(2048);
        var certificate = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        if (instance)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CertPath));
            File.WriteAllText(CertPath, certificate.ExportCertificatePem());
            File.WriteAllText(KeyPath, rsa.ExportPkcs8PrivateKeyPem());
        }
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    /// <summary>
    /// Binding port 0 makes the OS pick a free loopback port. The listener is stopped so the caller
    /// can bind the same port next.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static GrpcServer.GrpcServer StartServer(out int port)
    {
        // The out parameter receives the port inline, so the caller learns where the server
        // listens.
        var server = new GrpcServer.GrpcServer(IPAddress.Loopback, port = FreePort(), CertPath, KeyPath);
        server.Start();
        return server;
    }

    /// <summary>
    /// Hosts FakePlugin on Kestrel over HTTP/2 with TLS, serving the given certificate. Every
    /// client must present a certificate, and one is accepted only when its thumbprint equals
    /// Instance's. Logging providers are cleared to keep the host quiet. Start returns once the app
    /// is listening, and disposing it shuts it down.
    /// </summary>
    internal static WebApplication StartPlugin(X509Certificate2 certificate, out int port)
    {
        int listenPort = port = FreePort();
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.Services.AddGrpc();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, listenPort, l =>
        {
            l.Protocols = HttpProtocols.Http2;
            l.UseHttps(h =>
            {
                h.ServerCertificate = certificate;
                h.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
                h.ClientCertificateValidation = (c, _, _) => c.Thumbprint == Instance.Thumbprint;
            });
        }));
        var app = builder.Build();
        app.MapGrpcService<FakePlugin>();
        app.Start();
        return app;
    }

    /// <summary>
    /// gRPC routes by the full service name, so callers pass names that include the package, such
    /// as "ipc.plugintouag.ClientInterfaceService".
    /// </summary>
    private static Method<TReq, TResp> Unary<TReq, TResp>(string service, string name)
        where TReq : class, IMessage<TReq>, new() where TResp : class, IMessage<TResp>, new() =>
        new(MethodType.Unary, service, name, Marshaller<TReq>(), Marshaller<TResp>());

    /// <summary>
    /// Serialises with protobuf binary encoding and parses with a new MessageParser each time.
    /// </summary>
    private static Marshaller<T> Marshaller<T>() where T : class, IMessage<T>, new() =>
        Marshallers.Create(m => m.ToByteArray(), b => new MessageParser<T>(() => new T()).ParseFrom(b));

    // Calls an IPC.PluginToUAG service as the plugin does (001 generates only the server side).
    private static TResp Call<TReq, TResp>(int port, X509Certificate2 certificate, string service, string method, TReq request)
        where TReq : class, IMessage<TReq>, new() where TResp : class, IMessage<TResp>, new()
    {
        var handler = new SocketsHttpHandler();
        handler.SslOptions.ClientCertificates = new X509CertificateCollection { certificate };
        // Accepts any server certificate, because the gateway serves a self-signed one.
        handler.SslOptions.RemoteCertificateValidationCallback = delegate { return true; };
        using var channel = GrpcChannel.ForAddress($"https://127.0.0.1:{port}", new GrpcChannelOptions { HttpHandler = handler });
        // Makes a blocking unary call with no host override and default options; the channel is
        // disposed once the reply arrives.
        return channel.CreateCallInvoker().BlockingUnaryCall(Unary<TReq, TResp>("ipc.plugintouag." + service, method), null, default, request);
    }

    /// <summary>
    /// Serilog may emit from server threads while requests run, so Add is locked on the sink.
    /// </summary>
    private class Sink : List<string>, ILogEventSink
    {
        public void Emit(LogEvent e)
        {
            lock (this) Add(e.MessageTemplate.Text);
        }
    }

    // An IPC.UAGToPlugin service bound by hand (009 generates only the client side).
    [BindServiceMethod(typeof(FakePlugin), nameof(Bind))]
    public class FakePlugin
    {
        /// <summary>
        /// Requests in the order they arrived, across every FakePlugin instance; Got adds under a
        /// lock on this list.
        /// </summary>
        public static readonly List<IMessage> Calls = new();
        private const string Service = "ipc.uagtoplugin.UAGToPluginService";

        /// <summary>
        /// The handlers passed are null. The ASP.NET Core binder finds each handler on FakePlugin
        /// by method name, so every nameof here must match a public method below, and Service must
        /// match the name the client uses.
        /// </summary>
        public static void Bind(ServiceBinderBase binder, FakePlugin plugin)
        {
            binder.AddMethod(Unary<HealthStatusRequest, Empty>(Service, nameof(UpdateHealth)), (UnaryServerMethod<HealthStatusRequest, Empty>)null);
            binder.AddMethod(Unary<LogEventMessageRequest, Empty>(Service, nameof(LogEventMessage)), (UnaryServerMethod<LogEventMessageRequest, Empty>)null);
            binder.AddMethod(Unary<ClientConnectionStatusRequest, Empty>(Service, nameof(UpdateClientConnectionStatus)), (UnaryServerMethod<ClientConnectionStatusRequest, Empty>)null);
            binder.AddMethod(Unary<SessionCountRequest, Empty>(Service, nameof(SessionCountChanged)), (UnaryServerMethod<SessionCountRequest, Empty>)null);
            binder.AddMethod(Unary<AuthenticationRequest, AuthenticationResponse>(Service, nameof(Authenticate)), (UnaryServerMethod<AuthenticationRequest, AuthenticationResponse>)null);
            binder.AddMethod(Unary<AuthorizationRequest, AuthorizationResponse>(Service, nameof(Authorize)), (UnaryServerMethod<AuthorizationRequest, AuthorizationResponse>)null);
        }

        /// <summary>
        /// Records the request before replying, so a caller sees it in Calls as soon as the call
        /// completes.
        /// </summary>
        private static Task<T> Got<T>(IMessage request, T reply)
        {
            lock (Calls) Calls.Add(request);
            return Task.FromResult(reply);
        }

        // How long the plugin takes to answer a health report it has recorded.
        public static TimeSpan HealthReplyDelay;

        /// <summary>
        /// The request is recorded before the delay, so it appears in Calls while the reply is
        /// still pending. The default delay of zero answers at once.
        /// </summary>
        public virtual async Task<Empty> UpdateHealth(HealthStatusRequest r, ServerCallContext c)
        {
            Empty reply = await Got(r, new Empty());
            await Task.Delay(HealthReplyDelay);
            return reply;
        }
        public virtual Task<Empty> LogEventMessage(LogEventMessageRequest r, ServerCallContext c) => Got(r, new Empty());
        public virtual Task<Empty> UpdateClientConnectionStatus(ClientConnectionStatusRequest r, ServerCallContext c) => Got(r, new Empty());
        public virtual Task<Empty> SessionCountChanged(SessionCountRequest r, ServerCallContext c) => Got(r, new Empty());
        /// <summary>
        /// Only the exact pairs ("op", "pw") and ("viewer", "viewer1") succeed, so ("op", "wrong")
        /// is rejected, as the test expects.
        /// </summary>
        public virtual Task<AuthenticationResponse> Authenticate(AuthenticationRequest r, ServerCallContext c) =>
            Got(r, new AuthenticationResponse { IsAuthenticated = (r.Username, r.Password) is ("op", "pw") or ("viewer", "viewer1") });
        /// <summary>
        /// Unknown user names get browse only, with IsUserConfigured left false.
        /// </summary>
        public virtual Task<AuthorizationResponse> Authorize(AuthorizationRequest r, ServerCallContext c) => Got(r, r.Username switch
        {
            "op" => new AuthorizationResponse { IsUserConfigured = true, CanRead = true, CanWrite = true },
            "viewer" => new AuthorizationResponse { IsUserConfigured = true, CanBrowse = true, CanRead = true },
            _ => new AuthorizationResponse { CanBrowse = true },
        });
    }
}
