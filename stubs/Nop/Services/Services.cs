// Stand-in for nopCommerce's smaller Nop.Services (plugins, attributes, currency, dates, logging, pictures, messages, tasks, security, slugs, warehouses).
using System.Collections.Concurrent;
using System.Text.Json;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Shipping;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Plugins;

namespace Nop.Services.Plugins
{
    /// <summary>
    /// A plugin.
    /// </summary>
    public interface IPlugin
    {
        string GetConfigurationPageUrl();

        Task InstallAsync();

        Task UninstallAsync();

        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    /// <summary>
    /// Base plugin.
    /// </summary>
    public abstract class BasePlugin : IPlugin
    {
        public virtual string GetConfigurationPageUrl() => null;

        public virtual Task InstallAsync() => Task.CompletedTask;

        public virtual Task UninstallAsync() => Task.CompletedTask;

        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }

    /// <summary>
    /// Describes a plugin; the host registers one per plugin (services.AddSingleton(new PluginDescriptor { ... })).
    /// </summary>
    public class PluginDescriptor
    {
        public string SystemName { get; set; }

        public string Version { get; set; }

        public Type PluginType { get; set; }

        /// <summary>
        /// Set by the plugin service from App_Data/plugins.json.
        /// </summary>
        public bool Installed { get; set; }
    }

    /// <summary>
    /// nopCommerce also has NotInstalledOnly = 20, which this stub does not offer.
    /// </summary>
    public enum LoadPluginsMode
    {
        All = 0,
        InstalledOnly = 10
    }

    /// <summary>
    /// Plugin service.
    /// </summary>
    public interface IPluginService
    {
        Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName, LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin;
    }

    /// <summary>
    /// The registered plugin descriptors; the installed system names and their versions are kept in App_Data/plugins.json.
    /// </summary>
    public class PluginService : IPluginService
    {
        private static readonly SemaphoreSlim _lock = new(1, 1);
        private readonly IEnumerable<PluginDescriptor> _descriptors;
        private readonly string _filePath;

        public PluginService(IEnumerable<PluginDescriptor> descriptors, INopFileProvider fileProvider)
        {
            _descriptors = descriptors;
            _filePath = fileProvider.MapPath("~/App_Data/plugins.json");
        }

        private Dictionary<string, string> ReadInstalled()
        {
            return new Dictionary<string, string>(File.Exists(_filePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_filePath)) : new(),
                StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// The version recorded when the plugin was installed or last updated; null when it is not installed.
        /// </summary>
        public string GetInstalledVersion(string systemName)
        {
            return ReadInstalled().GetValueOrDefault(systemName);
        }

        public Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName, LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin
        {
            var installed = ReadInstalled();
            var descriptor = _descriptors.FirstOrDefault(item => string.Equals(item.SystemName, systemName, StringComparison.InvariantCultureIgnoreCase)
                && typeof(TPlugin).IsAssignableFrom(item.PluginType));
            if (descriptor != null)
                descriptor.Installed = installed.ContainsKey(descriptor.SystemName);

            return Task.FromResult(loadMode == LoadPluginsMode.InstalledOnly && descriptor?.Installed != true ? null : descriptor);
        }

        /// <summary>
        /// Records a plugin installed at the version, or not installed when the version is null
        /// (the host calls it after InstallAsync / UpdateAsync / UninstallAsync).
        /// </summary>
        public async Task SetInstalledAsync(string systemName, string version)
        {
            await _lock.WaitAsync();
            try
            {
                var names = ReadInstalled();
                names.Remove(systemName);
                if (version != null)
                    names[systemName] = version;

                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
                await File.WriteAllTextAsync(_filePath, JsonSerializer.Serialize(names));
            }
            finally
            {
                _lock.Release();
            }
        }
    }
}

namespace Nop.Services.Cms
{
    /// <summary>
    /// A plugin that renders widgets.
    /// </summary>
    public interface IWidgetPlugin : IPlugin
    {
        Task<IList<string>> GetWidgetZonesAsync();

        Type GetWidgetViewComponent(string widgetZone);

        bool HideInWidgetList { get; }
    }
}

namespace Nop.Services.Common
{
    /// <summary>
    /// A miscellaneous plugin.
    /// </summary>
    public interface IMiscPlugin : IPlugin
    {
    }

    /// <summary>
    /// Generic attribute service.
    /// </summary>
    public interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
    }

    /// <summary>
    /// Values stored against an entity, grouped by the entity's type name.
    /// </summary>
    public class GenericAttributeService : IGenericAttributeService
    {
        private readonly IRepository<GenericAttribute> _genericAttributeRepository;

        public GenericAttributeService(IRepository<GenericAttribute> genericAttributeRepository)
        {
            _genericAttributeRepository = genericAttributeRepository;
        }

        public async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
        {
            var keyGroup = entity.GetType().Name;
            var attribute = await _genericAttributeRepository.Table.FirstOrDefaultAsync(item =>
                item.EntityId == entity.Id && item.KeyGroup == keyGroup && item.Key == key && item.StoreId == storeId);
            if (string.IsNullOrEmpty(attribute?.Value))
                return defaultValue;

            var converter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(TPropType));

            // Text the converter rejects gives defaultValue here, while nopCommerce's conversion
            // throws. The key must also match exactly, whereas nopCommerce compares keys without
            // regard to case.
            return converter.IsValid(attribute.Value) ? (TPropType)converter.ConvertFromInvariantString(attribute.Value) : defaultValue;
        }
    }
}

namespace Nop.Services.Directory
{
    /// <summary>
    /// Currency service.
    /// </summary>
    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
    }

    /// <summary>
    /// Currency service.
    /// </summary>
    public class CurrencyService : ICurrencyService
    {
        private readonly IRepository<Currency> _currencyRepository;

        public CurrencyService(IRepository<Currency> currencyRepository)
        {
            _currencyRepository = currencyRepository;
        }

        public Task<Currency> GetCurrencyByIdAsync(int currencyId)
        {
            return _currencyRepository.GetByIdAsync(currencyId);
        }
    }
}

namespace Nop.Services.Helpers
{
    /// <summary>
    /// Date and time helper.
    /// </summary>
    public interface IDateTimeHelper
    {
        Task<TimeZoneInfo> GetCurrentTimeZoneAsync();

        DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone);

        Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);
    }

    /// <summary>
    /// The user's time zone is the machine's.
    /// </summary>
    public class DateTimeHelper : IDateTimeHelper
    {
        public Task<TimeZoneInfo> GetCurrentTimeZoneAsync()
        {
            return Task.FromResult(TimeZoneInfo.Local);
        }

        public DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone)
        {
            // A time that does not exist in sourceTimeZone, such as one in a daylight-saving gap,
            // makes ConvertTimeToUtc throw here, whereas nopCommerce returns such a value
            // unchanged.
            return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), sourceTimeZone);
        }

        public Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind)
        {
            dt = DateTime.SpecifyKind(dt, sourceDateTimeKind);

            return Task.FromResult(sourceDateTimeKind == DateTimeKind.Local ? dt : TimeZoneInfo.ConvertTime(dt, TimeZoneInfo.Local));
        }
    }
}

namespace Nop.Services.Logging
{
    /// <summary>
    /// Logger.
    /// </summary>
    public interface ILogger
    {
        Task ErrorAsync(string message, Exception exception = null);
    }

    /// <summary>
    /// Writes to the console's error stream.
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        public Task ErrorAsync(string message, Exception exception = null)
        {
            return Console.Error.WriteLineAsync($"{DateTime.UtcNow:u} ERROR {message}{(exception == null ? string.Empty : Environment.NewLine + exception)}");
        }
    }
}

namespace Nop.Services.Media
{
    /// <summary>
    /// Picture service.
    /// </summary>
    public interface IPictureService
    {
        Task<IList<Picture>> GetPicturesByProductIdAsync(int productId, int recordsToReturn = 0);

        Task<byte[]> LoadPictureBinaryAsync(Picture picture);

        Task<Picture> InsertPictureAsync(byte[] pictureBinary, string mimeType, string seoFilename);
    }

    /// <summary>
    /// Pictures in the Picture table, their bytes in App_Data/images/{id}.
    /// </summary>
    public class PictureService : IPictureService
    {
        private readonly INopFileProvider _fileProvider;
        private readonly IRepository<Picture> _pictureRepository;
        private readonly IRepository<Nop.Core.Domain.Catalog.ProductPicture> _productPictureRepository;

        public PictureService(INopFileProvider fileProvider,
            IRepository<Picture> pictureRepository,
            IRepository<Nop.Core.Domain.Catalog.ProductPicture> productPictureRepository)
        {
            _fileProvider = fileProvider;
            _pictureRepository = pictureRepository;
            _productPictureRepository = productPictureRepository;
        }

        private string GetFilePath(Picture picture) => _fileProvider.MapPath($"~/App_Data/images/{picture.Id:0000000}");

        public async Task<IList<Picture>> GetPicturesByProductIdAsync(int productId, int recordsToReturn = 0)
        {
            var query = from productPicture in _productPictureRepository.Table
                        join picture in _pictureRepository.Table on productPicture.PictureId equals picture.Id
                        where productPicture.ProductId == productId
                        orderby productPicture.DisplayOrder, productPicture.Id
                        select picture;

            return await (recordsToReturn > 0 ? query.Take(recordsToReturn) : query).ToListAsync();
        }

        public async Task<byte[]> LoadPictureBinaryAsync(Picture picture)
        {
            var path = GetFilePath(picture);

            return File.Exists(path) ? await File.ReadAllBytesAsync(path) : Array.Empty<byte>();
        }

        /// <summary>
        /// The bytes, MIME type and name are stored as given, whereas nopCommerce trims the MIME
        /// type and name and may resize the image first. The file name is the id padded to seven
        /// digits, so id 42 is written as 0000042 with no extension.
        /// </summary>
        public async Task<Picture> InsertPictureAsync(byte[] pictureBinary, string mimeType, string seoFilename)
        {
            var picture = new Picture { MimeType = mimeType, SeoFilename = seoFilename };
            await _pictureRepository.InsertAsync(picture);

            var path = GetFilePath(picture);
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllBytesAsync(path, pictureBinary);

            return picture;
        }
    }
}

namespace Nop.Services.Messages
{
    public enum NotifyType
    {
        Success,
        Error,
        Warning
    }

    /// <summary>
    /// A message to show on the next page.
    /// </summary>
    public record NotifyData(NotifyType Type, string Message);

    /// <summary>
    /// Notification service.
    /// </summary>
    public interface INotificationService
    {
        void SuccessNotification(string message);

        void ErrorNotification(string message);

        void WarningNotification(string message);
    }

    /// <summary>
    /// Keeps the messages for the next page of the (only) user, the administrator.
    /// </summary>
    public class NotificationService : INotificationService
    {
        /// <summary>
        /// The queue is static, so every request and scope shares it, whereas nopCommerce keeps the
        /// messages per user in TempData.
        /// </summary>
        private static readonly ConcurrentQueue<NotifyData> _pending = new();

        public void SuccessNotification(string message) => _pending.Enqueue(new NotifyData(NotifyType.Success, message));

        public void ErrorNotification(string message) => _pending.Enqueue(new NotifyData(NotifyType.Error, message));

        public void WarningNotification(string message) => _pending.Enqueue(new NotifyData(NotifyType.Warning, message));

        /// <summary>
        /// Takes the pending messages (the page that shows them calls it).
        /// </summary>
        public static IList<NotifyData> TakeNotifications()
        {
            var messages = new List<NotifyData>();
            while (_pending.TryDequeue(out var message))
                messages.Add(message);

            return messages;
        }
    }
}

namespace Nop.Services.ScheduleTasks
{
    /// <summary>
    /// A task run on a schedule.
    /// </summary>
    public interface IScheduleTask
    {
        Task ExecuteAsync();
    }

    /// <summary>
    /// Schedule task service.
    /// </summary>
    public interface IScheduleTaskService
    {
        Task<ScheduleTask> GetTaskByTypeAsync(string type);

        Task InsertTaskAsync(ScheduleTask task);

        Task DeleteTaskAsync(ScheduleTask task);
    }

    /// <summary>
    /// Schedule task service.
    /// </summary>
    public class ScheduleTaskService : IScheduleTaskService
    {
        private readonly IRepository<ScheduleTask> _taskRepository;

        public ScheduleTaskService(IRepository<ScheduleTask> taskRepository)
        {
            _taskRepository = taskRepository;
        }

        public async Task<ScheduleTask> GetTaskByTypeAsync(string type)
        {
            return string.IsNullOrWhiteSpace(type) ? null : await _taskRepository.Table.FirstOrDefaultAsync(task => task.Type == type);
        }

        public Task InsertTaskAsync(ScheduleTask task)
        {
            return _taskRepository.InsertAsync(task);
        }

        public Task DeleteTaskAsync(ScheduleTask task)
        {
            return _taskRepository.DeleteAsync(task);
        }
    }
}

namespace Nop.Services.Security
{
    /// <summary>
    /// Permission service.
    /// </summary>
    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(string permissionSystemName);
    }

    /// <summary>
    /// The only user is the administrator, who has every permission.
    /// </summary>
    public class PermissionService : IPermissionService
    {
        public Task<bool> AuthorizeAsync(string permissionSystemName) => Task.FromResult(true);
    }
}

namespace Nop.Services.Seo
{
    /// <summary>
    /// Search engine friendly names.
    /// </summary>
    public interface IUrlRecordService
    {
        Task<string> GetActiveSlugAsync(int entityId, string entityName, int languageId);

        Task SaveSlugAsync<T>(T entity, string slug, int languageId) where T : BaseEntity, ISlugSupported;

        Task<string> ValidateSeNameAsync<T>(T entity, string seName, string name, bool ensureNotEmpty) where T : BaseEntity, ISlugSupported;
    }

    /// <summary>
    /// Slugs kept as the generic attribute "SeName" of the entity.
    /// </summary>
    public class UrlRecordService : IUrlRecordService
    {
        private const string SeNameKey = "SeName";
        private readonly IRepository<GenericAttribute> _genericAttributeRepository;

        public UrlRecordService(IRepository<GenericAttribute> genericAttributeRepository)
        {
            _genericAttributeRepository = genericAttributeRepository;
        }

        /// <summary>
        /// languageId is ignored here and in SaveSlugAsync, so one slug serves every language,
        /// whereas nopCommerce keeps one slug per language.
        /// </summary>
        public async Task<string> GetActiveSlugAsync(int entityId, string entityName, int languageId)
        {
            return (await _genericAttributeRepository.Table.FirstOrDefaultAsync(attribute =>
                attribute.EntityId == entityId && attribute.KeyGroup == entityName && attribute.Key == SeNameKey))?.Value ?? string.Empty;
        }

        public async Task SaveSlugAsync<T>(T entity, string slug, int languageId) where T : BaseEntity, ISlugSupported
        {
            var keyGroup = typeof(T).Name;
            await _genericAttributeRepository.DeleteAsync(attribute => attribute.EntityId == entity.Id && attribute.KeyGroup == keyGroup && attribute.Key == SeNameKey);
            await _genericAttributeRepository.InsertAsync(new GenericAttribute { EntityId = entity.Id, KeyGroup = keyGroup, Key = SeNameKey, Value = slug });
        }

        /// <returns>The name in lower case letters, digits and dashes, made unique among the slugs</returns>
        public async Task<string> ValidateSeNameAsync<T>(T entity, string seName, string name, bool ensureNotEmpty) where T : BaseEntity, ISlugSupported
        {
            // The name is only lower-cased and reduced to letters, digits and dashes, with no
            // check against nopCommerce's reserved slugs. For example, "Blue Shirt!" becomes
            // "blue-shirt", and if another entity already has that slug the loop tries
            // "blue-shirt-2", then "blue-shirt-3".
            var slug = System.Text.RegularExpressions.Regex.Replace((string.IsNullOrWhiteSpace(seName) ? name : seName)?.Trim().ToLowerInvariant() ?? string.Empty, "[^a-z0-9]+", "-").Trim('-');
            if (string.IsNullOrEmpty(slug) && ensureNotEmpty)
                slug = entity.Id.ToString();

            var keyGroup = typeof(T).Name;
            var candidate = slug;
            for (var i = 2; await _genericAttributeRepository.Table.CountAsync(attribute => attribute.Key == SeNameKey && attribute.Value == candidate &&
                !(attribute.EntityId == entity.Id && attribute.KeyGroup == keyGroup)) > 0; i++)
                candidate = $"{slug}-{i}";

            return candidate;
        }
    }
}

namespace Nop.Services.Shipping
{
    /// <summary>
    /// Warehouse service.
    /// </summary>
    public interface IWarehouseService
    {
        Task<IList<Warehouse>> GetAllWarehousesAsync();
    }

    /// <summary>
    /// Warehouse service.
    /// </summary>
    public class WarehouseService : IWarehouseService
    {
        private readonly IRepository<Warehouse> _warehouseRepository;

        public WarehouseService(IRepository<Warehouse> warehouseRepository)
        {
            _warehouseRepository = warehouseRepository;
        }

        public async Task<IList<Warehouse>> GetAllWarehousesAsync()
        {
            return await _warehouseRepository.Table.OrderBy(warehouse => warehouse.Name).ToListAsync();
        }
    }
}
