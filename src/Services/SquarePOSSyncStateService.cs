using System.ComponentModel;
using FluentMigrator.Runner;
using MelveVo.Plugin.Misc.SquarePOSSync.Data;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;
using Microsoft.Extensions.DependencyInjection;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Services;

public class SquarePOSSyncStateService : ISquarePOSSyncStateService
{
    #region Fields

    private static readonly SemaphoreSlim _initializationGate = new(1, 1);
    private static volatile bool _isTableVerified;

    protected readonly ILogger _logger;
    protected readonly IRepository<SquarePOSSyncState> _stateRepository;
    protected readonly IServiceProvider _serviceProvider;
    protected readonly ISettingService _settingService;

    #endregion

    #region Ctor

    public SquarePOSSyncStateService(ILogger logger,
        IRepository<SquarePOSSyncState> stateRepository,
        IServiceProvider serviceProvider,
        ISettingService settingService)
    {
        _logger = logger;
        _stateRepository = stateRepository;
        _serviceProvider = serviceProvider;
        _settingService = settingService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Get the legacy NopCommerce setting key used by versions prior to dedicated state storage
    /// </summary>
    /// <param name="name">State name</param>
    /// <returns>Legacy setting key</returns>
    protected static string GetLegacySettingKey(string name)
    {
        return $"{SquarePOSSyncDefaults.SystemName}.{name}";
    }

    /// <summary>
    /// Convert a typed value into storage format
    /// </summary>
    /// <typeparam name="T">Type of value</typeparam>
    /// <param name="value">Value</param>
    /// <returns>Stored string value</returns>
    protected static string? ToStoredValue<T>(T? value)
    {
        return value is null
            ? null
            : TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(value);
    }

    /// <summary>
    /// Convert a stored string back into a typed value
    /// </summary>
    /// <typeparam name="T">Type of value</typeparam>
    /// <param name="storedValue">Stored string value</param>
    /// <param name="value">Converted value</param>
    /// <returns>True if conversion succeeded</returns>
    protected static bool TryParseStoredValue<T>(string? storedValue, out T? value)
    {
        value = default;

        if (storedValue is null)
            return true;

        var converter = TypeDescriptor.GetConverter(typeof(T));
        if (!converter.CanConvertFrom(typeof(string)) || !converter.IsValid(storedValue))
            return false;

        value = (T?)converter.ConvertFromInvariantString(storedValue);
        return true;
    }

    /// <summary>
    /// Make sure the state table exists
    /// </summary>
    /// <returns>Task</returns>
    protected async Task EnsureTableAsync()
    {
        if (_isTableVerified)
            return;

        await _initializationGate.WaitAsync();
        try
        {
            if (_isTableVerified)
                return;

            try
            {
                _serviceProvider.GetRequiredService<IMigrationRunner>().Up(new StateSchemaMigration());
                _isTableVerified = true;
            }
            catch (Exception exception)
            {
                await _logger.ErrorAsync($"{SquarePOSSyncDefaults.SystemName} - {SquarePOSSyncDefaults.MigrationTraceItemName} error: {exception.Message}", exception);
            }
        }
        finally
        {
            _initializationGate.Release();
        }
    }

    /// <summary>
    /// Get a state row
    /// </summary>
    /// <param name="name">State name</param>
    /// <param name="storeId">Store identifier</param>
    /// <returns>State row</returns>
    protected async Task<SquarePOSSyncState?> GetRowAsync(string name, int storeId)
    {
        return await _stateRepository.Table.FirstOrDefaultAsync(state => state.Name == name && state.StoreId == storeId);
    }

    /// <summary>
    /// Save a stored string value
    /// </summary>
    /// <param name="name">State name</param>
    /// <param name="storedValue">Stored string value</param>
    /// <param name="storeId">Store identifier</param>
    /// <returns>Task</returns>
    protected async Task SaveStoredValueAsync(string name, string? storedValue, int storeId)
    {
        var row = await GetRowAsync(name, storeId);
        if (row is null)
        {
            try
            {
                await _stateRepository.InsertAsync(new SquarePOSSyncState
                {
                    StoreId = storeId,
                    Name = name,
                    Value = storedValue,
                    UpdatedOnUtc = DateTime.UtcNow
                }, false);

                return;
            }
            catch
            {
                row = await GetRowAsync(name, storeId);
                if (row is null)
                    throw;
            }
        }

        if (string.Equals(row.Value, storedValue, StringComparison.Ordinal))
            return;

        row.Value = storedValue;
        row.UpdatedOnUtc = DateTime.UtcNow;

        await _stateRepository.UpdateAsync(row, false);
    }

    #endregion

    #region ISquarePOSSyncStateService implementation

    /// <summary>
    /// Gets a state value
    /// </summary>
    /// <typeparam name="T">Type of value</typeparam>
    /// <param name="name">State name</param>
    /// <param name="defaultValue">Default value</param>
    /// <param name="storeId">Store identifier</param>
    /// <returns>State value</returns>
    public virtual async Task<T?> GetAsync<T>(string name, T? defaultValue = default, int storeId = 0)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);

        await EnsureTableAsync();

        var row = await GetRowAsync(name, storeId);
        if (row is null && storeId > 0)
            row = await GetRowAsync(name, 0);

        if (row is not null)
        {
            return TryParseStoredValue<T>(row.Value, out var value) ? value : defaultValue;
        }

        var legacySetting = await _settingService.GetSettingAsync(GetLegacySettingKey(name), storeId, true);
        if (string.IsNullOrEmpty(legacySetting?.Value))
            return defaultValue;

        if (!TryParseStoredValue<T>(legacySetting.Value, out var legacyValue))
            return defaultValue;

        await SaveStoredValueAsync(name, legacySetting.Value, legacySetting.StoreId);

        return legacyValue;
    }

    /// <summary>
    /// Sets a state value
    /// </summary>
    /// <typeparam name="T">Type of value</typeparam>
    /// <param name="name">State name</param>
    /// <param name="value">State value</param>
    /// <param name="storeId">Store identifier</param>
    /// <returns>Task</returns>
    public virtual async Task SetAsync<T>(string name, T? value, int storeId = 0)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);

        await EnsureTableAsync();

        await SaveStoredValueAsync(name, ToStoredValue(value), storeId);
    }

    #endregion
}
