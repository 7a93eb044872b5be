/*
 * Plugin entry point that nopCommerce drives through its lifecycle. Install writes default
 * settings, adds the plugin to the active widgets, creates the sync schedule task and installs
 * locale resources. Update raises the stored release number and re-runs the task and resource
 * setup, which is safe to repeat. Uninstall first tries to delete the remote webhook subscription
 * through SquareHttpClient, then removes local data in turn. As a widget it renders one view
 * component in the admin product details block and hides itself from the widget list.
 */
using FluentMigrator.Runner.Extensions;
using MelveVo.Plugin.Misc.SquarePOSSync.Controllers;
using MelveVo.Plugin.Misc.SquarePOSSync.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;
using Nop.Services;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Mvc.Routing;
using System.Net.Http;
using System.Security.Authentication;
using System.Net.Sockets;
using System.Net.Security;
using System.Collections.Concurrent;
using System.Transactions;
using Nop.Core.Events;
using Nop.Services.Shipping;
using MelveVo.Plugin.Misc.SquarePOSSync.Models;
using MelveVo.Plugin.Misc.SquarePOSSync.Api;

namespace MelveVo.Plugin.Misc.SquarePOSSync
{
    /// <summary>
    /// Implements both IMiscPlugin and IWidgetPlugin, so one instance supplies the configuration
    /// page and the admin product panel.
    /// </summary>
    public class SquarePOSSyncPlugin : BasePlugin, IMiscPlugin, IWidgetPlugin
    {
        protected readonly INopUrlHelper _nopUrlHelper;
        protected readonly IRepository<GenericAttribute> _genericAttributeRepository;
        protected readonly IScheduleTaskService _scheduleTaskService;
        protected readonly ISettingService _settingService;
        /// <summary>
        /// Used only during uninstall, to delete the webhook subscription whose id is stored in
        /// settings.
        /// </summary>
        protected readonly SquareHttpClient _httpClient;
        /// <summary>
        /// Shared widget settings; install and uninstall add or remove this plugin's system name in
        /// ActiveWidgetSystemNames and save the object back.
        /// </summary>
        protected readonly WidgetSettings _widgetSettings;

        public SquarePOSSyncPlugin(
            INopUrlHelper nopUrlHelper,
            IRepository<GenericAttribute> genericAttributeRepository,
            IScheduleTaskService scheduleTaskService,
            ISettingService settingService,
            SquareHttpClient httpClient,
            WidgetSettings widgetSettings)
        {
            _nopUrlHelper = nopUrlHelper;
            _genericAttributeRepository = genericAttributeRepository;
            _scheduleTaskService = scheduleTaskService;
            _settingService = settingService;
            _httpClient = httpClient;
            _widgetSettings = widgetSettings;
        }

        /// <summary>
        /// Builds the task from the name, type and interval tuple in
        /// SquarePOSSyncDefaults.SyncTask. It returns early when a task of that type already
        /// exists, so install and update can both call it without creating a duplicate. StopOnError
        /// false means a failed run does not disable the task.
        /// </summary>
        protected async Task InstallScheduleTaskAsync()
        {
            (string name, string type, int seconds) = SquarePOSSyncDefaults.SyncTask;

            if (await _scheduleTaskService.GetTaskByTypeAsync(type) is not null)
                return;

            await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
            {
                Enabled = true,
                LastEnabledUtc = DateTime.UtcNow,
                Seconds = seconds,
                Name = name,
                Type = type,
                StopOnError = false
            });
        }

        public override string GetConfigurationPageUrl()
        {
            // Resolves the admin configuration page through the named route, so the URL follows
            // that route's registered pattern.
            return _nopUrlHelper.RouteUrl(SquarePOSSyncDefaults.ConfigurationRouteName);
        }

        public Task<IList<string>> GetWidgetZonesAsync()
        {
            return Task.FromResult<IList<string>>(new List<string>
            {
                AdminWidgetZones.ProductDetailsBlock
            });
        }

        /// <summary>
        /// Any zone other than the product details block yields null, so no component is rendered
        /// there.
        /// </summary>
        public Type GetWidgetViewComponent(string widgetZone)
        {
            if (widgetZone == AdminWidgetZones.ProductDetailsBlock)
                return typeof(Components.SquareProductPanelViewComponent);

            return null;
        }

        public override async Task InstallAsync()
        {
            // Saves a complete default settings object: credential, location and webhook fields
            // start empty. Version is set to the current release, so a later UpdateAsync only
            // changes it when the release number grows.
            await _settingService.SaveSettingAsync(new SquarePOSSyncSettings
            {
                Enabled = true,
                UseSandbox = false,
                AccessToken = string.Empty,
                LocationId = string.Empty,
                LocationName = string.Empty,
                LocationCurrency = string.Empty,
                MerchantId = string.Empty,

                StockSyncMode = Domain.StockSyncMode.BothWays,
                PriceMaster = Domain.PriceMaster.NopCommerce,
                WarehouseId = 0,

                ExportOnlyPublished = true,
                PublishImportedProducts = true,
                ExportImages = true,
                ImportImages = true,
                ExportCategories = true,
                ImportCategories = true,

                WebhookSubscriptionId = string.Empty,
                WebhookSignatureKey = string.Empty,
                WebhookNotificationUrl = string.Empty,

                LogMode = Domain.IntegrationLogMode.All,
                LogRetentionDays = 30,

                showDebugInfo = false,
                SerialNumber = string.Empty,
                Version = PluginLog.ReleaseVersion
            });

            // Checked before adding, so a reinstall does not put a second copy of the system name
            // in the list.
            if (!_widgetSettings.ActiveWidgetSystemNames.Contains(SquarePOSSyncDefaults.SystemName))
            {
                _widgetSettings.ActiveWidgetSystemNames.Add(SquarePOSSyncDefaults.SystemName);
                await _settingService.SaveSettingAsync(_widgetSettings);
            }

            await InstallScheduleTaskAsync();
            await Logger.InstallLocaleResources.InstallAsync();

            await base.InstallAsync();
        }

        public override async Task UninstallAsync()
        {
            // Webhook cleanup runs first, while the access token is still stored. Any exception
            // from loading settings or from the remote call is ignored, so a failure here does not
            // stop the local cleanup below.
            try
            {
                SquarePOSSyncSettings settings = await _settingService.LoadSettingAsync<SquarePOSSyncSettings>();

                // Both a subscription id and a non-blank token are required; without either, there
                // is nothing to delete or no credential to send.
                if (!string.IsNullOrEmpty(settings.WebhookSubscriptionId) && !string.IsNullOrWhiteSpace(settings.AccessToken))
                    await _httpClient.DeleteWebhookSubscriptionAsync(settings.WebhookSubscriptionId);
            }
            catch
            {
                // Swallow webhook cleanup errors during uninstall.
            }

            // Removes every generic attribute whose key begins with the admin page prefix,
            // whatever entity it belongs to.
            await _genericAttributeRepository.DeleteAsync(a => a.Key.StartsWith(SquarePOSSyncDefaults.AdminPageAttributePrefix));

            _widgetSettings.ActiveWidgetSystemNames.Remove(SquarePOSSyncDefaults.SystemName);
            await _settingService.SaveSettingAsync(_widgetSettings);

            // Settings are deleted only after the webhook step above has read them.
            await _settingService.DeleteSettingAsync<SquarePOSSyncSettings>();

            // Builds the set of names formed from SettingsKeyPrefix plus each name in State.All.
            // They are lower-cased so the match below ignores case; for example prefix "p." and
            // name "Cursor" give "p.cursor".
            var legacyKeys = SquarePOSSyncDefaults.State.All
                .Select(name => (SquarePOSSyncDefaults.SettingsKeyPrefix + name).ToLowerInvariant())
                .ToHashSet();

            var legacySettings = (await _settingService.GetAllSettingsAsync())
                .Where(setting => legacyKeys.Contains(setting.Name.ToLowerInvariant()))
                .ToList();

            // Skips the delete call when none of those settings exist.
            if (legacySettings.Any())
                await _settingService.DeleteSettingsAsync(legacySettings);

            (_, string type, _) = SquarePOSSyncDefaults.SyncTask;

            // The pattern binds the task only when one with the sync type exists.
            if (await _scheduleTaskService.GetTaskByTypeAsync(type) is { } task)
                await _scheduleTaskService.DeleteTaskAsync(task);

            await Logger.InstallLocaleResources.UnInstallAsync(SquarePOSSyncDefaults.ResourceMask);

            await base.UninstallAsync();
        }

        public override async Task UpdateAsync(string currentVersion, string targetVersion)
        {
            // Version is an integer release number that is only ever raised, never lowered. For
            // example, a stored 5 with release 6 becomes 6, while a stored 7 stays 7.
            var settings = await _settingService.LoadSettingAsync<SquarePOSSyncSettings>();
            if (settings.Version < PluginLog.ReleaseVersion)
            {
                settings.Version = PluginLog.ReleaseVersion;
                // Saves only the Version property, leaving the other settings as they are, then
                // clears the settings cache so later loads see the new value.
                await _settingService.SaveSettingAsync(settings, setting => setting.Version);
                await _settingService.ClearCacheAsync();
            }

            // Runs on every update, so a missing task is recreated and an existing one is left
            // unchanged.
            await InstallScheduleTaskAsync();
            await Logger.InstallLocaleResources.UpdateAsync();
            await base.UpdateAsync(currentVersion, targetVersion);
        }
        #region Properties

        /// <summary>
        /// Gets a value indicating whether to hide this plugin on the widget list page in the admin area
        /// </summary>
        public bool HideInWidgetList => true;

        #endregion
    }
}
