// Stand-in for nopCommerce's Nop.Services.Configuration: settings stored as rows of the Setting table.
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Data;

namespace Nop.Services.Configuration
{
    /// <summary>
    /// Setting cache keys.
    /// </summary>
    public static class NopSettingsDefaults
    {
        public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.");
    }

    /// <summary>
    /// Setting service.
    /// </summary>
    public interface ISettingService
    {
        Task<Setting> GetSettingAsync(string key, int storeId = 0, bool loadSharedValueIfNotFound = false);

        Task<IList<Setting>> GetAllSettingsAsync();

        Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false);

        Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true);

        Task DeleteSettingsAsync(IList<Setting> settings);

        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();

        Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);

        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();

        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();

        Task DeleteSettingAsync<T>() where T : ISettings, new();

        Task ClearCacheAsync();
    }

    /// <summary>
    /// Settings (not cached) keyed "typename.propertyname" (lower case), values in invariant text; lists of strings comma-separated.
    /// </summary>
    public class SettingService : ISettingService
    {
        private readonly IRepository<Setting> _settingRepository;

        public SettingService(IRepository<Setting> settingRepository)
        {
            _settingRepository = settingRepository;
        }

        private static string GetKey(Type type, string propertyName) => (type.Name + "." + propertyName).ToLowerInvariant();

        private static IEnumerable<PropertyInfo> GetProperties(Type type) =>
            type.GetProperties().Where(property => property.CanRead && property.CanWrite);

        private static string ToText(object value, Type type)
        {
            return value switch
            {
                null => string.Empty,
                IEnumerable<string> list => string.Join(",", list),
                _ => TypeDescriptor.GetConverter(type).ConvertToInvariantString(value)
            };
        }

        private static object FromText(string text, Type type)
        {
            if (type == typeof(List<string>))
                return text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

            var converter = TypeDescriptor.GetConverter(type);

            return converter.IsValid(text) ? converter.ConvertFromString(null, CultureInfo.InvariantCulture, text) : null;
        }

        private async Task SetSettingAsync(string key, string value, int storeId)
        {
            var setting = await GetSettingAsync(key, storeId);
            if (setting == null)
            {
                await _settingRepository.InsertAsync(new Setting { Name = key, Value = value, StoreId = storeId });
                return;
            }

            setting.Value = value;
            await _settingRepository.UpdateAsync(setting);
        }

        /// <summary>
        /// A null key throws on Trim here, while nopCommerce returns null for a null or empty key.
        /// </summary>
        public async Task<Setting> GetSettingAsync(string key, int storeId = 0, bool loadSharedValueIfNotFound = false)
        {
            key = key.Trim().ToLowerInvariant();
            var settings = await _settingRepository.Table.Where(setting => setting.Name == key).ToListAsync();

            return settings.FirstOrDefault(setting => setting.StoreId == storeId) ??
                (loadSharedValueIfNotFound && storeId > 0 ? settings.FirstOrDefault(setting => setting.StoreId == 0) : null);
        }

        public async Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false)
        {
            var setting = await GetSettingAsync(key, storeId, loadSharedValueIfNotFound);

            return setting == null ? defaultValue : (T)FromText(setting.Value ?? string.Empty, typeof(T));
        }

        /// <summary>
        /// clearCache is ignored because this stub keeps no cache, whereas nopCommerce clears its
        /// settings cache after the write when it is true.
        /// </summary>
        public Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true)
        {
            return SetSettingAsync(key.Trim().ToLowerInvariant(), ToText(value, typeof(T)), storeId);
        }

        public async Task<IList<Setting>> GetAllSettingsAsync()
        {
            return await _settingRepository.Table.OrderBy(setting => setting.Name).ToListAsync();
        }

        public async Task DeleteSettingsAsync(IList<Setting> settings)
        {
            foreach (var setting in settings)
                await _settingRepository.DeleteAsync(setting);
        }

        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
        {
            return (T)await LoadSettingAsync(typeof(T), storeId);
        }

        public async Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
        {
            var settings = (ISettings)Activator.CreateInstance(type);
            foreach (var property in GetProperties(type))
            {
                var setting = await GetSettingAsync(GetKey(type, property.Name), storeId, true);
                if (setting == null)
                    continue;

                var value = FromText(setting.Value ?? string.Empty, property.PropertyType);
                if (value != null || Nullable.GetUnderlyingType(property.PropertyType) != null || !property.PropertyType.IsValueType)
                    property.SetValue(settings, value);
            }

            return settings;
        }

        public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in GetProperties(typeof(T)))
                await SetSettingAsync(GetKey(typeof(T), property.Name), ToText(property.GetValue(settings), property.PropertyType), storeId);
        }

        public async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            // A selector that is not a plain property access fails here on the casts with
            // InvalidCastException, where nopCommerce checks the expression and throws
            // ArgumentException.
            var property = (PropertyInfo)((MemberExpression)keySelector.Body).Member;

            await SetSettingAsync(GetKey(typeof(T), property.Name), ToText(property.GetValue(settings), property.PropertyType), storeId);
        }

        public async Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var keys = GetProperties(typeof(T)).Select(property => GetKey(typeof(T), property.Name)).ToList();

            await _settingRepository.DeleteAsync(setting => keys.Contains(setting.Name));
        }

        /// <summary>
        /// Nothing to clear: settings are read from the database each time.
        /// </summary>
        public Task ClearCacheAsync()
        {
            return Task.CompletedTask;
        }
    }
}
