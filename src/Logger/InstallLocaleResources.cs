/*
 * Keeps one table of every locale string the plugin reads, keyed by resource name, and writes it
 * to or deletes it from nopCommerce's localization store through ILocalizationService. Install and
 * update send the same whole table. Keys are either literal or built from AdminPrefix and
 * EnumsPrefix. The indexer-style initializer means a key written twice keeps its last value
 * instead of throwing. Entries with {0} to {3} are composite format strings filled by
 * string.Format, so their placeholder numbers must match the arguments callers pass.
 */
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Logger;

/// <summary>
/// Adds, refreshes and removes the plugin's locale strings.
/// </summary>
public static class InstallLocaleResources
{
    #region Fields

    /// <summary>
    /// Key prefix of the model labels.
    /// </summary>
    private const string AdminPrefix = "Admin.MelveVo.Plugin.Misc.SquarePOSSync.";

    /// <summary>
    /// Key prefix of the enum names.
    /// </summary>
    private const string EnumsPrefix = "Enums.MelveVo.Plugin.Misc.SquarePOSSync.";

    /// <summary>
    /// Every locale string the plugin reads, by the key it is read by.
    /// </summary>
    private static readonly Dictionary<string, string> _resources = new()
    {
        //menu
        ["Plugins.MelveVo.SquarePOSSync.Plugin.Settings"] = "Square POS Sync",
        ["Plugins.MelveVo.SquarePOSSync.MenuItem.Sync"] = "Sync",
        ["Plugins.MelveVo.SquarePOSSync.MenuItem.Links"] = "Synced products",
        ["Plugins.MelveVo.SquarePOSSync.MenuItem.Logs"] = "Logs",

        //configuration page
        ["Plugins.MelveVo.SquarePOSSync.Location.Select"] = "Select a location",
        ["Plugins.MelveVo.SquarePOSSync.Warehouse.Select"] = "Product's own stock",
        ["Plugins.MelveVo.SquarePOSSync.Settings.LogRetentionDays.Invalid"] = "The log retention cannot be negative.",
        ["Plugins.MelveVo.SquarePOSSync.Settings.Saved"] = "The settings have been saved.",
        ["Plugins.MelveVo.SquarePOSSync.Run.Busy"] = "A sync is already running. Try again in a moment.",
        ["Plugins.MelveVo.SquarePOSSync.Run.RateLimited"] = "Square limited the number of requests; the rest follows in the next run.",
        ["Plugins.MelveVo.SquarePOSSync.Run.Summary"] = "Sync finished: {0} processed, {1} succeeded, {2} failed, {3} skipped.",
        ["Plugins.MelveVo.SquarePOSSync.InitialSync.Started"] = "The initial sync has been queued; it runs with the scheduled task.",
        ["Plugins.MelveVo.SquarePOSSync.InitialSync.Completed"] = "The initial sync has been reset.",
        ["Plugins.MelveVo.SquarePOSSync.InitialSync.AlreadyRunning"] = "A sync is already running. Try again in a moment.",
        ["Plugins.MelveVo.SquarePOSSync.ExportNew.Result"] = "New products exported: {0} created, {1} linked, {2} skipped; {3} left.",
        ["Plugins.MelveVo.SquarePOSSync.UnlinkAll.Done"] = "{0} links have been removed.",
        ["Plugins.MelveVo.SquarePOSSync.UnlinkAll.Busy"] = "A sync is running; the links were not removed. Try again in a moment.",
        ["Plugins.MelveVo.SquarePOSSync.Webhook.Registered"] = "The webhook has been registered for {0}.",
        ["Plugins.MelveVo.SquarePOSSync.Webhook.Failed"] = "The webhook could not be registered: {0}",
        ["Plugins.MelveVo.SquarePOSSync.Webhook.Removed"] = "The webhook has been removed.",
        ["Plugins.MelveVo.SquarePOSSync.Logging.ClearLogFile.Success"] = "The log file has been cleared.",
        ["Plugins.MelveVo.SquarePOSSync.Logging.ClearLogFile.Error"] = "The log file could not be cleared: {0}",
        ["Plugins.MelveVo.SquarePOSSync.Logging.DownloadFile.Warning"] = "There is no log file yet.",
        ["Plugins.MelveVo.SquarePOSSync.Logging.DownloadFile.Error"] = "The log file could not be read: {0}",
        ["Plugins.MelveVo.SquarePOSSync.ExtendTrial.Success"] = "The trial period has been extended.",
        ["Plugins.MelveVo.SquarePOSSync.Message.Busy"] = "A sync is already running. Try again in a moment.",
        ["Plugins.MelveVo.SquarePOSSync.Message.RateLimited"] = "Square limited the number of requests; try again later.",

        //licence
        ["Plugins.MelveVo.SquarePOSSync.License.TrialActive"] = "Square POS Sync is not registered; the trial period ends on {0}.",
        ["Plugins.MelveVo.SquarePOSSync.License.TrialExpired"] = "The Square POS Sync trial period ended on {0}. Enter a serial number to keep syncing.",
        ["Plugins.MelveVo.SquarePOSSync.License.Expired"] = "The Square POS Sync licence has expired.",
        ["Plugins.MelveVo.SquarePOSSync.License.NotRegistered"] = "The Square POS Sync licence is not valid ({1}). Check the serial number.",

        //synced products and product panel
        ["Plugins.MelveVo.SquarePOSSync.TargetNotFound"] = "No link found.",
        ["Plugins.MelveVo.SquarePOSSync.StockPushed"] = "Stock sent to Square for {0} links.",
        ["Plugins.MelveVo.SquarePOSSync.StockPulled"] = "Stock read from Square for {0} links.",
        ["Plugins.MelveVo.SquarePOSSync.PricePushed"] = "Price sent to Square for {0} links.",
        ["Plugins.MelveVo.SquarePOSSync.PartialFailure"] = "Not every link could be removed. Try again in a moment.",
        ["Plugins.MelveVo.SquarePOSSync.Unlinked"] = "The links have been removed.",
        ["Plugins.MelveVo.SquarePOSSync.Relinked"] = "{0} links restored, {1} skipped.",
        ["Plugins.MelveVo.SquarePOSSync.ProductPushed"] = "Product exported: {0} created, {1} linked, {2} skipped.",
        ["Plugins.MelveVo.SquarePOSSync.ProductDataSent"] = "The product data has been sent to Square.",

        //log
        ["Plugins.MelveVo.SquarePOSSync.Log.Deleted"] = "The log entry has been deleted.",

        //sync service
        ["Plugins.MelveVo.SquarePOSSync.Square.License.Invalid"] = "The sync is stopped: {0}",
        ["Plugins.MelveVo.SquarePOSSync.Square.Run.NotEnabled"] = "The sync is not enabled.",
        ["Plugins.MelveVo.SquarePOSSync.Square.InitialSync.AlreadyRunning"] = "An initial sync is already queued or running.",
        ["Plugins.MelveVo.SquarePOSSync.Square.Preview.ActionLink"] = "Link",
        ["Plugins.MelveVo.SquarePOSSync.Square.Preview.ActionCreate"] = "Create",
        ["Plugins.MelveVo.SquarePOSSync.Square.Preview.ActionSkip"] = "Skip",
        ["Plugins.MelveVo.SquarePOSSync.Square.Preview.TooManyCombinations"] = "More than {0} attribute combinations.",
        ["Plugins.MelveVo.SquarePOSSync.Square.Preview.NoAttributeValues"] = "The attribute combination has no values.",
        ["Plugins.MelveVo.SquarePOSSync.Square.Preview.Excluded"] = "Unlinked before; it is left alone.",
        ["Plugins.MelveVo.SquarePOSSync.Square.Preview.LinkedToOtherProduct"] = "Already linked to another product.",
        ["Plugins.MelveVo.SquarePOSSync.Square.Preview.SameSkuInNop"] = "SKU {0} is used by {1} nopCommerce products or combinations.",
        ["Plugins.MelveVo.SquarePOSSync.Square.Preview.SameSkuInSquare"] = "SKU {0} is used by {1} Square variations.",
        ["Plugins.MelveVo.SquarePOSSync.Square.Preview.NoVariations"] = "The Square item has no variations.",
        ["Plugins.MelveVo.SquarePOSSync.Square.Preview.VariationNoSku"] = "The Square variation has no SKU.",
        ["Plugins.MelveVo.SquarePOSSync.Plugins.Misc.SquarePOSSync.Sync.TooManyCombinations"] = "Skipped: more than {0} attribute combinations.",
        ["Plugins.MelveVo.SquarePOSSync.Plugins.Misc.SquarePOSSync.Sync.EmptyVariationValues"] = "Skipped: the attribute combination has no values.",
        ["Plugins.MelveVo.SquarePOSSync.Plugins.Misc.SquarePOSSync.Sync.DuplicateUnitSku"] = "Skipped: SKU {0} is used by {1} nopCommerce products or combinations.",
        ["Plugins.MelveVo.SquarePOSSync.Plugins.Misc.SquarePOSSync.Sync.DuplicateSquareSku"] = "Skipped: SKU {0} is used by {1} Square variations.",
        ["Plugins.MelveVo.SquarePOSSync.Plugins.Misc.SquarePOSSync.Sync.VariationAlreadyStaged"] = "Skipped: the Square variation is already linked.",
        ["Plugins.MelveVo.SquarePOSSync.MelveVo.SquarePOSSync.Webhook.Unavailable"] = "Webhooks need the store to be reachable over public HTTPS.",
        ["Plugins.MelveVo.SquarePOSSync.Enums.MelveVo.Plugin.Misc.SquarePOSSync.Domain.SquareLogType.InitialSync"] = "Initial sync",

        //model labels
        [AdminPrefix + "Settings.showDebugInfo"] = "Debug log",
        [AdminPrefix + "Settings.SerialNumber"] = "Serial number",
        [AdminPrefix + "Settings.StoreUrl"] = "Store URL",
        [AdminPrefix + "Fields.Enabled"] = "Enabled",
        [AdminPrefix + "Fields.UseSandbox"] = "Use sandbox",
        [AdminPrefix + "Fields.AccessToken"] = "Access token",
        [AdminPrefix + "Fields.LocationId"] = "Location",
        [AdminPrefix + "Fields.LocationCurrency"] = "Location currency",
        [AdminPrefix + "Fields.MerchantId"] = "Merchant ID",
        [AdminPrefix + "Fields.ConnectedOn"] = "Connected on",
        [AdminPrefix + "Fields.StockSyncMode"] = "Stock sync",
        [AdminPrefix + "Fields.PriceMaster"] = "Prices kept in",
        [AdminPrefix + "Fields.WarehouseId"] = "Warehouse",
        [AdminPrefix + "Fields.ExportOnlyPublished"] = "Export only published products",
        [AdminPrefix + "Fields.PublishImportedProducts"] = "Publish imported products",
        [AdminPrefix + "Fields.ExportImages"] = "Export images",
        [AdminPrefix + "Fields.ImportImages"] = "Import images",
        [AdminPrefix + "Fields.ExportCategories"] = "Export categories",
        [AdminPrefix + "Fields.ImportCategories"] = "Import categories",
        [AdminPrefix + "Fields.WebhookNotificationUrl"] = "Webhook URL",
        [AdminPrefix + "Fields.WebhookSubscriptionId"] = "Webhook subscription ID",
        [AdminPrefix + "Fields.WebhookSignatureKey"] = "Webhook signature key",
        [AdminPrefix + "Fields.LogMode"] = "Log",
        [AdminPrefix + "Fields.LogRetentionDays"] = "Keep log entries (days)",
        [AdminPrefix + "Tasks.LastInventoryCheck"] = "Last stock check",
        [AdminPrefix + "Tasks.LastCatalogCheck"] = "Last catalog check",
        [AdminPrefix + "Link.Product"] = "Product",
        [AdminPrefix + "Link.Sku"] = "SKU",
        [AdminPrefix + "Link.SquareIds"] = "Square item / variation",
        [AdminPrefix + "Link.Active"] = "Active",
        [AdminPrefix + "Link.SyncStock"] = "Sync stock",
        [AdminPrefix + "Link.SyncPrice"] = "Sync price",
        [AdminPrefix + "Link.NopQuantity"] = "Store stock",
        [AdminPrefix + "Link.SquareQuantity"] = "Square stock",
        [AdminPrefix + "Link.SyncedPrice"] = "Synced price",
        [AdminPrefix + "Link.LastStockSync"] = "Last stock sync",
        [AdminPrefix + "Link.LastPriceSync"] = "Last price sync",
        [AdminPrefix + "Link.LastError"] = "Last error",
        [AdminPrefix + "Link.Search.Text"] = "Product name or SKU",
        [AdminPrefix + "Link.Search.Active"] = "Active only",
        [AdminPrefix + "Link.Search.WithErrors"] = "With errors only",
        [AdminPrefix + "Log.LogType"] = "Type",
        [AdminPrefix + "Log.LogLevel"] = "Level",
        [AdminPrefix + "Log.ProductId"] = "Product",
        [AdminPrefix + "Log.Sku"] = "SKU",
        [AdminPrefix + "Log.Message"] = "Message",
        [AdminPrefix + "Log.Details"] = "Details",
        [AdminPrefix + "Log.CreatedOn"] = "Created on",
        [AdminPrefix + "Log.Search.CreatedFrom"] = "Created from",
        [AdminPrefix + "Log.Search.CreatedTo"] = "Created to",
        [AdminPrefix + "Log.Search.LogType"] = "Type",
        [AdminPrefix + "Log.Search.LogLevel"] = "Level",
        [AdminPrefix + "Log.Search.ProductId"] = "Product ID",
        [AdminPrefix + "Log.Search.SearchText"] = "Message or SKU",

        //enums
        [EnumsPrefix + "Domain.InitialSyncStatus.None"] = "Not started",
        [EnumsPrefix + "Domain.InitialSyncStatus.ExportQueued"] = "Export queued",
        [EnumsPrefix + "Domain.InitialSyncStatus.ImportQueued"] = "Import queued",
        [EnumsPrefix + "Domain.InitialSyncStatus.Running"] = "Running",
        [EnumsPrefix + "Domain.InitialSyncStatus.Retrying"] = "Retrying",
        [EnumsPrefix + "Domain.InitialSyncStatus.Done"] = "Done",
        [EnumsPrefix + "Domain.InitialSyncStatus.Failed"] = "Failed",
        [EnumsPrefix + "Domain.IntegrationLogMode.All"] = "All entries",
        [EnumsPrefix + "Domain.IntegrationLogMode.WarningsAndErrors"] = "Warnings and errors",
        [EnumsPrefix + "Domain.IntegrationLogMode.ErrorsOnly"] = "Errors only",
        [EnumsPrefix + "Domain.IntegrationLogMode.Summary"] = "Summary",
        [EnumsPrefix + "Domain.PriceMaster.NopCommerce"] = "nopCommerce",
        [EnumsPrefix + "Domain.PriceMaster.Square"] = "Square",
        [EnumsPrefix + "Domain.PriceMaster.None"] = "None (prices are not synced)",
        [EnumsPrefix + "Domain.SquareLogLevel.Success"] = "Success",
        [EnumsPrefix + "Domain.SquareLogLevel.Information"] = "Information",
        [EnumsPrefix + "Domain.SquareLogLevel.Warning"] = "Warning",
        [EnumsPrefix + "Domain.SquareLogLevel.Error"] = "Error",
        [EnumsPrefix + "Domain.SquareLogType.Connection"] = "Connection",
        [EnumsPrefix + "Domain.SquareLogType.InitialSync"] = "Initial sync",
        [EnumsPrefix + "Domain.SquareLogType.Stock"] = "Stock",
        [EnumsPrefix + "Domain.SquareLogType.Price"] = "Price",
        [EnumsPrefix + "Domain.SquareLogType.Webhook"] = "Webhook",
        [EnumsPrefix + "Domain.SquareLogType.Maintenance"] = "Maintenance",
        [EnumsPrefix + "Domain.SquareLogType.Warning"] = "Warning",
        [EnumsPrefix + "Domain.SquareLogType.ProductSynchronization"] = "Product sync",
        [EnumsPrefix + "Domain.SquareLogType.Sync"] = "Sync",
        [EnumsPrefix + "Domain.StockSyncMode.Disabled"] = "Disabled",
        [EnumsPrefix + "Domain.StockSyncMode.BothWays"] = "Both ways",
        [EnumsPrefix + "Domain.StockSyncMode.NopToSquare"] = "nopCommerce to Square",
        [EnumsPrefix + "Domain.StockSyncMode.SquareToNop"] = "Square to nopCommerce"
    };

    #endregion

    #region Methods

    /// <summary>
    /// Adds the plugin's locale strings.
    /// </summary>
    public static async Task InstallAsync()
    {
        // Passes the complete dictionary in one call rather than one call per key, so every label,
        // message and enum name is written together. EngineContext.Current is the engine's static
        // service locator. The class is static and cannot take ILocalizationService through a
        // constructor, so the service is resolved here, at call time. That means the engine's
        // service container must already be built when this method runs, or the Resolve call has
        // nothing to return.
        await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(_resources);
    }

    /// <summary>
    /// Adds the missing locale strings and refreshes the changed ones; the unchanged ones are not written.
    /// </summary>
    public static async Task UpdateAsync()
    {
        // Makes the same call with the same dictionary as InstallAsync. A string added to
        // _resources, or a text changed there, therefore reaches an existing installation through
        // this method as well. This method deletes nothing. A key that is renamed or dropped from
        // the table keeps its old resource in the store until UnInstallAsync removes it by prefix.
        await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(_resources);
    }

    /// <summary>
    /// Deletes the plugin's locale strings.
    /// </summary>
    /// <param name="resourceMask">Mask of the plugin's keys; {0} stands for the rest of a key.</param>
    public static async Task UnInstallAsync(string resourceMask)
    {
        // The service is resolved once and reused for the three prefix deletions below. They run
        // one after another, each awaited before the next starts, so a failure in one leaves the
        // later prefixes undeleted.
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();

        // Builds the first prefix from the caller's mask: string.Format puts an empty string where
        // {0} stands, and Trim('#') strips any '#' from both ends. For example, a mask of
        // Plugins.Sample.{0} becomes Plugins.Sample., and every resource whose name starts with it
        // is deleted. The menu, message and sync-service keys in _resources start with neither
        // AdminPrefix nor EnumsPrefix, so they are removed only when this prefix covers them. A
        // mask that uses {1} or higher makes string.Format throw FormatException, because only one
        // argument is supplied.
        await localizationService.DeleteLocaleResourcesAsync(string.Format(resourceMask, string.Empty).Trim('#'));
        // Removes every model label by prefix. AdminPrefix ends with a dot, so only names under
        // that exact segment match. A name that merely continues the same letters, such as one
        // with SquarePOSSyncExtra in place of SquarePOSSync, is left in place.
        await localizationService.DeleteLocaleResourcesAsync(AdminPrefix);
        // Removes every enum display name the same way. The entry for SquareLogType.InitialSync
        // that sits under Plugins.MelveVo.SquarePOSSync does not begin with EnumsPrefix. It
        // therefore depends on the mask-derived prefix above for removal.
        await localizationService.DeleteLocaleResourcesAsync(EnumsPrefix);
    }

    #endregion
}
