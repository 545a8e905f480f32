/*
 * Builds the application's Autofac container once, in the static constructor, which runs the first
 * time the class is used. Registration reads the gateway settings file right away to take two gRPC
 * ports: the plugin port for the client's localhost address and the service port for a gRPC server
 * on all interfaces. The token validator takes the client's authentication and authorization
 * methods as callbacks. Certificate paths are also fixed at registration, so changing settings
 * needs a restart.
 */
using Autofac;
using common;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using UAGSettings;

namespace opc_ua_gateway
{
    [ExcludeFromCodeCoverage]
    public static class InversionOfControl
    {
        /// <summary>
        /// The static constructor sets this; the public setter lets other code replace the
        /// container after it is built.
        /// </summary>
        public static IContainer Container { get; set; }

        static InversionOfControl()
        {
            ContainerBuilder containerBuilder = new();
            // An exception here, such as a failure to read the settings file, surfaces as a
            // TypeInitializationException on first use of the class.
            RegisterDependencies(containerBuilder);
            Container = containerBuilder.Build();
        }

        public static void RegisterDependencies(ContainerBuilder builder)
        {
            // With no lifetime given, Autofac creates a new gateway server on each resolve.
            builder.RegisterType<opc_ua_dotnet_std_sdk.UAGatewayServer>().As<opc_ua_dotnet_std_sdk.IUAGatewayServer>();

            UAGatewaySettingsFile uagf = new UAGatewaySettingsFile(OEMDefaults.OEMDefaultValues.uagSettingsFilePath);
            string uaPluginAddress = $"https://localhost:{uagf.settings.uagPlugin.grpcPort}";

            builder.RegisterType<GrpcClient.GrpcClient>()
                .As<GrpcClient.IGrpcClient>()
                .WithParameter("serverAddress", uaPluginAddress)
                .SingleInstance();

            // RegisterInstance builds the server now, during registration, and hands out that same
            // object on every resolve.
            builder.RegisterInstance(new GrpcServer.GrpcServerBuilder()
                 .WithAddress(IPAddress.Any, uagf.settings.uagService.grpcPort)
                 .Build())
            .As<GrpcServer.IGrpcServer>();

            // The plugin's answers, through the gRPC client, decide logins and rights; one instance serves every resolve.
            builder.Register(context => new opc_ua_dotnet_std_sdk.UserIdentityTokenValidator(
                       context.Resolve<GrpcClient.IGrpcClient>().IsAuthenticated, context.Resolve<GrpcClient.IGrpcClient>().IsAuthorized))
                   .As<opc_ua_dotnet_std_sdk.IUserIdentityTokenValidator>()
                   .SingleInstance();

            builder.RegisterType<FileOps>().As<IFileOps>().SingleInstance();

            string applicationCertPath = ProductStrings.CreateProgramDataPath(
                CertificateStorePathStrings.ClientInterfaceApplicationPublicCertPath);
            string kepserverUaCertPath = ProductStrings.CreateProgramDataPath(
                CertificateStorePathStrings.FenvovoUaServerTrustedCertPath);

            builder.RegisterType<kepserver_ua_connection.MelvilinUAServer>()
               .As<kepserver_ua_connection.IMelvilinUAServer>()
               .WithParameter("applicationCertPath", applicationCertPath)
               .WithParameter("kepserverUaCertPath", kepserverUaCertPath)
               .SingleInstance();
        }
    }
}
