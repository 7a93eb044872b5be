// Stand-in for nopCommerce's Nop.Services.Localization (locale strings in one language) and the enum select-list extension.
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Domain.Localization;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Localization;

namespace Nop.Services.Localization
{
    /// <summary>
    /// Localization service.
    /// </summary>
    public interface ILocalizationService
    {
        /// <returns>The locale string, or the key when there is none</returns>
        Task<string> GetResourceAsync(string resourceKey);

        /// <returns>The locale string "Enums.{type full name}.{value}", or the value's name split into words</returns>
        Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct;

        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources);

        Task DeleteLocaleResourcesAsync(string resourceNamePrefix);
    }

    /// <summary>
    /// Locale strings stored in the LocaleStringResource table, keys compared in lower case.
    /// </summary>
    public class LocalizationService : ILocalizationService
    {
        private readonly IRepository<LocaleStringResource> _resourceRepository;

        public LocalizationService(IRepository<LocaleStringResource> resourceRepository)
        {
            _resourceRepository = resourceRepository;
        }

        private async Task<string> FindResourceAsync(string resourceKey)
        {
            resourceKey = resourceKey.Trim().ToLowerInvariant();

            // Resources are matched by name alone, with no language and no cache, unlike
            // nopCommerce, which reads the resources of the working language.
            return (await _resourceRepository.Table.FirstOrDefaultAsync(resource => resource.ResourceName == resourceKey))?.ResourceValue;
        }

        public async Task<string> GetResourceAsync(string resourceKey)
        {
            return await FindResourceAsync(resourceKey) ?? resourceKey;
        }

        public async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct
        {
            return await FindResourceAsync($"Enums.{typeof(TEnum)}.{enumValue}")
                ?? Regex.Replace(enumValue.ToString(), "(?<=[a-z])([A-Z])", " $1");
        }

        public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources)
        {
            var existing = (await _resourceRepository.Table.ToListAsync()).ToDictionary(resource => resource.ResourceName);
            foreach (var (name, value) in resources)
            {
                var key = name.Trim().ToLowerInvariant();
                // Each key is stored once, with no language, unlike nopCommerce, which adds the
                // resource to every language when no language is given.
                if (!existing.TryGetValue(key, out var resource))
                    await _resourceRepository.InsertAsync(new LocaleStringResource { ResourceName = key, ResourceValue = value }, false);
                else if (resource.ResourceValue != value)
                {
                    resource.ResourceValue = value;
                    await _resourceRepository.UpdateAsync(resource, false);
                }
            }
        }

        public async Task DeleteLocaleResourcesAsync(string resourceNamePrefix)
        {
            var prefix = resourceNamePrefix.Trim().ToLowerInvariant();

            await _resourceRepository.DeleteAsync(resource => resource.ResourceName.StartsWith(prefix));
        }
    }
}

namespace Nop.Services
{
    /// <summary>
    /// Enum extensions.
    /// </summary>
    public static class EnumExtensions
    {
        /// <summary>
        /// The enum's values as a select list of localized names, valued by number.
        /// </summary>
        public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true) where TEnum : struct
        {
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            var values = new List<SelectListItem>();
            foreach (var value in Enum.GetValues(typeof(TEnum)).Cast<TEnum>())
                values.Add(new SelectListItem(await localizationService.GetLocalizedEnumAsync(value), Convert.ToInt32(value).ToString()));

            return new SelectList(values, "Value", "Text", markCurrentAsSelected ? Convert.ToInt32(enumObj).ToString() : null);
        }
    }
}
