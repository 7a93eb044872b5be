/*
 * Registers the plugin's services with the dependency injection container at startup. Square's
 * typed HTTP client is registered, along with scoped services, the model factory, TestDataPlugin
 * and the logger.
 */
using MelveVo.Plugin.Misc.SquarePOSSync.Factories;
using MelveVo.Plugin.Misc.SquarePOSSync.Logger;
using MelveVo.Plugin.Misc.SquarePOSSync.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Infrastructure.Extensions;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Infrastructure
{
    public class NopStartup : INopStartup
    {
        public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            // Registers SquareHttpClient as a typed client and applies the platform's proxy
            // settings to it.
            services.AddHttpClient<SquareHttpClient>().WithProxy();

            services.AddScoped<ISquarePOSSyncStateService, SquarePOSSyncStateService>();

            services.AddScoped<SquareSyncService>();
            services.AddScoped<SquareLinkService>();
            services.AddScoped<SquareLogService>();
            services.AddScoped<SquareCatalogBuilder>();

            services.AddScoped<SquareModelFactory>();
            
            services.AddScoped<TestDataPlugin>();
            // A factory is used because this constructor takes a bool argument that the container
            // cannot supply. It yields one instance per scope.
            services.AddScoped<ZENDATRALogger>(_ => new ZENDATRALogger(true));
        }

        public void Configure(Microsoft.AspNetCore.Builder.IApplicationBuilder application)
        { }

        /// <summary>
        /// Sets this startup's position relative to other INopStartup implementations.
        /// </summary>
        public int Order => 3000;
    }
}
