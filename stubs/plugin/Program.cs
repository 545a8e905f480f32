// Stand-in for the Fenvovo Server's UA Gateway plugin (host program): serves IPC.UAGToPlugin and sends IPC.PluginToUAG requests. Plain console tool.
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Google.Protobuf;
using Grpc.Core;
using Grpc.Net.Client;
using IPC.PluginToUAG;
using IPC.UAGToPlugin;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

common.Utilities.Initialize(); // finds the app data path as the gateway does
Serilog.Log.CloseAndFlush(); // the gateway's log files stay the gateway's
var settings = new UAGSettings.UAGatewaySettingsFile(OEMDefaults.OEMDefaultValues.uagSettingsFilePath).settings;
string appData = common.Utilities.installedAppDataPath;
var cert = X509Certificate2.CreateFromPemFile(Path.Combine(appData, common.CertificateStorePathStrings.GrpcCertificatePath),
    Path.Combine(appData, common.CertificateStorePathStrings.GrpcPrivateKeyPath));
cert = X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);

if (args is ["listen"])
{
    var builder = WebApplication.CreateBuilder();
    builder.Logging.ClearProviders();
    builder.Services.AddGrpc();
    builder.Services.AddSingleton(JsonSerializer.Deserialize<List<User>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "users.json"))));
    builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(settings.uagPlugin.grpcPort, l =>
    {
        l.Protocols = HttpProtocols.Http2;
        l.UseHttps(h =>
        {
            h.ServerCertificate = cert;
            h.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
            h.ClientCertificateValidation = (c, _, _) => c.Thumbprint == cert.Thumbprint;
        });
    }));
    var app = builder.Build();
    app.MapGrpcService<PluginService>();
    Console.WriteLine($"Listening on https://localhost:{settings.uagPlugin.grpcPort} (Ctrl-C to stop)");
    app.Run();
}
else if (args is ["send", var kind, var file])
{
    var handler = new SocketsHttpHandler();
    handler.SslOptions.ClientCertificates = new X509CertificateCollection { cert };
    handler.SslOptions.RemoteCertificateValidationCallback = (_, c, _, _) => cert.Thumbprint == c?.GetCertHashString();
    var channel = GrpcChannel.ForAddress($"https://localhost:{settings.uagService.grpcPort}", new GrpcChannelOptions { HttpHandler = handler });
    string json = File.ReadAllText(file);
    bool success = kind switch
    {
        "server" => new ServerInterfaceService.ServerInterfaceServiceClient(channel).AddServerInterfaceConfig(JsonParser.Default.Parse<ServerInterfaceRequest>(json)).Success,
        "client" => new ClientInterfaceService.ClientInterfaceServiceClient(channel).AddClientInterfaceConfig(JsonParser.Default.Parse<ClientInterfaceRequest>(json)).Success,
        "cert" => new GenerateAppInstanceCertService.GenerateAppInstanceCertServiceClient(channel).GenerateAppInstanceCert(JsonParser.Default.Parse<GenerateAppInstanceCertRequest>(json)).Success,
        _ => throw new ArgumentException($"unknown request kind '{kind}'")
    };
    Console.WriteLine($"Success: {success}");
}
else
{
    Console.WriteLine("usage: plugin listen | plugin send server|client|cert <request.json>");
    return 2;
}
return 0;

record User(string name, string password, bool canBrowse, bool canRead, bool canWrite);

class PluginService(List<User> users) : UAGToPluginService.UAGToPluginServiceBase
{
    static Task<T> Print<T>(string line, T reply)
    {
        Console.WriteLine(line);
        return Task.FromResult(reply);
    }

    public override Task<Empty> UpdateHealth(HealthStatusRequest r, ServerCallContext c) => Print($"Health: {r.Status} \"{r.Message}\"", new Empty());
    public override Task<Empty> LogEventMessage(LogEventMessageRequest r, ServerCallContext c) => Print($"Event: {r.Type} \"{r.Message}\"", new Empty());
    public override Task<Empty> UpdateClientConnectionStatus(ClientConnectionStatusRequest r, ServerCallContext c) => Print($"Connection: \"{r.ConnectionName}\" {r.Status}", new Empty());
    public override Task<Empty> SessionCountChanged(SessionCountRequest r, ServerCallContext c) => Print($"Sessions: {r.SessionCount}", new Empty());

    public override Task<AuthenticationResponse> Authenticate(AuthenticationRequest r, ServerCallContext c)
    {
        bool ok = users.Any(u => u.name == r.Username && u.password == r.Password);
        return Print($"Authenticate: \"{r.Username}\" {ok}", new AuthenticationResponse { IsAuthenticated = ok });
    }

    public override Task<AuthorizationResponse> Authorize(AuthorizationRequest r, ServerCallContext c)
    {
        User u = users.FirstOrDefault(u => u.name == r.Username);
        var reply = new AuthorizationResponse { IsUserConfigured = u != null, CanBrowse = u?.canBrowse == true, CanRead = u?.canRead == true, CanWrite = u?.canWrite == true };
        return Print($"Authorize: \"{r.Username}\" {reply}", reply);
    }
}
