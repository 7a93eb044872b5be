/*
 * Clears the stored webhook subscription so that the store no longer holds one. It loads the
 * plugin settings and blanks the subscription id, signature key and notification URL. It saves
 * each of those three properties, then clears the settings cache so that later loads see the empty
 * values.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using MelveVo.Plugin.Misc.SquarePOSSync.Api;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Seo;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Services;

public partial class SquareSyncService
{
    public async Task ClearWebhookSettingsAsync()
    {
        var settings = await LoadSettingsAsync();
        settings.WebhookSubscriptionId = string.Empty;
        settings.WebhookSignatureKey = string.Empty;
        settings.WebhookNotificationUrl = string.Empty;
        // Each property is saved on its own, so the other settings loaded alongside them are not
        // written back.
        await _settingService.SaveSettingAsync(settings, x => x.WebhookSubscriptionId);
        await _settingService.SaveSettingAsync(settings, x => x.WebhookSignatureKey);
        await _settingService.SaveSettingAsync(settings, x => x.WebhookNotificationUrl);
        await ClearSettingsCacheAsync();
    }
}
