/*
 * Connection handling and initial-sync stepping for the sync service. RunInitialSyncChunkCoreAsync
 * advances a queued or running initial sync by one export or import chunk, saving the state before
 * and after the chunk. The load methods read the settings and the stored initial-sync state, using
 * defaults for missing values. TestConnectionAsync clears the Square caches, lists locations,
 * caches the active ones, picks or checks the configured location and currency, and saves the
 * connection state. GetConnectionErrorAsync, GetWebhookUrl and IsPublicHttpsStore supply the
 * related checks and address.
 */
using MelveVo.Plugin.Misc.SquarePOSSync.Api;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Web.Framework.Menu;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Services;

public partial class SquareSyncService
{
    #region Methods

    /// <summary>
    /// Runs at most one chunk of the initial sync. A stored status other than ExportQueued,
    /// ImportQueued, Running or Retrying, for example None, Done or Failed, makes it return without
    /// reading or saving the state.
    /// </summary>
    protected async Task RunInitialSyncChunkCoreAsync(SquarePOSSyncSettings settings, SquareRunResult result)
    {
        var status = await _stateService.GetAsync(ProtectedStrings.Get("", 60319), InitialSyncStatus.None);
        if (status is not (InitialSyncStatus.ExportQueued or InitialSyncStatus.ImportQueued or InitialSyncStatus.Running or InitialSyncStatus.Retrying))
        {
            return;
        }

        var state = await LoadInitialSyncStateAsync();
        // The status is set to Running and saved before the chunk starts. A chunk that ends
        // without an exception and without finishing keeps Running, which the gate above accepts
        // again on the next call.
        state.InitialSyncStatus = InitialSyncStatus.Running;
        await SaveInitialSyncStateAsync(state);
        // direction is a label chosen by InitialSyncIsExport and put in front of every message and
        // log entry below.
        var direction = state.InitialSyncIsExport ? ProtectedStrings.Get("", 60535) : ProtectedStrings.Get("", 58338);
        try
        {
            // The chunk method returns true once the sync is complete. On false the status stays
            // Running, so the next call processes the next chunk.
            var done = state.InitialSyncIsExport
                ? await ExportChunkCoreAsync(settings, state, result)
                : await ImportChunkCoreAsync(settings, state, result);
            // A successful chunk clears any earlier error text, for example one left by a previous
            // Retrying state.
            state.InitialSyncMessage = string.Empty;
            if (done)
            {
                state.InitialSyncStatus = InitialSyncStatus.Done;
                state.InitialSyncFinishedUtc = DateTime.UtcNow;
                await _logService.LogAsync(SquareLogType.InitialSync, SquareLogLevel.Information, $"{direction}{ProtectedStrings.Get("", 59019)}{state.InitialSyncCreated}{ProtectedStrings.Get("", 62692)}{state.InitialSyncLinked}{ProtectedStrings.Get("", 63131)}{state.InitialSyncSkipped}{ProtectedStrings.Get("", 60483)}");
            }
        }
        catch (Exception exception)
        {
            // Only a SquareSyncException with Transient set to true leads to Retrying, logged as a
            // Warning. Any other exception sets Failed, logged as an Error, and the gate then
            // refuses further chunks.
            var transient = exception is SquareSyncException { Transient: true };
            state.InitialSyncStatus = transient ? InitialSyncStatus.Retrying : InitialSyncStatus.Failed;
            state.InitialSyncMessage = exception.Message;
            result.Errors.Add(direction + ProtectedStrings.Get("", 61529) + exception.Message);
            await _logService.LogAsync(SquareLogType.InitialSync, transient ? SquareLogLevel.Warning : SquareLogLevel.Error, transient ? direction + ProtectedStrings.Get("", 62609) + exception.Message : direction + ProtectedStrings.Get("", 59496) + exception.Message, (exception as SquareSyncException)?.Details);
            // Exceptions that are not SquareSyncException are also written to the nopCommerce log
            // with the exception object attached, so the stack trace is kept.
            if (exception is not SquareSyncException)
            {
                await _logger.ErrorAsync($"{SquarePOSSyncDefaults.SystemName}{ProtectedStrings.Get("", 62352)}{direction}{ProtectedStrings.Get("", 57795)}{exception.Message}", exception);
            }
        }
        finally
        {
            // Saving in finally stores Done, Failed, Retrying or the cleared message, whichever
            // path ran. An exception from this save reaches the caller.
            await SaveInitialSyncStateAsync(state);
        }
    }

    /// <summary>
    /// Загружает настройки Square POS Sync.
    /// </summary>
    /// <returns>Настройки Square POS Sync.</returns>
    public virtual async Task<SquarePOSSyncSettings> LoadSettingsAsync()
    {
        return await _settingService.LoadSettingAsync<SquarePOSSyncSettings>();
    }

    /// <summary>
    /// Загружает сохранённое состояние начальной синхронизации.
    /// </summary>
    /// <returns>Текущее состояние начальной синхронизации Square POS.</returns>
    public virtual async Task<SquareInitialSyncState> LoadInitialSyncStateAsync()
    {
        // Builds the state from separately stored values, read one after another. Each missing
        // value falls back to its default: None, false, null, an empty string or 0.
        return new SquareInitialSyncState
        {
            InitialSyncStatus = await _stateService.GetAsync(ProtectedStrings.Get("", 57708), InitialSyncStatus.None),
            InitialSyncIsExport = await _stateService.GetAsync(ProtectedStrings.Get("", 61481), false),
            InitialSyncStartedUtc = await _stateService.GetAsync<DateTime?>(ProtectedStrings.Get("", 62899)),
            InitialSyncFinishedUtc = await _stateService.GetAsync<DateTime?>(ProtectedStrings.Get("", 62860)),
            InitialSyncCursor = await _stateService.GetAsync(ProtectedStrings.Get("", 63286), string.Empty),
            InitialSyncLastProductId = await _stateService.GetAsync(ProtectedStrings.Get("", 63407), 0),
            InitialSyncProcessed = await _stateService.GetAsync(ProtectedStrings.Get("", 58776), 0),
            InitialSyncCreated = await _stateService.GetAsync(ProtectedStrings.Get("", 63249), 0),
            InitialSyncLinked = await _stateService.GetAsync(ProtectedStrings.Get("", 59101), 0),
            InitialSyncSkipped = await _stateService.GetAsync(ProtectedStrings.Get("", 60344), 0),
            InitialSyncMessage = await _stateService.GetAsync(ProtectedStrings.Get("", 58205), string.Empty),
            InitialSyncRetries = await _stateService.GetAsync(ProtectedStrings.Get("", 60112), 0)
        };
    }

    /// <summary>
    /// Получает код валюты основного магазина.
    /// </summary>
    /// <returns>Код валюты основного магазина или пустая строка.</returns>
    public virtual async Task<string> GetStoreCurrencyCodeAsync()
    {
        var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

        // A missing primary store currency yields an empty string instead of null.
        return currency?.CurrencyCode ?? string.Empty;
    }

    /// <summary>
    /// Возвращает ошибку подключения Square или <see langword="null" />, если подключение корректно.
    /// </summary>
    /// <param name="settings">Настройки Square POS Sync.</param>
    /// <returns>Текст ошибки локализации Square или <see langword="null" />.</returns>
    public virtual async Task<string> GetConnectionErrorAsync(SquarePOSSyncSettings settings)
    {
        // HasConnection supplies the first possible error. The currency check runs only when that
        // check passes.
        if (!HasConnection(settings))
        {
            return await GetResourceAsync(ProtectedStrings.Get("", 60309));
        }

        var storeCurrency = await GetStoreCurrencyCodeAsync();
        // Codes are compared ignoring case, so usd and USD match. An empty LocationCurrency fails
        // against any non-empty store code, while two empty codes count as equal and give no
        // error.
        if (!string.Equals(settings.LocationCurrency, storeCurrency, StringComparison.InvariantCultureIgnoreCase))
        {
            return string.Format(await GetResourceAsync(ProtectedStrings.Get("", 59938)), settings.LocationCurrency, storeCurrency);
        }

        return null;
    }

    /// <summary>
    /// Возвращает URL webhook Square текущего магазина.
    /// </summary>
    /// <returns>Адрес публичного webhook endpoint.</returns>
    public virtual string GetWebhookUrl()
    {
        var root = _webHelper.GetStoreLocation();
        if (!root.EndsWith('/'))
        {
            root += ProtectedStrings.Get("", 59080);
        }

        // TrimEnd removes every trailing slash from the root before WebhookPath is appended.
        return root.TrimEnd('/') + SquarePOSSyncDefaults.WebhookPath;
    }

    /// <summary>
    /// Проверяет, настроен ли магазин для публичного HTTPS webhook.
    /// </summary>
    /// <returns><c>true</c>, если store URL является публичным HTTPS; иначе <c>false</c>.</returns>
    public virtual bool IsPublicHttpsStore()
    {
        // A store location that does not parse as an absolute URI is treated as not public.
        if (!Uri.TryCreate(_webHelper.GetStoreLocation(), UriKind.Absolute, out var uri))
        {
            return false;
        }

        // Requires the https scheme, a host that is not loopback (Uri.IsLoopback covers localhost
        // and loopback addresses), and a host that differs, ignoring case, from one further
        // excluded name.
        return uri.Scheme == Uri.UriSchemeHttps
            && !uri.IsLoopback
            && !uri.Host.Equals(ProtectedStrings.Get("", 63319), StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Получает кэшированный список активных локаций Square.
    /// </summary>
    /// <returns>Кэшированный список активных локаций Square.</returns>
    public virtual async Task<IList<Location>> GetCachedLocationsAsync()
    {
        // Returns the active locations cached by TestConnectionAsync, or an empty list when the
        // cache holds nothing.
        return await _staticCacheManager.GetAsync(SquarePOSSyncDefaults.LocationsCacheKey, default(List<Location>)) ?? [];
    }

    /// <summary>
    /// Очищает кэш Square, включая кэшированный snapshot каталога, категории и локации.
    /// </summary>
    /// <returns>Задача выполнения операции очистки кэша.</returns>
    public virtual async Task ClearSquareCacheAsync()
    {
        await _staticCacheManager.RemoveAsync(SquarePOSSyncDefaults.SnapshotCacheKey);
        await _staticCacheManager.RemoveAsync(SquarePOSSyncDefaults.CategoriesCacheKey);
        await _staticCacheManager.RemoveAsync(SquarePOSSyncDefaults.LocationsCacheKey);
        // The three named keys are removed first. The prefix removal then clears every other entry
        // stored under CacheKeyPrefix.
        await _staticCacheManager.RemoveByPrefixAsync(SquarePOSSyncDefaults.CacheKeyPrefix);
    }

    /// <summary>
    /// Проверяет доступ к API Square READ и синхронизирует локации.
    /// </summary>
    /// <returns>Результат проверки подключения Square.</returns>
    public virtual async Task<SquareConnectionResult> TestConnectionAsync()
    {
        // The caches are cleared first, so the locations read below come from Square and not from
        // an earlier cached list.
        await ClearSquareCacheAsync();
        var result = new SquareConnectionResult();
        var settings = await LoadSettingsAsync();
        // Without an access token, the check stops before any request and leaves the stored
        // connection state unchanged.
        if (string.IsNullOrWhiteSpace(settings.AccessToken))
        {
            result.Error = await GetResourceAsync(ProtectedStrings.Get("", 59672));

            return result;
        }

        var response = await _httpClient.ListLocationsAsync();
        if (!response.IsSuccess)
        {
            // A failed request clears ConnectedOnUtc and saves it, so the stored settings no
            // longer record a connection time. The error is also written to the plugin log with
            // the response details.
            result.Error = string.Format(await GetResourceAsync(ProtectedStrings.Get("", 59364)), response.Error);
            settings.ConnectedOnUtc = null;
            await SaveConnectionStateAsync(settings);
            await _logService.LogAsync(SquareLogType.Connection, SquareLogLevel.Error, result.Error, response.FormatDetails());

            return result;
        }

        // Only locations whose status equals LocationStatusActive, ignoring case, are kept. That
        // list is cached even when it is empty.
        var locations = (response.Data?.Locations ?? []).Where(s => string.Equals(s.Status, SquarePOSSyncDefaults.LocationStatusActive, StringComparison.InvariantCultureIgnoreCase)).ToList();
        await _staticCacheManager.SetAsync(SquarePOSSyncDefaults.LocationsCacheKey, locations);
        result.Locations = locations;
        // A sandbox connection and a store that is not public HTTPS each add a warning, but
        // neither stops the check.
        if (settings.UseSandbox)
        {
            result.Warnings.Add(await GetResourceAsync(ProtectedStrings.Get("", 60773)));
        }

        if (!IsPublicHttpsStore())
        {
            result.Warnings.Add(await GetResourceAsync(ProtectedStrings.Get("", 58155)));
        }

        if (!locations.Any())
        {
            result.Error = await GetResourceAsync(ProtectedStrings.Get("", 59980));
            settings.ConnectedOnUtc = null;
            await SaveConnectionStateAsync(settings);
            await _logService.LogAsync(SquareLogType.Connection, SquareLogLevel.Error, result.Error, response.FormatDetails());

            return result;
        }

        // When no location is configured and exactly one active location exists, that location is
        // chosen. It is stored by the save calls further down.
        if (string.IsNullOrWhiteSpace(settings.LocationId) && locations.Count == 1)
        {
            settings.LocationId = locations[0].Id;
        }

        var location = locations.FirstOrDefault(item => item.Id == settings.LocationId);
        // A configured location that is not among the active ones gives a warning, not an error.
        // The connection state is cleared, and the result carries no Location.
        if (location == null)
        {
            settings.ConnectedOnUtc = null;
            await SaveConnectionStateAsync(settings);
            result.Warnings.Add(await GetResourceAsync(ProtectedStrings.Get("", 59099)));
            await _logService.LogAsync(SquareLogType.Connection, SquareLogLevel.Warning, $"{ProtectedStrings.Get("", 59352)}{locations.Count}{ProtectedStrings.Get("", 57542)}", response.FormatDetails());

            return result;
        }

        // The name, currency and merchant id are copied before the currency check, so they are
        // saved even when the currencies differ.
        result.Location = location;
        settings.LocationName = location.Name ?? string.Empty;
        settings.LocationCurrency = location.Currency ?? string.Empty;
        settings.MerchantId = location.MerchantId ?? string.Empty;
        var storeCurrency = await GetStoreCurrencyCodeAsync();
        // A currency mismatch returns with both Location and Error set and ConnectedOnUtc cleared,
        // for example a location in EUR against a store in USD.
        if (!string.Equals(location.Currency, storeCurrency, StringComparison.InvariantCultureIgnoreCase))
        {
            settings.ConnectedOnUtc = null;
            result.Error = string.Format(await GetResourceAsync(ProtectedStrings.Get("", 60038)), location.Currency, storeCurrency);
            await SaveConnectionStateAsync(settings);
            await _logService.LogAsync(SquareLogType.Connection, SquareLogLevel.Error, result.Error, response.FormatDetails());

            return result;
        }

        // Only this path sets ConnectedOnUtc. The success text is formatted with the number of
        // active locations, the location's name and its currency, in that order.
        settings.ConnectedOnUtc = DateTime.UtcNow;
        await SaveConnectionStateAsync(settings);
        result.Success = string.Format(await GetResourceAsync(ProtectedStrings.Get("", 60869)), locations.Count, location.Name, location.Currency);
        await _logService.LogAsync(SquareLogType.Connection, SquareLogLevel.Information, $"{ProtectedStrings.Get("", 59463)}{(settings.UseSandbox ? ProtectedStrings.Get("", 60858) : string.Empty)}{ProtectedStrings.Get("", 62597)}{location.Name}{ProtectedStrings.Get("", 62456)}{location.Id}{ProtectedStrings.Get("", 59154)}{location.Currency}{ProtectedStrings.Get("", 62739)}{location.MerchantId}", response.FormatDetails());

        return result;
    }

    #endregion
}
