// Stand-in for nopCommerce's web host: loads one plug-in, installs it, runs its schedule task and serves the admin pages.
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services;
using Nop.Services.Events;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Web;

/// <summary>
/// Builds the nopCommerce stand-in with one plug-in, as nopCommerce loads a plug-in from its folder.
/// </summary>
public static class NopHost
{
    private static readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Builds the host: Kestrel on configuration "Urls" (else http://127.0.0.1:0), SQLite from "ConnectionStrings:Nop"
    /// (a relative path is taken under the content root). The plug-in's descriptor is read from plugin.json beside its assembly;
    /// on a new database the plug-in is installed. After StartAsync, Urls holds the bound address.
    /// </summary>
    /// <param name="args">Command line arguments (e.g. --contentRoot, --urls).</param>
    /// <param name="pluginAssembly">The plug-in's assembly.</param>
    /// <param name="configure">Changes to the builder (configuration, services) before the services are added.</param>
    /// <returns>The web application, not started.</returns>
    public static WebApplication Build(string[] args, Assembly pluginAssembly, Action<WebApplicationBuilder> configure = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        configure?.Invoke(builder);

        var configuration = builder.Configuration;
        if (string.IsNullOrEmpty(configuration[WebHostDefaults.ServerUrlsKey]))
            builder.WebHost.UseUrls("http://127.0.0.1:0");

        var dataSource = new SqliteConnectionStringBuilder(configuration.GetNopConnectionString()).DataSource;
        dataSource = Path.Combine(builder.Environment.ContentRootPath, dataSource);
        configuration["ConnectionStrings:Nop"] = $"Data Source={dataSource}";
        var newDatabase = !File.Exists(dataSource);

        // services resolved outside a request (EngineContext in installs and tasks) come from the root provider
        builder.Host.UseDefaultServiceProvider(options => options.ValidateScopes = false);

        var services = builder.Services;
        services.AddNopStandIn(configuration);
        services.AddNopSettings(pluginAssembly);
        services.AddScoped<INopUrlHelper, NopUrlHelper>();

        var hostAssembly = typeof(NopHost).Assembly;
        var mvc = services.AddControllersWithViews()
            .AddRazorOptions(options =>
            {
                // the host's views, and its layouts by name (_AdminLayout, _ConfigurePlugin)
                options.AreaViewLocationFormats.Add("/Web/Views/{1}/{0}.cshtml");
                options.AreaViewLocationFormats.Add("/Web/Views/Shared/{0}.cshtml");
                options.ViewLocationFormats.Add("/Web/Views/Shared/{0}.cshtml");
            });
        foreach (var assembly in new[] { hostAssembly, pluginAssembly })
        {
            foreach (var part in mvc.PartManager.ApplicationParts.Where(part => part.Name == assembly.GetName().Name).ToList())
                mvc.PartManager.ApplicationParts.Remove(part);
            foreach (var part in ApplicationPartFactory.GetApplicationPartFactory(assembly).GetApplicationParts(assembly))
                mvc.PartManager.ApplicationParts.Add(part);
        }

        // a plug-in's consumers handle events only while it is installed
        foreach (var type in new[] { hostAssembly, pluginAssembly }.SelectMany(assembly => assembly.GetTypes()).Where(type => type.IsClass && !type.IsAbstract))
            foreach (var consumer in type.GetInterfaces().Where(item => item.IsGenericType && item.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                services.AddScoped(consumer, provider => type.Assembly == hostAssembly || IsInstalled(provider, type.Assembly)
                    ? ActivatorUtilities.CreateInstance(provider, type)
                    : Activator.CreateInstance(typeof(InactiveConsumer<>).MakeGenericType(consumer.GetGenericArguments())));

        var pluginType = pluginAssembly.GetTypes().Single(type => typeof(IPlugin).IsAssignableFrom(type) && !type.IsAbstract);
        using (var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(pluginAssembly.Location)!, "plugin.json"))))
            services.AddSingleton(new PluginDescriptor
            {
                SystemName = json.RootElement.GetProperty("SystemName").GetString(),
                Version = json.RootElement.GetProperty("Version").GetString(),
                PluginType = pluginType
            });
        services.AddScoped(pluginType);

        var startups = CreateInstances<INopStartup>(pluginAssembly).OrderBy(startup => startup.Order).ToList();
        foreach (var startup in startups)
            startup.ConfigureServices(services, configuration);

        services.AddHostedService<ScheduleTaskRunner>();

        var app = builder.Build();
        EngineContext.Current.ServiceProvider = app.Services;

        MigrationManager.ApplyUpMigrations(hostAssembly, configuration.GetNopConnectionString());
        if (newDatabase)
            InstallPluginAsync(app.Services, pluginType).GetAwaiter().GetResult();
        else
            UpdatePluginAsync(app.Services, pluginType).GetAwaiter().GetResult();

        app.Lifetime.ApplicationStarted.Register(() =>
        {
            if (string.IsNullOrEmpty(configuration["Store:Url"]))
                configuration["Store:Url"] = app.Urls.First();
        });

        app.UseRouting();
        foreach (var startup in startups)
            startup.Configure(app);

        foreach (var routeProvider in CreateInstances<IRouteProvider>(pluginAssembly).OrderByDescending(provider => provider.Priority))
            routeProvider.RegisterRoutes(app);

        app.MapControllerRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
        app.MapGet("/", () => Results.Redirect("/Admin"));

        return app;
    }

    private static IEnumerable<T> CreateInstances<T>(Assembly assembly)
    {
        return assembly.GetTypes().Where(type => typeof(T).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract)
            .Select(type => (T)Activator.CreateInstance(type));
    }

    /// <summary>
    /// Runs the action in a new scope that stands as the current request, so EngineContext resolves from it;
    /// one at a time (schedule tasks, install, uninstall).
    /// </summary>
    private static async Task InScopeAsync(IServiceProvider services, Func<IServiceProvider, Task> action)
    {
        await _lock.WaitAsync();
        await using var scope = services.CreateAsyncScope();
        var accessor = scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>();
        var previous = accessor.HttpContext;
        accessor.HttpContext = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        try
        {
            await action(scope.ServiceProvider);
        }
        finally
        {
            accessor.HttpContext = previous;
            _lock.Release();
        }
    }

    /// <summary>
    /// Installs the plug-in: its migrations, then its InstallAsync; marks it installed.
    /// </summary>
    public static Task InstallPluginAsync(IServiceProvider services, Type pluginType)
    {
        return InScopeAsync(services, async provider =>
        {
            MigrationManager.ApplyUpMigrations(pluginType.Assembly, provider.GetRequiredService<IConfiguration>().GetNopConnectionString());
            await ((IPlugin)provider.GetRequiredService(pluginType)).InstallAsync();
            var descriptor = GetDescriptor(provider, pluginType);
            await provider.GetRequiredService<PluginService>().SetInstalledAsync(descriptor.SystemName, descriptor.Version);
        });
    }

    /// <summary>
    /// Updates the installed plug-in when plugin.json's version differs from the recorded one: its migrations,
    /// then its UpdateAsync(recorded, new); records the new version.
    /// </summary>
    private static Task UpdatePluginAsync(IServiceProvider services, Type pluginType)
    {
        return InScopeAsync(services, async provider =>
        {
            var descriptor = GetDescriptor(provider, pluginType);
            var recorded = provider.GetRequiredService<PluginService>().GetInstalledVersion(descriptor.SystemName);
            if (recorded == null || recorded == descriptor.Version)
                return;

            MigrationManager.ApplyUpMigrations(pluginType.Assembly, provider.GetRequiredService<IConfiguration>().GetNopConnectionString());
            await ((IPlugin)provider.GetRequiredService(pluginType)).UpdateAsync(recorded, descriptor.Version);
            await provider.GetRequiredService<PluginService>().SetInstalledAsync(descriptor.SystemName, descriptor.Version);
        });
    }

    /// <summary>
    /// Uninstalls the plug-in: its UninstallAsync, then its migrations down; marks it not installed.
    /// </summary>
    public static Task UninstallPluginAsync(IServiceProvider services, Type pluginType)
    {
        return InScopeAsync(services, async provider =>
        {
            await ((IPlugin)provider.GetRequiredService(pluginType)).UninstallAsync();
            MigrationManager.ApplyDownMigrations(pluginType.Assembly, provider.GetRequiredService<IConfiguration>().GetNopConnectionString());
            await provider.GetRequiredService<PluginService>().SetInstalledAsync(GetDescriptor(provider, pluginType).SystemName, null);
        });
    }

    private static bool IsInstalled(IServiceProvider provider, Assembly assembly)
    {
        var descriptor = provider.GetServices<PluginDescriptor>().First(item => item.PluginType.Assembly == assembly);
        return provider.GetRequiredService<IPluginService>().GetPluginDescriptorBySystemNameAsync<IPlugin>(descriptor.SystemName).GetAwaiter().GetResult() != null;
    }

    /// <summary>
    /// Stands for a consumer of a plug-in that is not installed.
    /// </summary>
    private class InactiveConsumer<T> : IConsumer<T>
    {
        public Task HandleEventAsync(T eventMessage) => Task.CompletedTask;
    }

    private static PluginDescriptor GetDescriptor(IServiceProvider provider, Type pluginType)
    {
        return provider.GetServices<PluginDescriptor>().First(descriptor => descriptor.PluginType == pluginType);
    }

    /// <summary>
    /// Runs every enabled schedule task now, whatever its interval (for tests).
    /// </summary>
    public static async Task RunScheduleTasksOnceAsync(IServiceProvider services)
    {
        foreach (var task in await GetEnabledTasksAsync(services))
            await RunTaskAsync(services, task.Id);
    }

    private static async Task<List<ScheduleTask>> GetEnabledTasksAsync(IServiceProvider services)
    {
        await using var scope = services.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<IRepository<ScheduleTask>>().Table.Where(task => task.Enabled).ToListAsync();
    }

    /// <summary>
    /// Runs a task: creates the class its Type names (searched in the loaded assemblies) and calls ExecuteAsync.
    /// </summary>
    private static Task RunTaskAsync(IServiceProvider services, int taskId)
    {
        return InScopeAsync(services, async provider =>
        {
            var repository = provider.GetRequiredService<IRepository<ScheduleTask>>();
            var task = await repository.GetByIdAsync(taskId);
            if (task == null)
                return;

            task.LastStartUtc = DateTime.UtcNow;
            await repository.UpdateAsync(task);
            try
            {
                var type = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(task.Type)).FirstOrDefault(item => item != null)
                    ?? throw new InvalidOperationException($"Schedule task type '{task.Type}' not found");
                await ((IScheduleTask)ActivatorUtilities.CreateInstance(provider, type)).ExecuteAsync();
                task.LastSuccessUtc = DateTime.UtcNow;
            }
            catch (Exception exception)
            {
                await provider.GetRequiredService<ILogger>().ErrorAsync($"Error while running the '{task.Name}' schedule task. {exception.Message}", exception);
                if (task.StopOnError)
                    task.Enabled = false;
            }

            task.LastEndUtc = DateTime.UtcNow;
            await repository.UpdateAsync(task);
        });
    }

    /// <summary>
    /// Runs each enabled task when its Seconds have passed since its last start (or since the host started).
    /// </summary>
    private class ScheduleTaskRunner : BackgroundService
    {
        private readonly IServiceProvider _services;

        public ScheduleTaskRunner(IServiceProvider services)
        {
            _services = services;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            var startedUtc = DateTime.UtcNow;
            while (!stoppingToken.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken).ContinueWith(_ => { });
                if (stoppingToken.IsCancellationRequested)
                    break;

                try
                {
                    foreach (var task in await GetEnabledTasksAsync(_services))
                        if ((task.LastStartUtc > startedUtc ? task.LastStartUtc.Value : startedUtc).AddSeconds(task.Seconds) <= DateTime.UtcNow)
                            await RunTaskAsync(_services, task.Id);
                }
                catch (Exception exception)
                {
                    await _services.GetRequiredService<ILogger>().ErrorAsync(exception.Message, exception);
                }
            }
        }
    }
}
