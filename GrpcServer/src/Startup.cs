using GrpcServer.Services;
using IPC.PluginToUAG;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace GrpcServer
{
    /// <summary>
    /// The processor is registered as a singleton so that the service classes and the GrpcServer
    /// lookup get the same instance.
    /// </summary>
    public class Startup
    {
        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {

            // Add services to the container.
            services.AddGrpc();
            // Must be a singleton. A scoped or transient registration would give each call a
            // processor with no handlers attached.
            services.AddSingleton<GrpcServiceProcessor>();
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // The developer exception page is only added in the Development environment.
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            // Routing has to be added before the gRPC endpoints are mapped.
            app.UseRouting();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapGrpcService<ClientInterfaceServiceImpl>();
                endpoints.MapGrpcService<ServerInterfaceServiceImpl>();
                endpoints.MapGrpcService<GenerateAppInstanceCertServiceImpl>();
            });
        }
    }
}
