// Stand-in for nopCommerce's service registration: everything of Nop.Core, Nop.Data and Nop.Services in one call.
using System.Reflection;
using FluentMigrator.Runner;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.DataProvider.SQLite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Mapping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Seo;
using Nop.Services.Shipping;

namespace Nop.Services
{
    /// <summary>
    /// Registers the stand-in's services.
    /// </summary>
    public static class NopStandInServiceCollectionExtensions
    {
        /// <summary>
        /// The SQLite connection string: "ConnectionStrings:Nop", else App_Data/nop.db under the working directory.
        /// </summary>
        public static string GetNopConnectionString(this IConfiguration configuration)
        {
            return configuration.GetConnectionString("Nop") ?? "Data Source=App_Data/nop.db";
        }

        /// <summary>
        /// Registers the data access, the services, the migration runner and the host's settings.
        /// </summary>
        public static IServiceCollection AddNopStandIn(this IServiceCollection services, IConfiguration configuration)
        {
            var connectionString = configuration.GetNopConnectionString();
            // The stub keeps all data in SQLite through linq2db with the shared mapping schema;
            // nopCommerce itself takes its provider and connection from its data settings and
            // supports SQL Server, MySQL and PostgreSQL, not SQLite.
            var dataOptions = new DataOptions().UseSQLite(connectionString, SQLiteProvider.Microsoft).UseMappingSchema(NopMappingSchema.Schema);

            services.AddHttpContextAccessor();
            services.AddScoped<IDataContext>(_ => new DataContext(dataOptions));
            services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
            services.AddScoped<IEventPublisher, EventPublisher>();
            services.AddFluentMigratorCore().ConfigureRunner(runner => runner.AddSQLite().WithGlobalConnectionString(connectionString));

            services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
            services.AddSingleton<INopFileProvider, NopFileProvider>();
            // Log entries go to the console in this stub, whereas nopCommerce's logger writes its
            // log records to the store's database.
            services.AddSingleton<ILogger, ConsoleLogger>();
            services.AddScoped<IWorkContext, WorkContext>();
            services.AddScoped<IWebHelper, WebHelper>();
            services.AddScoped<ISettingService, SettingService>();
            services.AddScoped<ILocalizationService, LocalizationService>();
            services.AddScoped<IProductService, ProductService>();
            services.AddScoped<IProductAttributeService, ProductAttributeService>();
            services.AddScoped<IProductAttributeParser, ProductAttributeParser>();
            services.AddScoped<ICategoryService, CategoryService>();
            services.AddScoped<ICategoryTemplateService, CategoryTemplateService>();
            services.AddScoped<IProductTemplateService, ProductTemplateService>();
            services.AddScoped<IPictureService, PictureService>();
            services.AddScoped<IUrlRecordService, UrlRecordService>();
            services.AddScoped<IWarehouseService, WarehouseService>();
            services.AddScoped<ICurrencyService, CurrencyService>();
            services.AddScoped<IGenericAttributeService, GenericAttributeService>();
            services.AddScoped<IScheduleTaskService, ScheduleTaskService>();
            services.AddScoped<IDateTimeHelper, DateTimeHelper>();
            services.AddScoped<INotificationService, NotificationService>();
            services.AddScoped<IPermissionService, PermissionService>();
            services.AddScoped<PluginService>();
            services.AddScoped<IPluginService>(provider => provider.GetRequiredService<PluginService>());

            return services.AddNopSettings(typeof(NopStandInServiceCollectionExtensions).Assembly);
        }

        /// <summary>
        /// Registers every settings class of an assembly, loaded through the setting service (call it for a plugin's assembly too).
        /// </summary>
        public static IServiceCollection AddNopSettings(this IServiceCollection services, Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(type => type.IsClass && !type.IsAbstract && typeof(ISettings).IsAssignableFrom(type)))
                services.AddScoped(type, provider => provider.GetRequiredService<ISettingService>().LoadSettingAsync(type).GetAwaiter().GetResult());

            return services;
        }
    }
}
