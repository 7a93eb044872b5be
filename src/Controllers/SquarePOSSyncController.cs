/*
 * Serves the admin configuration page of the Square POS sync plugin, where every form button posts
 * to the same "Configure" action name and FormValueRequired picks the handler by the submitted
 * button's name. Each handler works through SquareSyncService, turns its outcome into admin
 * notifications and then rebuilds the page through ConfigurePageAsync, while the log-file and
 * trial actions redirect back to Configure instead. Settings are loaded from SquareSyncService,
 * changed, written one property at a time with ISettingService, and then both settings caches are
 * cleared so the next load sees the new values. License fields are always saved before validation
 * and before the connection fields, so they persist even when the rest of the form is rejected.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;
using MelveVo.Plugin.Misc.SquarePOSSync.Factories;
using MelveVo.Plugin.Misc.SquarePOSSync.Logger;
using MelveVo.Plugin.Misc.SquarePOSSync.Models;
using MelveVo.Plugin.Misc.SquarePOSSync.Services;
using Nop.Core.Caching;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Controllers;

/// <summary>
/// Square POS Sync admin controller.
/// </summary>
public class SquarePOSSyncController : BaseAdminController
{
    #region Fields

    protected readonly ZENDATRALogger _zendatraLogger;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly ISettingService _settingService;
    protected readonly IStaticCacheManager _staticCacheManager;
    protected readonly SquareModelFactory _modelFactory;
    protected readonly SquareSyncService _syncService;
    /// <summary>
    /// Used only for RefreshRegisterAsync after license fields are saved and for the trial-renewal
    /// calls in ExtendTrial.
    /// </summary>
    protected readonly TestDataPlugin _vsn;

    #endregion

    #region Ctor

    public SquarePOSSyncController(
        ZENDATRALogger zendatraLogger,
        ILocalizationService localizationService,
        INotificationService notificationService,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        SquareModelFactory modelFactory,
        SquareSyncService syncService,
        TestDataPlugin vsn)
    {
        _zendatraLogger = zendatraLogger;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _modelFactory = modelFactory;
        _syncService = syncService;
        _vsn = vsn;
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Gets a plugin UI string via the plugin-resource prefix.
    /// </summary>
    /// <param name="key">The locale key without prefix.</param>
    /// <returns>Localized value.</returns>
    protected async Task<string> GetResourceAsync(string key)
        => await _localizationService.GetResourceAsync(SquarePOSSyncDefaults.ResourcePrefix + key);

    /// <summary>
    /// Logs a diagnostic message when the Debug setting is enabled.
    /// </summary>
    /// <param name="message">Message to log.</param>
    protected async Task LogMessageAsync(string message)
    {
        // Settings are reloaded on each call, so a change to showDebugInfo takes effect on the
        // next logged message without restarting anything.
        var settings = await _syncService.LoadSettingsAsync();
        if (settings.showDebugInfo)
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Clears the settings cache so that setting changes take effect immediately.
    /// </summary>
    protected async Task ClearSettingsCacheAsync()
    {
        // Both the setting service cache and the static all-settings dictionary are cleared;
        // leaving either in place could let a following LoadSettingsAsync return the values from
        // before the save.
        await _settingService.ClearCacheAsync();
        await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
    }

    /// <summary>
    /// Saves the license fields (serial number and debug mode) — the plugin's activation flow.
    /// </summary>
    /// <param name="model">Configuration model.</param>
    protected async Task SaveLicenseSettingsAsync(ConfigurationModel model)
    {
        var settings = await _syncService.LoadSettingsAsync();
        settings.showDebugInfo = model.showDebugInfo;
        // A null serial number is stored as an empty string, and surrounding whitespace is removed
        // so a pasted value with spaces compares cleanly.
        settings.SerialNumber = model.SerialNumber?.Trim() ?? string.Empty;

        // Only these two properties are written, so this method can run before validation without
        // touching the connection or sync options.
        await _settingService.SaveSettingAsync(settings, s => s.showDebugInfo);
        await _settingService.SaveSettingAsync(settings, s => s.SerialNumber);
        await ClearSettingsCacheAsync();
        // The register refresh runs only after the caches are cleared, so any settings it loads
        // reflect the serial number and debug flag just saved.
        await _vsn.RefreshRegisterAsync();
    }

    /// <summary>
    /// Saves the connection settings.
    /// </summary>
    /// <param name="model">Configuration model.</param>
    /// <returns>True if the connection settings changed.</returns>
    protected async Task<bool> SaveConnectionSettingsAsync(ConfigurationModel model)
    {
        var settings = await _syncService.LoadSettingsAsync();
        // Enabled is copied unconditionally and does not count as a connection change, so toggling
        // it never clears the Square cache.
        settings.Enabled = model.Enabled;

        var connectionChanged = false;
        if (settings.UseSandbox != model.UseSandbox)
        {
            settings.UseSandbox = model.UseSandbox;
            connectionChanged = true;
        }

        var token = model.AccessToken?.Trim();
        // A blank or whitespace-only token field leaves the stored token untouched, so the form
        // can be resubmitted without re-entering the secret; only a different non-empty token
        // counts as a change.
        if (!string.IsNullOrEmpty(token) && token != settings.AccessToken)
        {
            settings.AccessToken = token;
            connectionChanged = true;
        }

        // Unlike the token, an empty location field is applied, so clearing the box removes the
        // stored location; null on either side is treated as empty, so null versus empty is not a
        // change.
        var locationId = model.LocationId?.Trim() ?? string.Empty;
        if (locationId != (settings.LocationId ?? string.Empty))
        {
            settings.LocationId = locationId;
            connectionChanged = true;
        }

        if (connectionChanged)
        {
            // The cached Square object maps are bound to the previous credentials.
            settings.ConnectedOnUtc = null;
            // Resetting ConnectedOnUtc and the Square cache happens only when sandbox mode, token
            // or location actually differ, e.g. saving the same token again keeps both.
            await _syncService.ClearSquareCacheAsync();
        }

        // Guarantees a non-null token is written even when no token was ever entered.
        settings.AccessToken ??= string.Empty;

        await _settingService.SaveSettingAsync(settings, s => s.Enabled);
        await _settingService.SaveSettingAsync(settings, s => s.UseSandbox);
        await _settingService.SaveSettingAsync(settings, s => s.AccessToken);
        await _settingService.SaveSettingAsync(settings, s => s.LocationId);
        await _settingService.SaveSettingAsync(settings, s => s.ConnectedOnUtc);
        await ClearSettingsCacheAsync();

        // The caller uses this flag to decide whether to test the connection automatically after
        // saving.
        return connectionChanged;
    }

    /// <summary>
    /// Tests the connection and shows the result as notifications.
    /// </summary>
    protected async Task TestConnectionAndNotifyAsync()
    {
        var result = await _syncService.TestConnectionAsync();

        // Error, success and warnings are checked independently, so a single test can show all
        // three kinds of notification at once.
        if (!string.IsNullOrEmpty(result.Error))
            _notificationService.ErrorNotification(result.Error);

        if (!string.IsNullOrEmpty(result.Success))
            _notificationService.SuccessNotification(result.Success);

        foreach (var warning in result.Warnings)
            _notificationService.WarningNotification(warning);
    }

    /// <summary>
    /// Shows the outcome of a sync run as notifications.
    /// </summary>
    /// <param name="result">Sync run result.</param>
    protected async Task NotifyRunResultAsync(SquareRunResult result)
    {
        // A busy result returns early: no errors, rate-limit notice or summary are shown, because
        // no run took place.
        if (result.IsBusy)
        {
            _notificationService.WarningNotification(await GetResourceAsync("Run.Busy"));
            return;
        }

        foreach (var error in result.Errors)
            _notificationService.ErrorNotification(error);

        if (result.RateLimited)
            _notificationService.WarningNotification(await GetResourceAsync("Run.RateLimited"));

        // The Run.Summary resource is formatted with four positional arguments in the order
        // processed, succeeded, failed, skipped.
        var message = string.Format(await GetResourceAsync("Run.Summary"),
            result.Processed, result.Succeeded, result.Failed, result.Skipped);

        // Any failed item or reported error downgrades the summary to a warning; e.g. Processed
        // 10, Succeeded 8, Failed 2 shows the summary as a warning, while Processed 10, Succeeded
        // 10, Failed 0 with no errors shows it as a success.
        if (result.Failed > 0 || result.Errors.Any())
            _notificationService.WarningNotification(message);
        else
            _notificationService.SuccessNotification(message);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Builds and renders the configuration page.
    /// </summary>
    /// <param name="preview">Optional dry-run preview to display.</param>
    /// <returns>View result.</returns>
    protected async Task<IActionResult> ConfigurePageAsync(PreviewModel preview = null)
    {
        // Locale resources are updated on every page render, before the model is prepared, so the
        // page and its notifications can use the plugin's strings.
        await InstallLocaleResources.UpdateAsync();
        // The preview is passed through to the factory only when a preview action supplied one;
        // all other callers render the page without it.
        var model = await _modelFactory.PrepareConfigurationModelAsync(preview);

        await _modelFactory.NotifyAboutLicenceAsync();

        // The view is addressed by its full plugin path rather than resolved by convention from
        // the controller name.
        return View("~/Plugins/Misc.SquarePOSSync/Views/Configure.cshtml", model);
    }

    /// <summary>
    /// GET entry point for the page; all form buttons post back to the same action name and are
    /// told apart by FormValueRequired.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Configure()
    {
        return await ConfigurePageAsync();
    }

    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("save")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Configure(ConfigurationModel model)
    {
        // Persist the license fields first: activation (serial number + debug mode) must be
        // saveable independently of the connection tab.
        await SaveLicenseSettingsAsync(model);

        // Zero days passes this check; only negative retention values are rejected, and by then
        // the license fields are already saved.
        if (model.LogRetentionDays < 0)
            ModelState.AddModelError(string.Empty, await _localizationService.GetResourceAsync(SquarePOSSyncDefaults.ResourcePrefix + "Settings.LogRetentionDays.Invalid"));

        // On validation failure nothing beyond the license fields is saved and no success
        // notification is shown.
        if (!ModelState.IsValid)
            return await ConfigurePageAsync();

        var connectionChanged = await SaveConnectionSettingsAsync(model);

        // Settings are loaded again after SaveConnectionSettingsAsync, so this object already
        // holds the saved connection values that the test condition below reads.
        var settings = await _syncService.LoadSettingsAsync();
        // Each enum id from the form is checked with Enum.IsDefined and falls back to a default
        // when unknown, e.g. a StockSyncModeId that matches no member becomes Disabled, an unknown
        // PriceMasterId becomes NopCommerce and an unknown LogModeId becomes Summary.
        settings.StockSyncMode = Enum.IsDefined(typeof(StockSyncMode), model.StockSyncModeId)
            ? (StockSyncMode)model.StockSyncModeId
            : StockSyncMode.Disabled;
        settings.PriceMaster = Enum.IsDefined(typeof(PriceMaster), model.PriceMasterId)
            ? (PriceMaster)model.PriceMasterId
            : PriceMaster.NopCommerce;
        settings.WarehouseId = model.WarehouseId;
        settings.ExportOnlyPublished = model.ExportOnlyPublished;
        settings.PublishImportedProducts = model.PublishImportedProducts;
        settings.ExportImages = model.ExportImages;
        settings.ImportImages = model.ImportImages;
        settings.ExportCategories = model.ExportCategories;
        settings.ImportCategories = model.ImportCategories;
        settings.LogMode = Enum.IsDefined(typeof(IntegrationLogMode), model.LogModeId)
            ? (IntegrationLogMode)model.LogModeId
            : IntegrationLogMode.Summary;
        settings.LogRetentionDays = model.LogRetentionDays;

        // As with the access token, a blank signature key field keeps the stored key, and the key
        // is written only when a new value was entered.
        if (!string.IsNullOrWhiteSpace(model.WebhookSignatureKey))
        {
            settings.WebhookSignatureKey = model.WebhookSignatureKey.Trim();
            await _settingService.SaveSettingAsync(settings, s => s.WebhookSignatureKey);
        }

        await _settingService.SaveSettingAsync(settings, s => s.StockSyncMode);
        await _settingService.SaveSettingAsync(settings, s => s.PriceMaster);
        await _settingService.SaveSettingAsync(settings, s => s.WarehouseId);
        await _settingService.SaveSettingAsync(settings, s => s.ExportOnlyPublished);
        await _settingService.SaveSettingAsync(settings, s => s.PublishImportedProducts);
        await _settingService.SaveSettingAsync(settings, s => s.ExportImages);
        await _settingService.SaveSettingAsync(settings, s => s.ImportImages);
        await _settingService.SaveSettingAsync(settings, s => s.ExportCategories);
        await _settingService.SaveSettingAsync(settings, s => s.ImportCategories);
        await _settingService.SaveSettingAsync(settings, s => s.LogMode);
        await _settingService.SaveSettingAsync(settings, s => s.LogRetentionDays);
        // Cache clearing follows the last save, so the page rebuilt below reads the saved values.
        await ClearSettingsCacheAsync();

        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync(SquarePOSSyncDefaults.ResourcePrefix + "Settings.Saved"));

        // Verify the credentials right away, but only once a token is configured.
        if (connectionChanged && !string.IsNullOrWhiteSpace(settings.AccessToken) && !string.IsNullOrWhiteSpace(settings.LocationId))
            await TestConnectionAndNotifyAsync();

        return await ConfigurePageAsync();
    }

    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("test-connection")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> TestConnection(ConfigurationModel model)
    {
        // Unlike the Save handler, no validation runs here and only license and connection fields
        // are saved, so the test uses the credentials currently in the form.
        await SaveLicenseSettingsAsync(model);
        await SaveConnectionSettingsAsync(model);
        await TestConnectionAndNotifyAsync();

        return await ConfigurePageAsync();
    }

    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("preview-export")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> PreviewExport()
    {
        // Both preview buttons share PreviewAsync; the flag picks the direction, true for export
        // and false for import.
        return await PreviewAsync(true);
    }

    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("preview-import")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> PreviewImport()
    {
        return await PreviewAsync(false);
    }

    /// <summary>
    /// Shows a dry-run preview of a sync direction on the page.
    /// </summary>
    /// <param name="export">True for the export direction; false for import.</param>
    /// <returns>View result.</returns>
    protected async Task<IActionResult> PreviewAsync(bool export)
    {
        try
        {
            // Any exception from the preview is shown as an error notification, and the page is
            // rendered without a preview instead of failing the request.
            var preview = await _syncService.PreviewAsync(export);
            return await ConfigurePageAsync(preview);
        }
        catch (Exception ex)
        {
            _notificationService.ErrorNotification(ex.Message);
            return await ConfigurePageAsync();
        }
    }

    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("start-export")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> StartExport()
    {
        // Both start buttons share StartInitialSyncAsync, which reports an empty or null error
        // string as a successful start.
        return await StartInitialSyncAsync(true);
    }

    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("start-import")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> StartImport()
    {
        return await StartInitialSyncAsync(false);
    }

    /// <summary>
    /// Starts the initial sync for the chosen direction.
    /// </summary>
    /// <param name="export">True for export; false for import.</param>
    /// <returns>View result.</returns>
    protected async Task<IActionResult> StartInitialSyncAsync(bool export)
    {
        // The service returns an error text rather than throwing; an empty or null value means the
        // initial sync was started.
        var error = await _syncService.StartInitialSyncAsync(export);
        if (string.IsNullOrEmpty(error))
            _notificationService.SuccessNotification(await GetResourceAsync("InitialSync.Started"));
        else
            _notificationService.ErrorNotification(error);

        return await ConfigurePageAsync();
    }

    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("reset-initial")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ResetInitialSync()
    {
        // A false result from the reset is reported as the initial sync still running.
        if (await _syncService.ResetInitialSyncAsync())
            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync(SquarePOSSyncDefaults.ResourcePrefix + "InitialSync.Completed"));
        else
            _notificationService.WarningNotification(await GetResourceAsync("InitialSync.AlreadyRunning"));

        return await ConfigurePageAsync();
    }

    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("export-new")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ExportNewProducts()
    {
        // The service returns the run result, per-item counters and the number of products left to
        // export.
        var (result, counters, left) = await _syncService.ExportNewProductsAsync();

        // Skipped and failed items are added together into the third placeholder, e.g. 3 skipped
        // and 1 failed show as 4.
        var message = string.Format(await GetResourceAsync("ExportNew.Result"),
            counters.Created, counters.Linked, counters.Skipped + counters.Failed, left);

        (message, var success) = await _modelFactory.FormatRunResultAsync(result, message);

        // Even when the factory reports success, a single failed item turns the notification into
        // a warning.
        if (success && counters.Failed == 0)
            _notificationService.SuccessNotification(message);
        else
            _notificationService.WarningNotification(message);

        return await ConfigurePageAsync();
    }

    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("unlink-all")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> UnlinkAll()
    {
        // A null count means the unlink did not run and is reported as busy; zero is still a
        // success with a count of 0.
        var count = await _syncService.UnlinkAllAsync();
        if (count.HasValue)
            _notificationService.SuccessNotification(string.Format(await GetResourceAsync("UnlinkAll.Done"), count.Value));
        else
            _notificationService.WarningNotification(await GetResourceAsync("UnlinkAll.Busy"));

        return await ConfigurePageAsync();
    }

    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("register-webhook")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> RegisterWebhook()
    {
        var error = await _syncService.RegisterWebhookAsync();
        if (string.IsNullOrEmpty(error))
            _notificationService.SuccessNotification(string.Format(await GetResourceAsync("Webhook.Registered"), _syncService.GetWebhookUrl()));
        else
            _notificationService.ErrorNotification(string.Format(await GetResourceAsync("Webhook.Failed"), error));

        return await ConfigurePageAsync();
    }

    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("remove-webhook")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> RemoveWebhook()
    {
        var error = await _syncService.RemoveWebhookAsync();
        if (string.IsNullOrEmpty(error))
            _notificationService.SuccessNotification(await GetResourceAsync("Webhook.Removed"));
        else
            _notificationService.ErrorNotification(error);

        return await ConfigurePageAsync();
    }

    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("sync-now")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> SyncNow()
    {
        // The argument true is passed to RunAsync, and all reporting is delegated to
        // NotifyRunResultAsync.
        var result = await _syncService.RunAsync(true);
        await NotifyRunResultAsync(result);

        return await ConfigurePageAsync();
    }

    #endregion

    #region Log file

    /// <summary>
    /// Deletes the log file.
    /// </summary>
    /// <returns>A redirect to the configuration page.</returns>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ClearLogFile()
    {
        // The logger reports failure as an error string instead of throwing; empty or null means
        // the file was cleared.
        var error = await _zendatraLogger.ClearLogFileAsync();

        if (string.IsNullOrEmpty(error))
            _notificationService.SuccessNotification(await GetResourceAsync("Logging.ClearLogFile.Success"));
        else
            _notificationService.ErrorNotification(string.Format(await GetResourceAsync("Logging.ClearLogFile.Error"), error));

        // Redirecting instead of rendering the view keeps a browser refresh from posting the clear
        // again.
        return RedirectToAction("Configure", "SquarePOSSync", new { area = AreaNames.ADMIN });
    }

    /// <summary>
    /// Downloads the log file
    /// </summary>
    /// <returns>The log file, or a redirect to the configuration page.</returns>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> GetLogFile()
    {
        // A non-null byte array is returned as a download; otherwise the error text tells a plain
        // warning apart from a read failure.
        var (log, error) = await _zendatraLogger.ReadAllBytesAsync();

        if (log != null)
            return File(log, "text/html", _zendatraLogger.GetFileName());

        // No bytes and no error text shows the generic warning; a non-empty error is formatted
        // into the error message.
        if (string.IsNullOrEmpty(error))
            _notificationService.WarningNotification(await GetResourceAsync("Logging.DownloadFile.Warning"));
        else
            _notificationService.ErrorNotification(string.Format(await GetResourceAsync("Logging.DownloadFile.Error"), error));

        return RedirectToAction("Configure", "SquarePOSSync", new { area = AreaNames.ADMIN });
    }

    #endregion

    #region License

    /// <summary>
    /// Extends the trial period.
    /// </summary>
    /// <returns>A redirect to the configuration page.</returns>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ExtendTrial()
    {
        // On failure the debug text is logged only when showDebugInfo is set, and error
        // notifications appear only if errors were recorded, so a failure with neither shows
        // nothing.
        if (!await _vsn.RenewTrialPeriodAsync())
        {
            await LogMessageAsync(_vsn.GetDebug());

            if (_vsn.HasErrors())
                foreach (var error in _vsn.GetErrors())
                    _notificationService.ErrorNotification(error);
        }
        else
            _notificationService.SuccessNotification(await GetResourceAsync("ExtendTrial.Success"));

        // Redirects to Configure on this same controller whether or not the renewal succeeded.
        return RedirectToAction("Configure");
    }

    #endregion

}
