using System.Net;
using Grpc.Core;
using GrpcServer.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Serilog;
using System.Security.Cryptography.X509Certificates;
using IPC.PluginToUAG;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;

namespace GrpcServer
{
    /// <summary>
    /// Hosts the local gRPC endpoint and exposes the request hooks of the shared
    /// GrpcServiceProcessor. The host is built in the constructor, so the certificate files must
    /// exist and load before any instance can be created.
    /// </summary>
    public class GrpcServer : IGrpcServer
    {
        /// <summary>
        /// ByDefault Server will bind to all available network addresses for Server.
        /// So here ByDefault binds to 0.0.0.0 address.
        /// </summary>
        private readonly IPAddress address;

        /// <summary>
        /// Underlying gRPCServer that receives client commands
        /// </summary>
        private readonly IHost host;

        /// <summary>
        /// Server certificate location for SSL authentication
        /// </summary>
        private readonly string certificatePath;

        /// <summary>
        /// Server private key location for SSL authentication
        /// </summary>
        private readonly string privateKeyPath;

        /// <summary>
        /// Central point for processing GRPC interface config requests
        /// </summary>
        private readonly GrpcServiceProcessor grpcServiceProcessor;

        /// <summary>Indicates whether the server is running or not</summary>
        private bool isRunning;

        public int Port { get; private set; }

        /// <summary>
        /// Uses the same default certificate and key locations as GrpcServerBuilder, under the
        /// installed app data path.
        /// </summary>
        public GrpcServer(IPAddress address, int port) : this(address, port,
            System.IO.Path.Combine(common.Utilities.installedAppDataPath, common.CertificateStorePathStrings.GrpcCertificatePath),
            System.IO.Path.Combine(common.Utilities.installedAppDataPath, common.CertificateStorePathStrings.GrpcPrivateKeyPath))
        {
            //file paths are passed by additional constructor
        }

        /// <summary>
        /// Initializes GRPCServer.
        /// </summary>
        /// <param name="address">Address to which GRPCServer binds.</param>
        /// <param name="port">Port to which GRPCServer needs to be listened.</param>
        /// <param name="certificatePath">Location of the server certificate.</param>
        /// <param name="privateKeyPath">Location of the server private key.</param>
        public GrpcServer(IPAddress address, int port, string certificatePath, string privateKeyPath)
        {
            this.address = address;
            Port = port;
            this.certificatePath = certificatePath;
            this.privateKeyPath = privateKeyPath;

            // The host must be built before the processor lookup below, because the processor
            // singleton lives in the host's service container. Certificate loading errors surface
            // here, from the constructor.
            host = CreateHostBuilder().Build();
            // Resolves the same singleton the gRPC service classes receive, so handlers attached
            // through this class see every request. If the lookup fails this field is null and the
            // event accessors throw.
            grpcServiceProcessor = host.Services.GetService(typeof(GrpcServiceProcessor)) as GrpcServiceProcessor;
        }

        /// <summary>
        /// Notify that GRPCServer has received server interface configuration
        /// </summary>
        public event EventHandler<OnServerInterfaceConfigReceivedEventArgs> OnServerInterfaceConfigReceived
        {
            // Attaches directly to the processor's event, so there is no separate list of
            // subscribers kept here.
            add
            {
                grpcServiceProcessor.OnServerInterfaceConfigReceived += value;
            }
            remove
            {
                grpcServiceProcessor.OnServerInterfaceConfigReceived -= value;
            }
        }

        /// <summary>
        /// Notify that GRPCServer has received client interface configuration and return an indication of success or failure
        /// </summary>
        public IGrpcServer.OnClientInterfaceReceivedHandler OnClientInterfaceReceived
        {
            // Set only. A null value is logged and ignored by the processor, which keeps its
            // current handler.
            set
            {
                grpcServiceProcessor.OnClientInterfaceReceived = value;
            }
        }

        /// <summary>
        /// Notify that GRPCServer has application instance certificate reissue request
        /// </summary>
        public event EventHandler<OnGenerateAppInstanceCertEventArgs> OnGenerateAppInstanceCert
        {
            add
            {
                grpcServiceProcessor.OnGenerateAppInstanceCert += value;
            }
            remove
            {
                grpcServiceProcessor.OnGenerateAppInstanceCert -= value;
            }
        }

        #region dispose
        /// <summary>
        /// Only disposing the host releases the listening socket, and a second call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    host?.Dispose();
                }
                disposedValue = true;
            }
        }
        private bool disposedValue;
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion dispose

        #region start/stop
        /// <summary>
        /// Start the server.
        /// </summary>
        public void Start()
        {
            // A second Start while running does nothing. After Stop, Start calls host.Start again
            // on the same host instance.
            if (!isRunning)
            {
                host.Start();
                Log.Information("Internal GRPC server started...");
                isRunning = true;
            }
        }
        /// <summary>
        /// Stop the server.
        /// </summary>
        public void Stop()
        {
            if (isRunning)
            {
                // Waits for the shutdown to finish, so the log line and the flag change follow it.
                host.StopAsync().GetAwaiter().GetResult();
                Log.Information("Internal GRPC server stopped...");
                isRunning = false;
            }
        }

        #endregion start/stop

        /// <summary>
        /// Run the server and block until it shuts down
        /// </summary>
        internal void Run()
        {
            Log.Information("Running GRPC server...");
            // Blocks the caller until the host shuts down, for example on Ctrl+C. It does not
            // check or update isRunning.
            host.Run();
        }
        
        /// <summary>
        /// Create Host builder.
        /// </summary>
        /// <returns>Instance of IHostBuilder.</returns>
        private IHostBuilder CreateHostBuilder()
        {
            //certificate for the physical instance which was sent by UWC.  We will use this locally but not monitor or compare reissues which happen to the one saved locally.  UWC will do that instead.
            X509Certificate2 instanceCertificate = X509Certificate2.CreateFromPemFile(certificatePath, privateKeyPath);
            // Round-trips the PEM certificate and key through a PFX export so that a single
            // X509Certificate2 carries both the certificate and its private key, which the TLS
            // server certificate needs.
            instanceCertificate = new X509Certificate2(instanceCertificate.Export(X509ContentType.Pfx));

            return Host.CreateDefaultBuilder()
                        .ConfigureWebHostDefaults(webBuilder =>
                        {
                            webBuilder.UseStartup<Startup>()
                            .ConfigureKestrel(
                                options => options.Listen(address, Port,
                                    listenOptions =>
                                    {
                                        // HTTP/2 only. gRPC needs it, and plain HTTP/1.1 clients
                                        // are refused on this port.
                                        listenOptions.Protocols = HttpProtocols.Http2;
                                        listenOptions.UseHttps(httpsOptions =>
                                        {
                                            // The TLS handshake fails when the client sends no
                                            // certificate.
                                            httpsOptions.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
                                            // Chain and policy errors are ignored. A client is
                                            // accepted only when its certificate has the same
                                            // thumbprint as this server's own instance
                                            // certificate, so both ends have to present that one
                                            // certificate.
                                            httpsOptions.ClientCertificateValidation = (X509Certificate2 certificate, X509Chain? chain, System.Net.Security.SslPolicyErrors sslErrors) =>
                                            {
                                                return instanceCertificate != null && certificate != null &&
                                                       instanceCertificate.Thumbprint.Equals(certificate.Thumbprint);
                                            };

                                            // Always serves the instance certificate, whatever
                                            // host name the client asks for.
                                            httpsOptions.ServerCertificateSelector = (ConnectionContext context, string dnsName) =>
                                            {
                                                return instanceCertificate;
                                            };
                                        });
                                    }));
                        }).UseSerilog();
        }

        /// <summary>
        /// Carries the raw protobuf request to subscribers without copying it.
        /// </summary>
        public class OnServerInterfaceConfigReceivedEventArgs : EventArgs
        {
            /// <summary>
            /// Received server interface configuration
            /// </summary>
            public ServerInterfaceRequest request { get; set; }
        }
        public class OnGenerateAppInstanceCertEventArgs : EventArgs
        {
            /// <summary>
            /// Received application instance certificate reissue request
            /// </summary>
            public GenerateAppInstanceCertRequest request { get; set; }
        }
    }
}
