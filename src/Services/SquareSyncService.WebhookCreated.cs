/*
 * Decides whether a webhook subscription request created a subscription. The response must report
 * success and also carry a non-empty subscription id; a null Data or Subscription counts as not
 * created.
 */
using MelveVo.Plugin.Misc.SquarePOSSync.Api;
using MelveVo.Plugin.Misc.SquarePOSSync.Data;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Services.Catalog;
using Nop.Services.Media;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Services
{
    public partial class SquareSyncService
    {
        internal static bool IsWebhookCreated(SquareResponse<WebhookSubscriptionResponse> created) => created.IsSuccess && !string.IsNullOrEmpty(created.Data?.Subscription?.Id);
    }
}
