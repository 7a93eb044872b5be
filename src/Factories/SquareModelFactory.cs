/*
 * Builds the view models for the Square POS sync admin pages: the plugin configuration page, the
 * list of product links, and the per-product panel. It also turns a sync run result into a message
 * for the user. Each Prepare method first loads the plugin settings through the sync service, then
 * fills a model from the settings, the stored link and state records, store services and
 * per-customer attributes. Stored UTC times are converted to the current user's time zone by a
 * shared helper before they are shown.
 */
using MelveVo.Plugin.Misc.SquarePOSSync.Api;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;
using MelveVo.Plugin.Misc.SquarePOSSync.Models;
using MelveVo.Plugin.Misc.SquarePOSSync.Services;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Tax;
using Nop.Services;
using Nop.Services.Common;
using Nop.Services.Catalog;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.ScheduleTasks;
using Nop.Services.Shipping;
using System.Globalization;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Factories;

/// <summary>
/// Represents the Square POS sync model factory
/// </summary>
public class SquareModelFactory
{
    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly IProductAttributeService _productAttributeService;
    protected readonly IProductService _productService;
    protected readonly IScheduleTaskService _scheduleTaskService;
    protected readonly ISquarePOSSyncStateService _stateService;
    protected readonly IWarehouseService _warehouseService;
    protected readonly IWorkContext _workContext;
    protected readonly SquareCatalogBuilder _catalogBuilder;
    protected readonly SquareLinkService _linkService;
    protected readonly SquareLogService _logService;
    protected readonly SquareSyncService _syncService;
    protected readonly TaxSettings _taxSettings;
    /// <summary>
    /// Source of the licence status, store URL, trial end date and licence warning text shown on
    /// the configuration page and product panel.
    /// </summary>
    protected readonly TestDataPlugin _vsn;

    #region Ctor

    public SquareModelFactory(IDateTimeHelper dateTimeHelper,
        IGenericAttributeService genericAttributeService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IProductAttributeService productAttributeService,
        IProductService productService,
        IScheduleTaskService scheduleTaskService,
        ISquarePOSSyncStateService stateService,
        IWarehouseService warehouseService,
        IWorkContext workContext,
        SquareCatalogBuilder catalogBuilder,
        SquareLinkService linkService,
        SquareLogService logService,
        SquareSyncService syncService,
        TaxSettings taxSettings,
        TestDataPlugin vsn)
    {
        _dateTimeHelper = dateTimeHelper;
        _genericAttributeService = genericAttributeService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _scheduleTaskService = scheduleTaskService;
        _stateService = stateService;
        _warehouseService = warehouseService;
        _workContext = workContext;
        _catalogBuilder = catalogBuilder;
        _linkService = linkService;
        _logService = logService;
        _syncService = syncService;
        _taxSettings = taxSettings;
        _vsn = vsn;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Converts a stored UTC time to the current user's time zone, and passes null through
    /// unchanged. SpecifyKind marks the value as UTC first, so a value read back with an
    /// unspecified kind is not treated as local time.
    /// </summary>
    protected async Task<DateTime?> ToUserTimeAsync(DateTime? value)
    {
        return value == null ? null : await _dateTimeHelper.ConvertToUserTimeAsync(DateTime.SpecifyKind(value.Value, DateTimeKind.Utc), DateTimeKind.Utc);
    }

    /// <summary>
    /// Builds select list items from the extension's enum listing but copies only the text and the
    /// value. Any selected flag on the source items is therefore dropped, so the argument here
    /// serves mainly to fix the enum type.
    /// </summary>
    protected static async Task<IList<SelectListItem>> ToSelectListAsync<TEnum>(TEnum value) where TEnum : struct
    {
        return (await value.ToSelectListAsync(false))
            .Select(item => new SelectListItem(item.Text, item.Value)).ToList();
    }

    #endregion

    #region Methods

    /// <returns>The localized licensing warning, when the plugin is not licensed</returns>
    public virtual async Task<string> GetLicenseWarningAsync()
    {
        return await _vsn.GetMessageAboutLicenceAsync();
    }

    public virtual async Task NotifyAboutLicenceAsync()
    {
        // An empty or null warning means there is nothing to report, so no notification is raised
        // in that case.
        var warning = await GetLicenseWarningAsync();
        if (!string.IsNullOrEmpty(warning))
            _notificationService.ErrorNotification(warning);
    }

    /// <summary>
    /// Combines settings, initial sync progress, link counts, cached Square locations, warehouses,
    /// the scheduled task and per-user block visibility into one configuration model. When a
    /// preview is passed in, it is attached unchanged so the page can show it next to the settings.
    /// </summary>
    public virtual async Task<ConfigurationModel> PrepareConfigurationModelAsync(PreviewModel preview = null)
    {
        var settings = await _syncService.LoadSettingsAsync();
        var initialSync = await _syncService.LoadInitialSyncStateAsync();
        var customer = await _workContext.GetCurrentCustomerAsync();
        var storeCurrency = await _syncService.GetStoreCurrencyCodeAsync();

        // CurrencyMatches is false whenever the location currency is empty. Otherwise the
        // comparison ignores case, so "usd" and "USD" count as matching. IsConnected is true only
        // when the sync service reports no connection error. WebhookRegistered needs both a
        // subscription id and a signature key. The webhook URL falls back to the sync service's
        // URL when no URL is saved.
        var model = new ConfigurationModel
        {
            showDebugInfo = settings.showDebugInfo,
            SerialNumber = settings.SerialNumber,
            LicenseStatus = await _vsn.GetLicenseStatusAsync(),
            StoreUrl = await _vsn.GetStoreUrlAsync(),
            TrialPeriodEnd = _vsn.GetTrialPeriodEnd(),
            Enabled = settings.Enabled,
            UseSandbox = settings.UseSandbox,
            HasAccessToken = !string.IsNullOrWhiteSpace(settings.AccessToken),
            LocationId = settings.LocationId,
            LocationName = settings.LocationName,
            LocationCurrency = settings.LocationCurrency,
            StoreCurrency = storeCurrency,
            CurrencyMatches = !string.IsNullOrEmpty(settings.LocationCurrency)
                && string.Equals(settings.LocationCurrency, storeCurrency, StringComparison.InvariantCultureIgnoreCase),
            MerchantId = settings.MerchantId,
            ConnectedOn = await ToUserTimeAsync(settings.ConnectedOnUtc),
            IsConnected = await _syncService.GetConnectionErrorAsync(settings) == null,
            PricesIncludeTax = _taxSettings.PricesIncludeTax,
            StockSyncModeId = (int)settings.StockSyncMode,
            PriceMasterId = (int)settings.PriceMaster,
            WarehouseId = settings.WarehouseId,
            ExportOnlyPublished = settings.ExportOnlyPublished,
            PublishImportedProducts = settings.PublishImportedProducts,
            ExportImages = settings.ExportImages,
            ImportImages = settings.ImportImages,
            ExportCategories = settings.ExportCategories,
            ImportCategories = settings.ImportCategories,
            InitialSyncStatusId = (int)initialSync.InitialSyncStatus,
            InitialSyncStatus = await _localizationService.GetLocalizedEnumAsync(initialSync.InitialSyncStatus),
            InitialSyncIsExport = initialSync.InitialSyncIsExport,
            InitialSyncStarted = await ToUserTimeAsync(initialSync.InitialSyncStartedUtc),
            InitialSyncFinished = await ToUserTimeAsync(initialSync.InitialSyncFinishedUtc),
            InitialSyncProcessed = initialSync.InitialSyncProcessed,
            InitialSyncCreated = initialSync.InitialSyncCreated,
            InitialSyncLinked = initialSync.InitialSyncLinked,
            InitialSyncSkipped = initialSync.InitialSyncSkipped,
            InitialSyncMessage = initialSync.InitialSyncMessage,
            LinkCount = await _linkService.CountLinksAsync(false),
            ActiveLinkCount = await _linkService.CountLinksAsync(activeOnly: true),
            Preview = preview,
            WebhookNotificationUrl = string.IsNullOrEmpty(settings.WebhookNotificationUrl) ? _syncService.GetWebhookUrl() : settings.WebhookNotificationUrl,
            WebhookSubscriptionId = settings.WebhookSubscriptionId,
            HasWebhookSignatureKey = !string.IsNullOrEmpty(settings.WebhookSignatureKey),
            WebhookRegistered = !string.IsNullOrEmpty(settings.WebhookSubscriptionId) && !string.IsNullOrEmpty(settings.WebhookSignatureKey),
            IsPublicHttpsStore = _syncService.IsPublicHttpsStore(),
            LastInventoryCheck = await ToUserTimeAsync(await _stateService.GetAsync<DateTime?>(SquarePOSSyncDefaults.State.LastInventoryCheckUtc)),
            LastCatalogCheck = await ToUserTimeAsync(await _stateService.GetAsync<DateTime?>(SquarePOSSyncDefaults.State.LastCatalogCheckUtc)),
            LogModeId = (int)settings.LogMode,
            LogRetentionDays = settings.LogRetentionDays
        };

        // The placeholder entry goes first and has an empty value, so leaving it selected submits
        // no location.
        model.AvailableLocations.Add(new SelectListItem(await _localizationService.GetResourceAsync(SquarePOSSyncDefaults.ResourcePrefix + "Location.Select"), string.Empty));

        //available locations loaded from the Square account
        var locations = await _syncService.GetCachedLocationsAsync();
        foreach (var location in locations)
        {
            // Entry text has the form "Name (USD) [id]". The entry whose id equals the saved
            // location id is preselected.
            model.AvailableLocations.Add(new SelectListItem($"{location.Name} ({location.Currency}) [{location.Id}]", location.Id, location.Id == settings.LocationId));
        }

        //keep the configured location selectable also when the list could not be loaded
        if (!string.IsNullOrEmpty(settings.LocationId) && locations.All(location => location.Id != settings.LocationId))
        {
            model.AvailableLocations.Add(new SelectListItem(
                $"{(string.IsNullOrEmpty(settings.LocationName) ? settings.LocationId : settings.LocationName)} ({settings.LocationCurrency}) [{settings.LocationId}]",
                settings.LocationId,
                true));
        }

        // The argument values only choose which enum each list is built from.
        model.AvailableStockSyncModes = await ToSelectListAsync(StockSyncMode.BothWays);
        model.AvailablePriceMasters = await ToSelectListAsync(PriceMaster.NopCommerce);
        model.AvailableLogModes = await ToSelectListAsync(IntegrationLogMode.All);

        var warehouses = await _warehouseService.GetAllWarehousesAsync();
        // When no warehouses exist the list stays empty, with no placeholder. When warehouses do
        // exist, a placeholder with value "0" comes first, followed by one entry per warehouse
        // keyed by its invariant-formatted id.
        if (warehouses.Any())
        {
            model.AvailableWarehouses.Add(new SelectListItem(await _localizationService.GetResourceAsync(SquarePOSSyncDefaults.ResourcePrefix + "Warehouse.Select"), "0"));
            foreach (var warehouse in warehouses)
            {
                model.AvailableWarehouses.Add(new SelectListItem(warehouse.Name, warehouse.Id.ToString(CultureInfo.InvariantCulture)));
            }
        }

        // The default name and interval from the plugin defaults fill in when no task of that type
        // is registered, and Exists is then false. IntervalMinutes uses integer division, so 3600
        // seconds shows as 60 and 90 seconds shows as 1.
        var (taskName, taskType, taskSeconds) = SquarePOSSyncDefaults.SyncTask;
        var scheduleTask = await _scheduleTaskService.GetTaskByTypeAsync(taskType);
        model.ScheduleTasks.Add(new ScheduleTaskInfoModel
        {
            Name = scheduleTask?.Name ?? taskName,
            Exists = scheduleTask != null,
            Enabled = scheduleTask?.Enabled ?? false,
            IntervalMinutes = (scheduleTask?.Seconds ?? taskSeconds) / 60,
            LastStart = await ToUserTimeAsync(scheduleTask?.LastStartUtc),
            LastSuccess = await ToUserTimeAsync(scheduleTask?.LastSuccessUtc)
        });

        // The visibility flags are stored per admin customer, so each user keeps their own
        // collapsed blocks. A missing attribute reads as false.
        model.HideConnectionBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, SquarePOSSyncDefaults.HideConnectionBlock);
        model.HideRulesBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, SquarePOSSyncDefaults.HideRulesBlock);
        model.HideInitialSyncBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, SquarePOSSyncDefaults.HideInitialSyncBlock);
        model.HideWebhookBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, SquarePOSSyncDefaults.HideWebhookBlock);
        model.HideTasksBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, SquarePOSSyncDefaults.HideTasksBlock);
        model.HideLicenseBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, SquarePOSSyncDefaults.HideLicenseBlock);

        return model;
    }

    /// <summary>
    /// Turns link records into display rows. Products and pending stock change counts are each
    /// loaded in one batch and looked up by id. Combinations are loaded one link at a time.
    /// </summary>
    public virtual async Task<IList<LinkModel>> PrepareLinkModelsAsync(IList<SquareLink> links)
    {
        var settings = await _syncService.LoadSettingsAsync();
        // Product ids are made distinct because several links can point to the same product, for
        // example one per combination.
        var products = (await _productService.GetProductsByIdsAsync(links.Select(link => link.ProductId).Distinct().ToArray()))
            .ToDictionary(product => product.Id);
        var pending = await _linkService.CountStockChangesByLinksAsync(links.Select(link => link.Id).ToList());

        var models = new List<LinkModel>();
        foreach (var link in links)
        {
            // A product that no longer exists leaves product null, and the row then shows "#"
            // followed by the product id.
            products.TryGetValue(link.ProductId, out var product);

            string combinationName = null;
            // A combination id of zero means the link covers the product itself, so no combination
            // name is set. A combination that cannot be found is shown as "#" followed by its id.
            if (link.CombinationId > 0)
            {
                var combination = await _productAttributeService.GetProductAttributeCombinationByIdAsync(link.CombinationId);
                combinationName = combination == null
                    ? $"#{link.CombinationId}"
                    : await _catalogBuilder.GetVariationNameAsync(combination);
            }

            // A link with no pending stock changes has no entry in the counts, so it shows zero. A
            // synced price of 12.5 with currency "USD" shows as "12.50 USD". With no currency,
            // Trim drops the trailing space and the result is "12.50".
            models.Add(new LinkModel
            {
                Id = link.Id,
                ProductId = link.ProductId,
                ProductName = product?.Name ?? $"#{link.ProductId}",
                CombinationId = link.CombinationId,
                CombinationName = combinationName,
                Sku = link.Sku,
                SquareItemId = link.SquareItemId,
                SquareVariationId = link.SquareVariationId,
                Active = link.Active,
                SyncStock = link.SyncStock,
                SyncPrice = link.SyncPrice,
                NopQuantity = link.LastNopQuantity,
                SquareQuantity = link.LastSquareQuantity,
                PendingChanges = pending.TryGetValue(link.Id, out var count) ? count : 0,
                SyncedPrice = link.SyncedPrice.HasValue
                    ? $"{link.SyncedPrice.Value.ToString("0.00", CultureInfo.InvariantCulture)} {settings.LocationCurrency}".Trim()
                    : null,
                PriceDirty = link.PriceDirty,
                LastStockSync = await ToUserTimeAsync(link.LastStockSyncUtc),
                LastPriceSync = await ToUserTimeAsync(link.LastPriceSyncUtc),
                LastError = link.LastError
            });
        }

        return models;
    }

    /// <summary>
    /// Builds the Square panel for one product's edit page. It reports the connection state, the
    /// log count, the licence warning and the existing links, works out whether any unit still
    /// lacks a link, and sets a reason when the product cannot be synced.
    /// </summary>
    public virtual async Task<ProductPanelModel> PrepareProductPanelModelAsync(Product product)
    {
        var settings = await _syncService.LoadSettingsAsync();
        var links = await _linkService.GetLinksByProductAsync(product.Id);
        var connectionError = await _syncService.GetConnectionErrorAsync(settings);

        var model = new ProductPanelModel
        {
            ProductId = product.Id,
            IsConnected = connectionError == null,
            NotConfiguredMessage = connectionError,
            LogCount = await _logService.CountByProductAsync(product.Id),
            LicenseWarning = await GetLicenseWarningAsync(),
            Links = await PrepareLinkModelsAsync(links)
        };

        var combinations = await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id);
        // Each combination is a unit that can be linked. A product with no combinations counts as
        // the single unit 0. For example, with combinations 5 and 7 and only a link for 5,
        // combination 7 is unlinked and the result is true.
        var hasUnlinkedUnits = (combinations.Any() ? combinations.Select(combination => combination.Id) : new List<int> { 0 })
            .Any(id => links.All(link => link.CombinationId != id));
        model.HasUnlinkedUnits = hasUnlinkedUnits;

        // Only the first matching reason is set, in this order: product type, then unpublished
        // while the publish-only setting is on, then every existing link inactive with no unit
        // left unlinked. The links.Any() guard is needed because All is true for an empty list.
        if (product.ProductType != ProductType.SimpleProduct)
            model.IneligibilityReason = "The product is not a grouped product";
        else if (settings.ExportOnlyPublished && !product.Published)
            model.IneligibilityReason = "The product is not published and the publishing mode is enabled";
        else if (!hasUnlinkedUnits && links.Any() && links.All(link => !link.Active))
            model.IneligibilityReason = "The product does not have an active link";

        return model;
    }

    /// <param name="result">The result of a method returning a structured result</param>
    /// <param name="message">The initial message displayed on success</param>
    /// <returns>A tuple with the message and a value indicating whether the operation succeeded in full</returns>
    public virtual async Task<(string message, bool success)> FormatRunResultAsync(SquareRunResult result, string message)
    {
        // A busy result returns only the busy text, as a failure, and ignores the message passed
        // in.
        if (result.IsBusy)
            return (await _localizationService.GetResourceAsync(SquarePOSSyncDefaults.ResourcePrefix + "Message.Busy"), false);

        // Each error is appended on its own line after the initial message.
        if (result.Errors.Any())
            message += Environment.NewLine + string.Join(Environment.NewLine, result.Errors);

        // A rate limit adds a notice but does not on its own make the result a failure.
        if (result.RateLimited)
            message += Environment.NewLine + await _localizationService.GetResourceAsync(SquarePOSSyncDefaults.ResourcePrefix + "Message.RateLimited");

        // Trim removes the leading line break when the initial message is empty. Success requires
        // both zero failed items and no errors.
        return (message.Trim(), result.Failed == 0 && !result.Errors.Any());
    }
    #endregion
}
