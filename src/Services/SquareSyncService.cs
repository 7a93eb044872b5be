/*
 * Shared groundwork for syncing the nopCommerce catalog with Square: the constructor stores the
 * injected services, and the protected helpers read and write the Square catalog through
 * SquareHttpClient, save initial-sync progress, check license, connection and stock-sync
 * direction, and run steps so that a failure is logged without stopping later steps. Catalog reads
 * page through Square's list call and are kept in the static cache under one key per object type.
 * Creating categories drops the category cache so the next read sees the new ids. Batch upserts
 * made through UpsertCatalogObjectsAsync run one at a time within the process, guarded by a static
 * semaphore.
 */
using MelveVo.Plugin.Misc.SquarePOSSync.Api;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;
using MelveVo.Plugin.Misc.SquarePOSSync.Logger;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using System.Security.Cryptography;
using System.Text;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Services
{
    public partial class SquareSyncService
    {
        /// <summary>
        /// Only stores each dependency in a readonly field and calls none of them, so building the
        /// service has no side effects.
        /// </summary>
        public SquareSyncService(
            CurrencySettings currencySettings,
            ZENDATRALogger zendatraLogger,
            ICurrencyService currencyService,
            IHttpContextAccessor httpContextAccessor,
            ILocalizationService localizationService,
            ILogger logger,
            IProductAttributeService productAttributeService,
            IProductService productService,
            IRepository<Product> productRepository,
            IRepository<ProductAttributeCombination> combinationRepository,
            ISettingService settingService,
            ISquarePOSSyncStateService stateService,
            IStaticCacheManager staticCacheManager,
            IWebHelper webHelper,
            SquareCatalogBuilder catalogBuilder,
            SquareHttpClient httpClient,
            SquareLinkService linkService,
            SquareLogService logService,
            TestDataPlugin vsn)
        {
            _currencySettings = currencySettings;
            _zendatraLogger = zendatraLogger;
            _currencyService = currencyService;
            _httpContextAccessor = httpContextAccessor;
            _localizationService = localizationService;
            _logger = logger;
            _productAttributeService = productAttributeService;
            _productService = productService;
            _productRepository = productRepository;
            _combinationRepository = combinationRepository;
            _settingService = settingService;
            _stateService = stateService;
            _staticCacheManager = staticCacheManager;
            _webHelper = webHelper;
            _catalogBuilder = catalogBuilder;
            _httpClient = httpClient;
            _linkService = linkService;
            _logService = logService;
            _vsn = vsn;
        }

        protected readonly CurrencySettings _currencySettings;
        protected readonly ZENDATRALogger _zendatraLogger;
        protected readonly ICurrencyService _currencyService;
        protected readonly IHttpContextAccessor _httpContextAccessor;
        protected readonly ILocalizationService _localizationService;
        protected readonly ILogger _logger;
        protected readonly IProductAttributeService _productAttributeService;
        protected readonly IProductService _productService;
        protected readonly IRepository<Product> _productRepository;
        protected readonly IRepository<ProductAttributeCombination> _combinationRepository;
        protected readonly ISettingService _settingService;
        protected readonly ISquarePOSSyncStateService _stateService;
        protected readonly IStaticCacheManager _staticCacheManager;
        protected readonly IWebHelper _webHelper;
        protected readonly SquareCatalogBuilder _catalogBuilder;
        protected readonly SquareHttpClient _httpClient;
        protected readonly SquareLinkService _linkService;
        protected readonly SquareLogService _logService;
        protected readonly TestDataPlugin _vsn;

        private static long _lastWriteRequestTicks;
        private static long _lastFullSyncTicks;

        //serializes catalog upserts and image uploads
        private static readonly SemaphoreSlim _catalogWriteLock = new(1, 1);
        private static long _lastInvalidSignatureLogTicks;
        private static long _eventBackoffUntilTicks;

        /// <summary>
        /// Adds the plugin resource prefix to the key, so callers pass only the suffix.
        /// </summary>
        protected async Task<string> GetResourceAsync(string key)
        {
            return await _localizationService.GetResourceAsync(SquarePOSSyncDefaults.ResourcePrefix + key);
        }

        /// <summary>
        /// Clears the setting service cache and also removes the all-settings dictionary entry from
        /// the static cache, so a later settings load reads the stored values instead of a cached
        /// copy.
        /// </summary>
        protected async Task ClearSettingsCacheAsync()
        {
            await _settingService.ClearCacheAsync();
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
        }

        /// <summary>
        /// Normalizes the caller's own object before writing: a null cursor becomes empty, and the
        /// message is cut to at most 1000 characters. Each of the twelve fields is then written in
        /// turn as its own state entry.
        /// </summary>
        protected async Task SaveInitialSyncStateAsync(SquareInitialSyncState state)
        {
            state.InitialSyncCursor ??= string.Empty;
            state.InitialSyncMessage = CommonHelper.EnsureMaximumLength(state.InitialSyncMessage ?? string.Empty, 1000);

            await _stateService.SetAsync(SquarePOSSyncDefaults.State.InitialSyncStatus, state.InitialSyncStatus);
            await _stateService.SetAsync(SquarePOSSyncDefaults.State.InitialSyncIsExport, state.InitialSyncIsExport);
            await _stateService.SetAsync(SquarePOSSyncDefaults.State.InitialSyncStartedUtc, state.InitialSyncStartedUtc);
            await _stateService.SetAsync(SquarePOSSyncDefaults.State.InitialSyncFinishedUtc, state.InitialSyncFinishedUtc);
            await _stateService.SetAsync(SquarePOSSyncDefaults.State.InitialSyncCursor, state.InitialSyncCursor);
            await _stateService.SetAsync(SquarePOSSyncDefaults.State.InitialSyncLastProductId, state.InitialSyncLastProductId);
            await _stateService.SetAsync(SquarePOSSyncDefaults.State.InitialSyncProcessed, state.InitialSyncProcessed);
            await _stateService.SetAsync(SquarePOSSyncDefaults.State.InitialSyncCreated, state.InitialSyncCreated);
            await _stateService.SetAsync(SquarePOSSyncDefaults.State.InitialSyncLinked, state.InitialSyncLinked);
            await _stateService.SetAsync(SquarePOSSyncDefaults.State.InitialSyncSkipped, state.InitialSyncSkipped);
            await _stateService.SetAsync(SquarePOSSyncDefaults.State.InitialSyncMessage, state.InitialSyncMessage);
            await _stateService.SetAsync(SquarePOSSyncDefaults.State.InitialSyncRetries, state.InitialSyncRetries);
        }

        protected async Task LogDebugAsync(SquarePOSSyncSettings settings, string message)
        {
            // Debug messages go to ZENDATRALogger only when showDebugInfo is on; otherwise the
            // call does nothing.
            if (settings.showDebugInfo)
                await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Returns null for any license status other than Expired or TrialExpired, and the license
        /// message for those two. An exception thrown during the check becomes its message, so any
        /// non-null result means the check did not pass.
        /// </summary>
        protected async Task<string> CheckLicenseAsync()
        {
            try
            {
                var status = await _vsn.GetLicenseStatusAsync();

                if (status == LicenseStatus.Expired || status == LicenseStatus.TrialExpired)
                    return await _vsn.GetMessageAboutLicenceAsync();

                return null;
            }
            catch (Exception exception)
            {
                return exception.Message;
            }
        }

        protected static bool IsNopToSquare(SquarePOSSyncSettings settings)
        {
            // BothWays counts as Nop-to-Square, so this and IsSquareToNop are both true in that
            // mode.
            return settings.StockSyncMode is StockSyncMode.BothWays or StockSyncMode.NopToSquare;
        }

        protected static bool IsSquareToNop(SquarePOSSyncSettings settings)
        {
            return settings.StockSyncMode is StockSyncMode.BothWays or StockSyncMode.SquareToNop;
        }

        protected static bool HasConnection(SquarePOSSyncSettings settings)
        {
            // All three values are required: a token and location without ConnectedOnUtc count as
            // not connected.
            return !string.IsNullOrWhiteSpace(settings.AccessToken) &&
                !string.IsNullOrWhiteSpace(settings.LocationId) &&
                settings.ConnectedOnUtc.HasValue;
        }

        /// <summary>
        /// Catches every exception from the step and does not rethrow, so a caller can run several
        /// steps in a row and collect all of their failures in result.Errors.
        /// </summary>
        protected async Task RunStepAsync(SquareRunResult result, SquareLogType logType, string stepName, Func<Task> step)
        {
            try
            {
                await step();
            }
            catch (Exception exception)
            {
                // For example, step "Export" failing with "timeout" records "Export: timeout".
                var message = stepName + ": " + exception.Message;
                result.Errors.Add(message);
                // Only a SquareSyncException supplies Details to the plugin log. Any other
                // exception is also written to the system log with the exception object, so its
                // stack trace is kept.
                await _logService.LogAsync(logType, SquareLogLevel.Error, message, (exception as SquareSyncException)?.Details);

                if (exception is not SquareSyncException)
                    await _logger.ErrorAsync(SquarePOSSyncDefaults.SystemName + " step error: " + message, exception);
            }
        }

        /// <summary>
        /// Reads every page of the given object types by following Square's cursor. Any failed page
        /// throws a SquareSyncException that carries the response details and the OutcomeUnknown
        /// flag, and the pages read so far are discarded.
        /// </summary>
        protected async Task<List<CatalogObject>> ReadCatalogObjectsAsync(string types)
        {
            var objects = new List<CatalogObject>();
            string cursor = null;
            var pages = 0;

            do
            {
                var response = await _httpClient.ListCatalogAsync(types, cursor);

                if (!response.IsSuccess)
                    throw new SquareSyncException("Could not read the catalog from Square: " + response.Error, response.FormatDetails(), response.OutcomeUnknown);

                // A response with no Data adds nothing and leaves the cursor null, which ends the
                // loop.
                objects.AddRange(response.Data?.Objects ?? []);
                cursor = response.Data?.Cursor;
                // The page counter stops the loop after 10000 requests, even if Square keeps
                // returning a cursor.
                pages++;
            }
            while (!string.IsNullOrEmpty(cursor) && pages < 10000);

            return objects;
        }

        /// <summary>
        /// The Square catalog items present at the connected location, read through the static cache.
        /// </summary>
        protected async Task<SquareCatalogSnapshot> GetSquareSnapshotAsync(SquarePOSSyncSettings settings)
        {
            // Only the raw object list is cached. The snapshot is rebuilt on each call with the
            // current LocationId, so the same cached objects can serve a different location.
            var objects = await _staticCacheManager.GetAsync(SquarePOSSyncDefaults.SnapshotCacheKey,
                async () => await ReadCatalogObjectsAsync(SquarePOSSyncDefaults.ObjectTypeItem));

            return SquareCatalogSnapshot.Build(objects, settings.LocationId);
        }

        /// <summary>Category id -> name.</summary>
        protected async Task<IDictionary<string, string>> GetSquareCategoriesAsync()
        {
            var objects = await _staticCacheManager.GetAsync(SquarePOSSyncDefaults.CategoriesCacheKey,
                async () => await ReadCatalogObjectsAsync(SquarePOSSyncDefaults.ObjectTypeCategory));

            // Skips deleted categories, categories without an id and categories with blank names.
            // Duplicate ids keep their first entry, and names are trimmed.
            return objects.Where(category => !category.IsDeleted.GetValueOrDefault() &&
                    !string.IsNullOrEmpty(category.Id) &&
                    !string.IsNullOrWhiteSpace(category.CategoryData?.Name))
                .GroupBy(category => category.Id)
                .ToDictionary(group => group.Key, group => group.First().CategoryData.Name.Trim());
        }

        /// <summary>
        /// Without a scope, each call gets a fresh idempotency key. With a scope, the key is
        /// derived from the scope and the serialized objects, so a retry with the same scope and
        /// the same objects sends the same key.
        /// </summary>
        protected async Task<SquareResponse<BatchUpsertCatalogObjectsResponse>> UpsertCatalogObjectsAsync(List<CatalogObject> objects, string idempotencyScope = null)
        {
            var idempotencyKey = SquareHttpClient.NewIdempotencyKey();
            if (!string.IsNullOrEmpty(idempotencyScope))
            {
                var json = JsonConvert.SerializeObject(objects, SquareHttpClient.SerializerSettings);
                // For example, scope "run7" gives the lowercase hex SHA-256 of "run7|" followed by
                // the JSON, which is 64 characters long.
                idempotencyKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(idempotencyScope + "|" + json))).ToLowerInvariant();
            }

            // The key is computed before the lock is taken. The semaphore is static, so upserts
            // from every instance in the process wait on it, and the finally block releases it
            // even when the request throws.
            await _catalogWriteLock.WaitAsync();
            try
            {
                return await _httpClient.BatchUpsertCatalogObjectsAsync(new BatchUpsertCatalogObjectsRequest
                {
                    IdempotencyKey = idempotencyKey,
                    Batches = [new CatalogObjectBatch { Objects = objects }]
                });
            }
            finally
            {
                _catalogWriteLock.Release();
            }
        }

        /// <summary>
        /// Category name -> Square CatalogCategory id for every name that should exist. Anything Square lacks is created
        /// with one batch, its id_mappings entry is kept, and the category cache is dropped because it was just changed.
        /// </summary>
        protected async Task<IDictionary<string, string>> EnsureSquareCategoriesAsync(ICollection<string> names, string idempotencyScope = null)
        {
            // The case-insensitive comparer makes "Shoes" and "shoes" the same category. An empty
            // name list returns before Square is read.
            var result = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            if (!names.Any())
                return result;

            // Inverts the id-to-name map to name-to-id. TryAdd keeps the first id when two Square
            // categories share a name, ignoring case.
            foreach (var pair in await GetSquareCategoriesAsync())
                result.TryAdd(pair.Value, pair.Key);

            // Removing duplicates case-insensitively creates each new name once, using the first
            // spelling given.
            var missing = names.Where(name => !result.ContainsKey(name)).Distinct(StringComparer.InvariantCultureIgnoreCase).ToList();
            if (!missing.Any())
                return result;

            // Ids starting with "#" are temporary client ids in Square's batch upsert. The index
            // ties each object to the missing entry at the same position.
            var objects = missing.Select((name, index) => new CatalogObject
            {
                Type = SquarePOSSyncDefaults.ObjectTypeCategory,
                Id = "#product-category-" + index.ToString(System.Globalization.CultureInfo.InvariantCulture),
                PresentAtAllLocations = true,
                CategoryData = new CatalogCategory { Name = CommonHelper.EnsureMaximumLength(name, 255) }
            }).ToList();

            // Adding "|categories" to the scope keeps this key apart from other upserts made under
            // the same scope.
            var response = await UpsertCatalogObjectsAsync(objects, string.IsNullOrEmpty(idempotencyScope) ? null : idempotencyScope + "|categories");
            if (!response.IsSuccess)
            {
                await _logService.LogAsync(SquareLogType.Sync, SquareLogLevel.Error,
                    "Could not create the Square categories " + string.Join(", ", missing) + ": " + response.Error, response.FormatDetails());
                // On failure, the result holds only categories that already existed. The missing
                // names are absent from it, and the category cache is left as it was.
                return result;
            }

            foreach (var mapping in response.Data?.IdMappings ?? [])
            {
                // FindIndex relies on objects and missing having the same order. Mappings whose
                // client id matches none of them are ignored.
                var index = objects.FindIndex(item => item.Id == mapping.ClientObjectId);
                if (index >= 0)
                    result[missing[index]] = mapping.ObjectId;
            }

            // Drops the cached category list because it no longer includes the categories just
            // created.
            await _staticCacheManager.RemoveAsync(SquarePOSSyncDefaults.CategoriesCacheKey);
            await _logService.LogAsync(SquareLogType.Sync, SquareLogLevel.Information,
                missing.Count + " Square " + (missing.Count == 1 ? "category was" : "categories were") + " created for " + string.Join(", ", missing), response.FormatDetails());

            return result;
        }
    }
}
