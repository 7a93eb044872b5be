using System;
using System.Globalization;
using Nop.Core.Caching;
using Nop.Services.Security;

namespace MelveVo.Plugin.Misc.SquarePOSSync
{
    /// <summary>
    /// Represents defaults: constants, options, cache keys and internal search values used by Square POS Sync plugin.
    /// </summary>
    public class SquarePOSSyncDefaults
    {
        #region Keys

        /// <summary>
        /// Gets the plugin system name.
        /// </summary>
        public static string SystemName => "MelveVo.Misc.SquarePOSSync";

        /// <summary>
        /// Gets the prefix for locale string resources.
        /// </summary>
        public static string ResourcePrefix => "Plugins.MelveVo.SquarePOSSync.";

        /// <summary>
        /// Gets the mask for locale string resources.
        /// </summary>
        public static string ResourceMask => "##Plugins.MelveVo.SquarePOSSync.{0}##";

        /// <summary>
        /// Gets the route name for the configuration (admin) page.
        /// </summary>
        public static string ConfigurationRouteName => "Plugin.Misc.SquarePOSSync.Configure";

        /// <summary>
        /// Gets the route path of the configuration (admin) page.
        /// </summary>
        public static string ConfigurationPath => "Admin/SquarePOSSync/Configure";

        /// <summary>
        /// Gets the prefix of the setting keys of the plugin settings (legacy state keys were stored under it).
        /// </summary>
        public static string SettingsKeyPrefix => $"{nameof(SquarePOSSyncSettings)}.";

        /// <summary>
        /// Gets the name of the state table check written to the trace log.
        /// </summary>
        public static string MigrationTraceItemName => "State table migration";

        #endregion

        #region Admin menu

        /// <summary>
        /// Gets the separator between the plugin system name and a menu item name.
        /// </summary>
        public static string MenuSystemNameSuffix => ".Menu.";

        /// <summary>
        /// Gets the icon class of the plugin menu items.
        /// </summary>
        public static string PluginIconClass => "far fa-dot-circle";

        /// <summary>
        /// Gets the icon class of the vendor menu node.
        /// </summary>
        public static string VendorMenuItemIconClass => "fas fa-cubes";

        /// <summary>
        /// Gets the system name (and title) of the vendor menu node.
        /// </summary>
        public static string VendorMenuItemSystemName => "MelveVo";

        /// <summary>
        /// Gets the permission that the admin menu items require.
        /// </summary>
        public static string ConfigurePermissionProviderPermissionName => StandardPermission.Configuration.MANAGE_PLUGINS;

        /// <summary>
        /// Gets the URL of the synchronization (configuration) page.
        /// </summary>
        public static string SyncPath => "/" + ConfigurationPath;

        /// <summary>
        /// Gets the URL of the synced products page.
        /// </summary>
        public static string LinksPath => "/Admin/SquarePOSSyncLink/List";

        /// <summary>
        /// Gets the URL of the log page.
        /// </summary>
        public static string LogsPath => "/Admin/SquarePOSSyncLog/List";

        #endregion

        #region Webhook

        /// <summary>
        /// Gets the route name for the public webhook endpoint.
        /// </summary>
        public static string WebhookRouteName => "Plugin.Misc.SquarePOSSync.Webhook";

        /// <summary>
        /// Gets the public webhook path.
        /// </summary>
        public static string WebhookPath => "/square-pos-sync/webhook";

        #endregion

        #region Scheduled tasks

        /// <summary>
        /// Gets the scheduled task that performs bounded sync work in continuation mode (~5 min).
        /// </summary>
        public static (string Name, string Type, int Seconds) SyncTask =>
            ($"{SystemName} sync work", "MelveVo.Plugin.Misc.SquarePOSSync.Services.SquareSyncTask", 300);

        /// <summary>
        /// Gets a prefix used by sync history log messages (also the cross-invocation dedupe marker).
        /// </summary>
        public static string HistoryMessagePrefix => "[FNSQSYNC]";

        /// <summary>
        /// Gets the name of the nopCommerce product attribute whose values are the Square variations of an imported item.
        /// </summary>
        public static string VariationAttributeName => "fnsq_nop";

        /// <summary>
        /// Gets the prefix applied to SKUs of products created by the store-to-Square export.
        /// </summary>
        public static string ExportedProductSkuPrefix => string.Empty;

        /// <summary>
        /// Gets the Square custom attribute name that carries the nopCommerce SKU of an item variation.
        /// </summary>
        public static string ProductSkuCustomAttributeName => "fnsq_sku";

        /// <summary>
        /// Gets the name of the variation of a product without combinations.
        /// </summary>
        public static string DefaultVariationName => "Regular";

        /// <summary>
        /// Gets the prefix of the temporary id of a not yet persisted item.
        /// </summary>
        public static string TemporaryItemIdPrefix => "#item-";

        /// <summary>
        /// Gets the prefix of the temporary id of a not yet persisted item variation.
        /// </summary>
        public static string TemporaryVariationIdPrefix => "#variation-";

        /// <summary>
        /// Gets the error kept on a link whose variation does not track stock on Square.
        /// </summary>
        public static string StockNotTrackedError => "Square does not track stock for this variation.";

        #endregion

        #region Log messages

        public static string AllLinksRemovedLogSuffix => " link(s) removed.";

        public static string SquareSendDeniedErrorMessage => "Square refused to return the product's items: ";

        public static string NothingToSendOnSquareErrorMessage => "The product has no item on Square to send the data to.";

        public static string ProductDataSendFailedLogPrefix => "Sending the product data to Square failed: ";

        public static string ProductDataSentLogMessage => "Product data sent to Square.";

        public static string UnlinkedVariationLogPrefix => "Unlinked Square variation ";

        public static string VariationLogSuffix => ".";

        public static string SquareRelinkDeniedErrorMessage => "Square refused to return the variations to relink: ";

        public static string StaleRelinkMissingLogPrefix => "Square variation ";

        public static string StaleRelinkMissingLogSuffix => " no longer exists on Square; its link was removed.";

        public static string RelinkedVariationLogPrefix => "Relinked Square variation ";

        #endregion

        #region API

        /// <summary>
        /// Gets the Square API host for production (live) environment.
        /// </summary>
        public static string ProductionHost => "https://connect.squareup.com";

        /// <summary>
        /// Gets the Square API host for sandbox (test) environment.
        /// </summary>
        public static string SandboxHost => "https://connect.squareupsandbox.com";

        /// <summary>
        /// Gets the Square API version header value.
        /// </summary>
        public static string ApiVersion => "2025-01-23";

        /// <summary>
        /// Gets the User-Agent header value for API requests.
        /// </summary>
        public static string UserAgent =>
            string.Format(CultureInfo.InvariantCulture, "{0}/{1} (nopCommerce; {2})", SystemName, 1.01m, "https://plugins.example");

        /// <summary>
        /// Gets the request timeout in seconds for normal API calls.
        /// </summary>
        public static int RequestTimeoutSeconds => 60;

        /// <summary>
        /// Gets the request timeout in seconds for image upload requests.
        /// </summary>
        public static int ImageUploadTimeoutSeconds => 120;

        /// <summary>
        /// Gets the maximum number of attempts per API request (initial attempt plus retries).
        /// </summary>
        public static int MaxAttemptsPerRequest => 3;

        /// <summary>
        /// Gets the cap on a single retry wait (the Retry-After or backoff delay).
        /// </summary>
        public static TimeSpan MaxRetryDelay => TimeSpan.FromSeconds(20);

        /// <summary>
        /// Gets the maximum number of characters of a response body stored in a failure log entry.
        /// </summary>
        public static int MaxLoggedBodyLength => 100_000;

        /// <summary>
        /// Gets the maximum number of characters of a response body echoed back to the administrator.
        /// </summary>
        public static int MaxDebugBodyLength => 20_000;

        /// <summary>
        /// Gets the Square locations endpoint path.
        /// </summary>
        public static string LocationsPath => "/v2/locations";

        /// <summary>
        /// Gets the Square legacy paginated catalog endpoint path.
        /// </summary>
        public static string CatalogListPath => "/v2/catalog/list";

        /// <summary>
        /// Gets the Square catalog search endpoint path (filters by update time).
        /// </summary>
        public static string CatalogSearchPath => "/v2/catalog/search";

        /// <summary>
        /// Gets the Square catalog batch retrieve endpoint path.
        /// </summary>
        public static string CatalogBatchRetrievePath => "/v2/catalog/batch-retrieve";

        /// <summary>
        /// Gets the Square catalog batch upsert endpoint path.
        /// </summary>
        public static string CatalogBatchUpsertPath => "/v2/catalog/batch-upsert";

        /// <summary>
        /// Gets the Square catalog image create endpoint path.
        /// </summary>
        public static string CatalogImagesPath => "/v2/catalog/images";

        /// <summary>
        /// Gets the Square inventory batch change endpoint path.
        /// </summary>
        public static string InventoryBatchChangePath => "/v2/inventory/changes/batch-create";

        /// <summary>
        /// Gets the Square inventory count retrieval endpoint path.
        /// </summary>
        public static string InventoryBatchRetrieveCountsPath => "/v2/inventory/counts/batch-retrieve";

        /// <summary>
        /// Gets the Square webhook subscription endpoint path.
        /// </summary>
        public static string WebhookSubscriptionsPath => "/v2/webhooks/subscriptions";

        /// <summary>
        /// Gets the Square inventory state value for in-stock.
        /// </summary>
        public static string StateInStock => "IN_STOCK";

        /// <summary>
        /// Gets the Square inventory state value for sold.
        /// </summary>
        public static string StateSold => "SOLD";

        /// <summary>
        /// Gets the Square inventory state value for none (received but not yet in stock).
        /// </summary>
        public static string StateNone => "NONE";

        /// <summary>
        /// Gets the Square catalog object type for an item (and variation references).
        /// </summary>
        public static string ObjectTypeItem => "ITEM";

        /// <summary>
        /// Gets the Square catalog object type for an item variation.
        /// </summary>
        public static string ObjectTypeVariation => "ITEM_VARIATION";

        /// <summary>
        /// Gets the Square catalog object type for a category.
        /// </summary>
        public static string ObjectTypeCategory => "CATEGORY";

        /// <summary>
        /// Gets the Square catalog object type for an image.
        /// </summary>
        public static string ObjectTypeImage => "IMAGE";

        /// <summary>
        /// Gets the Square inventory change type used when writing physical counts.
        /// </summary>
        public static string ChangeTypePhysicalCount => "PHYSICAL_COUNT";

        /// <summary>
        /// Gets the Square inventory change type used to send a stock delta (a sale or a receipt).
        /// </summary>
        public static string ChangeTypeAdjustment => "ADJUSTMENT";

        /// <summary>
        /// Gets the Square pricing type for a fixed price.
        /// </summary>
        public static string PricingTypeFixed => "FIXED_PRICING";

        /// <summary>
        /// Gets the Square item type for a regular (non-composite) item.
        /// </summary>
        public static string ProductTypeRegular => "REGULAR";

        /// <summary>
        /// Gets the Square location status for an active location.
        /// </summary>
        public static string LocationStatusActive => "ACTIVE";

        /// <summary>
        /// Gets the webhook event types the plugin subscribes to.
        /// </summary>
        public static string[] WebhookEventTypes => new[] { WebhookEventInventory, WebhookEventCatalog };

        /// <summary>
        /// Gets the inventory webhook key.
        /// </summary>
        public static string WebhookEventInventory => "inventory.count.updated";

        /// <summary>
        /// Gets the catalog webhook key.
        /// </summary>
        public static string WebhookEventCatalog => "catalog.version.updated";

        /// <summary>
        /// Gets the canonical name of the webhook subscription managed by this plugin.
        /// </summary>
        public static string WebhookSubscriptionName => "MelveVo.Misc.SquarePOSSync webhooks (1.01)";

        /// <summary>
        /// Gets the header that carries the webhook HMAC-SHA256 signature.
        /// </summary>
        public static string SignatureHeader => "X-Square-Hmacsha256-Signature";

        /// <summary>
        /// Gets the ISO 4217 currencies without minor units.
        /// </summary>
        public static string[] ZeroDecimalCurrencies => new[] { "JPY" };

        /// <summary>
        /// Gets the Square error code for a rate-limited request.
        /// </summary>
        public static string RateLimitedCode => "RATE_LIMITED";

        /// <summary>
        /// Gets the Square error codes that indicate a bad or revoked access token.
        /// </summary>
        public static string[] TokenErrorCodes => new[] { "UNAUTHORIZED", "ACCESS_TOKEN_EXPIRED", "ACCESS_TOKEN_REVOKED", "INVALID_ACCESS_TOKEN" };

        /// <summary>
        /// Gets the Square error code for missing OAuth scopes.
        /// </summary>
        public static string ScopeErrorCode => "INSUFFICIENT_SCOPES";

        /// <summary>
        /// Gets the Square error code for a reused idempotency key with a different payload.
        /// </summary>
        public static string IdempotencyKeyReusedCode => "IDEMPOTENCY_KEY_REUSED";

        /// <summary>
        /// Gets the Square error codes that indicate a version conflict (stale local object version).
        /// </summary>
        public static string[] VersionConflictCodes => new[] { "VERSION_MISMATCH", "CONFLICT" };

        #endregion

        #region Limits

        /// <summary>
        /// Gets the maximum number of items returned by one catalog list page.
        /// </summary>
        public static int CatalogPageSize => 100;

        /// <summary>
        /// Gets the maximum number of objects per catalog batch-upsert batch.
        /// </summary>
        public static int UpsertObjectsPerBatch => 1000;

        /// <summary>
        /// Gets the maximum number of objects per catalog batch-upsert request.
        /// </summary>
        public static int UpsertObjectsPerRequest => 10000;

        /// <summary>
        /// Gets the maximum number of changes per inventory batch-create request.
        /// </summary>
        public static int InventoryChangesPerRequest => 100;

        /// <summary>
        /// Gets the page size (Limit) of an inventory count retrieval or catalog search response.
        /// </summary>
        public static int CountsPerRequest => 1000;

        /// <summary>
        /// Gets the maximum number of catalog ids resolved per batch-retrieve request from a webhook event.
        /// </summary>
        public static int WebhookCountIdsPerRequest => 500;

        /// <summary>
        /// Gets the maximum number of ids per batch-retrieve or counts request.
        /// </summary>
        public static int RetrieveIdsPerRequest => 1000;

        /// <summary>
        /// Gets the maximum number of products exported per initial sync chunk.
        /// </summary>
        public static int ExportProductsPerRun => 100;

        /// <summary>
        /// Gets the maximum number of combinations per exported product; larger products are skipped.
        /// </summary>
        public static int MaxCombinationsPerProduct => 100;

        /// <summary>
        /// Gets the maximum number of batch-upsert requests used by one price split.
        /// </summary>
        public static int MaxPriceSplitRequests => 24;

        /// <summary>
        /// Gets the maximum length of an item name on the Square side.
        /// </summary>
        public static int MaxNameLength => 512;

        /// <summary>
        /// Gets the maximum length of an item variation name on the Square side.
        /// </summary>
        public static int MaxVariationNameLength => 255;

        /// <summary>
        /// Gets the maximum length of an item description on the Square side.
        /// </summary>
        public static int MaxDescriptionLength => 4000;

        /// <summary>
        /// Gets the maximum length of the name of a nopCommerce product created from a Square item.
        /// </summary>
        public static int MaxProductNameLength => 400;

        /// <summary>
        /// Gets the number of rows shown in the configuration administration page preview.
        /// </summary>
        public static int PreviewSampleRows => 50;

        /// <summary>
        /// Gets the number of local links read per page by the stock reconcile.
        /// </summary>
        public static int ReconcileLinksPerPage => 500;

        /// <summary>
        /// Gets the maximum number of price pushes per manual run.
        /// </summary>
        public static int PricePushPerRun => 1000;

        /// <summary>
        /// Gets the maximum number of automatic attempts an inventory push gets before it is marked given up.
        /// </summary>
        public static int MaxStockAttempts => 10;

        /// <summary>
        /// Gets the log error message prefix used when a row is marked finally failed.
        /// </summary>
        public static string StockGivenUpErrorPrefix => "Gave up after";

        /// <summary>
        /// Gets the maximum number of automatic attempts a price push gets; same semantics as <see cref="MaxStockAttempts"/>.
        /// </summary>
        public static int MaxPriceAttempts => 10;

        /// <summary>
        /// Gets the maximum number of consecutive failed worker rounds before the initial sync is marked failed.
        /// </summary>
        public static int MaxInitialSyncRetries => 10;

        /// <summary>
        /// Gets the maximum image size in bytes accepted by the Square image upload endpoint (15 MB).
        /// </summary>
        public static int MaxImageBytes => 15_728_640;

        /// <summary>
        /// Gets how far back the incremental inventory pull reaches beyond the stored watermark.
        /// </summary>
        public static TimeSpan InventoryPullOverlap => TimeSpan.FromMinutes(5);

        /// <summary>
        /// Gets how long a manual run waits for the running scheduled task before starting the work itself.
        /// </summary>
        public static TimeSpan ManualRunWait => TimeSpan.FromSeconds(60);

        /// <summary>
        /// Gets how long an entity event handler waits for the sync lock before enqueuing and returning.
        /// </summary>
        public static TimeSpan EventLockWait => TimeSpan.FromSeconds(5);

        /// <summary>
        /// Gets the HTTP timeout for the single API call an entity event handler makes directly.
        /// </summary>
        public static TimeSpan EventRequestTimeout => TimeSpan.FromSeconds(10);

        /// <summary>
        /// Gets how long an entity stays out of direct event sending after a throttled or failed direct send.
        /// </summary>
        public static TimeSpan EventBackoff => TimeSpan.FromSeconds(60);

        /// <summary>
        /// Gets the maximum number of entity events an event handler forwards directly per request.
        /// </summary>
        public static int MaxEventSendsPerRequest => 5;

        /// <summary>
        /// Gets the key of the in-memory work item carrying event-triggered entity sends.
        /// </summary>
        public static string EventSendsItemKey => $"{SystemName}.EventSends";

        /// <summary>
        /// Gets how long the webhook handler waits for the sync lock or a running worker before giving up.
        /// </summary>
        public static TimeSpan WebhookLockWait => TimeSpan.FromSeconds(30);

        /// <summary>
        /// Gets the window in which an identical webhook delivery event id is ignored.
        /// </summary>
        public static TimeSpan WebhookEventDedupWindow => TimeSpan.FromMinutes(10);

        /// <summary>
        /// Gets how long a pushing work item may stay in progress before its stock rows are treated as abandoned.
        /// </summary>
        public static TimeSpan StaleBatchAge => TimeSpan.FromHours(23);

        /// <summary>
        /// Gets a hidden string. Stand-in: decodes nothing and returns the value as it is.
        /// </summary>
        public static string Sk(string value) => value;

        #endregion

        #region Cache keys

        /// <summary>
        /// Gets the key for the cached Square location names (admin page only).
        /// </summary>
        public static CacheKey LocationsCacheKey => new CacheKey($"{CacheKeyPrefix}.locations") { CacheTime = 10 };

        /// <summary>
        /// Gets the key for the cached Square catalog category names.
        /// </summary>
        public static CacheKey CategoriesCacheKey => new CacheKey($"{CacheKeyPrefix}.categories") { CacheTime = 10 };

        /// <summary>
        /// Gets the key for the cached Square catalog items (the snapshot filtered per location).
        /// </summary>
        public static CacheKey SnapshotCacheKey => new CacheKey($"{CacheKeyPrefix}.snapshot") { CacheTime = 10 };

        /// <summary>
        /// Gets the general cache key prefix for the plugin.
        /// </summary>
        public static string CacheKeyPrefix => "calmerel.pluginmisc.squareposync";

        #endregion

        #region Admin page attributes

        /// <summary>
        /// Gets the prefix of the customer generic attribute keys that hide admin page blocks.
        /// </summary>
        public static string AdminPageAttributePrefix => "FNSquarePOSSync.HideBlock.";

        /// <summary>
        /// Gets the generic attribute key that hides the connection block.
        /// </summary>
        public static string HideConnectionBlock => AdminPageAttributePrefix + "ConnectionBlock";

        /// <summary>
        /// Gets the generic attribute key that hides the rules block.
        /// </summary>
        public static string HideRulesBlock => AdminPageAttributePrefix + "RulesBlock";

        /// <summary>
        /// Gets the generic attribute key that hides the initial sync block.
        /// </summary>
        public static string HideInitialSyncBlock => AdminPageAttributePrefix + "InitialSyncBlock";

        /// <summary>
        /// Gets the generic attribute key that hides the webhook block.
        /// </summary>
        public static string HideWebhookBlock => AdminPageAttributePrefix + "WebhookBlock";

        /// <summary>
        /// Gets the generic attribute key that hides the tasks block.
        /// </summary>
        public static string HideTasksBlock => AdminPageAttributePrefix + "TasksBlock";

        /// <summary>
        /// Gets the generic attribute key that hides the log block.
        /// </summary>
        public static string HideLogBlock => AdminPageAttributePrefix + "LogBlock";

        /// <summary>
        /// Gets the generic attribute key that hides the license block.
        /// </summary>
        public static string HideLicenseBlock => AdminPageAttributePrefix + "LicenseBlock";

        /// <summary>
        /// Gets the generic attribute key that hides the product capability block (product setting tab).
        /// </summary>
        public static string HideProductBlock => AdminPageAttributePrefix + "ProductBlock";

        /// <summary>
        /// Gets the generic attribute key that hides the link search block (product setting tab).
        /// </summary>
        public static string HideLinkSearchBlock => AdminPageAttributePrefix + "LinkSearchBlock";

        /// <summary>
        /// Gets the generic attribute key that hides the log search block (product setting tab).
        /// </summary>
        public static string HideLogSearchBlock => AdminPageAttributePrefix + "LogSearchBlock";

        #endregion

        #region License

        /// <summary>
        /// Gets the length of the trial period in days, counted from the first licence check.
        /// </summary>
        public static int TrialPeriodDays => 30;

        #endregion

        /// <summary>
        /// Represents runtime state keys stored in the plugin settings.
        /// </summary>
        public static class State
        {
            /// <summary>
            /// Gets the key holding the initial sync status (see InitialSyncStatus).
            /// </summary>
            public const string InitialSyncStatus = "InitialSyncStatus";

            /// <summary>
            /// Gets the key holding a value indicating whether the initial sync phase was import or export.
            /// </summary>
            public const string InitialSyncIsExport = "InitialSyncIsExport";

            /// <summary>
            /// Gets the key holding the UTC ticks when the initial sync was started.
            /// </summary>
            public const string InitialSyncStartedUtc = "InitialSyncStartedUtc";

            /// <summary>
            /// Gets the key holding the UTC ticks when the initial sync finished.
            /// </summary>
            public const string InitialSyncFinishedUtc = "InitialSyncFinishedUtc";

            /// <summary>
            /// Gets the key holding the cursor used by the initial sync page loop (catalog list cursor or JSON state).
            /// </summary>
            public const string InitialSyncCursor = "InitialSyncCursor";

            /// <summary>
            /// Gets the key holding the highest nopCommerce product id processed by the initial sync loops.
            /// </summary>
            public const string InitialSyncLastProductId = "InitialSyncLastProductId";

            /// <summary>
            /// Gets the key holding the number of objects processed by the initial sync.
            /// </summary>
            public const string InitialSyncProcessed = "InitialSyncProcessed";

            /// <summary>
            /// Gets the key holding the number of products created during the initial sync.
            /// </summary>
            public const string InitialSyncCreated = "InitialSyncCreated";

            /// <summary>
            /// Gets the key holding the number of links created during the initial sync.
            /// </summary>
            public const string InitialSyncLinked = "InitialSyncLinked";

            /// <summary>
            /// Gets the key holding the number of objects skipped during the initial sync.
            /// </summary>
            public const string InitialSyncSkipped = "InitialSyncSkipped";

            /// <summary>
            /// Gets the key holding the last informational message of the initial sync.
            /// </summary>
            public const string InitialSyncMessage = "InitialSyncMessage";

            /// <summary>
            /// Gets the key holding the number of consecutive failed worker rounds of the initial sync.
            /// </summary>
            public const string InitialSyncRetries = "InitialSyncRetries";

            /// <summary>
            /// Gets the key holding the watermark of the last successful incremental inventory pull.
            /// </summary>
            public const string LastInventoryPullUtc = "LastInventoryPullUtc";

            /// <summary>
            /// Gets the key holding the UTC time of the last inventory poll, shown on the configuration page.
            /// </summary>
            public const string LastInventoryCheckUtc = "LastInventoryCheckUtc";

            /// <summary>
            /// Gets the key holding the watermark of the last successful incremental catalog pull.
            /// </summary>
            public const string LastCatalogPullUtc = "LastCatalogPullUtc";

            /// <summary>
            /// Gets the key holding the UTC time of the last catalog poll, shown on the configuration page.
            /// </summary>
            public const string LastCatalogCheckUtc = "LastCatalogCheckUtc";

            /// <summary>
            /// Gets the state keys in the class.
            /// </summary>
            public static string[] All => new[]
            {
                InitialSyncStatus,
                InitialSyncIsExport,
                InitialSyncStartedUtc,
                InitialSyncFinishedUtc,
                InitialSyncCursor,
                InitialSyncLastProductId,
                InitialSyncProcessed,
                InitialSyncCreated,
                InitialSyncLinked,
                InitialSyncSkipped,
                InitialSyncMessage,
                InitialSyncRetries,
                LastInventoryPullUtc,
                LastInventoryCheckUtc,
                LastCatalogPullUtc,
                LastCatalogCheckUtc
            };
        }
    }
}
