// Stand-in for nopCommerce's Nop.Core.Infrastructure: startup interface, engine context and file provider.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Nop.Core.Infrastructure
{
    /// <summary>
    /// Configures the services and the pipeline of a plugin at the application's start.
    /// </summary>
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);

        void Configure(IApplicationBuilder application);

        int Order { get; }
    }

    /// <summary>
    /// Resolves services where no injection is possible.
    /// </summary>
    public class NopEngine
    {
        /// <summary>
        /// The application's root service provider; the host sets it once built.
        /// </summary>
        public IServiceProvider ServiceProvider { get; set; }

        /// <summary>
        /// Resolves from the current request's services when there is a request, else from a new scope of the root.
        /// </summary>
        public T Resolve<T>()
        {
            var requestServices = ServiceProvider.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices;

            return (requestServices ?? ServiceProvider.CreateScope().ServiceProvider).GetRequiredService<T>();
        }
    }

    /// <summary>
    /// Gives the engine.
    /// </summary>
    public static class EngineContext
    {
        public static NopEngine Current { get; } = new();
    }

    /// <summary>
    /// File provider.
    /// </summary>
    public interface INopFileProvider
    {
        /// <summary>
        /// Maps a virtual path ("~/App_Data/...") to a physical path under the content root.
        /// </summary>
        string MapPath(string path);
    }

    /// <summary>
    /// Physical file provider over the content root.
    /// </summary>
    public class NopFileProvider : INopFileProvider
    {
        private readonly string _root;

        public NopFileProvider(IHostEnvironment environment)
        {
            _root = environment.ContentRootPath;
        }

        public string MapPath(string path)
        {
            path = path.Replace("~/", string.Empty).TrimStart('/').Replace('/', Path.DirectorySeparatorChar);

            return Path.Combine(_root, path);
        }
    }
}
