/*
 * Maps two routes. One is the admin configuration page in the admin area. The other is a webhook
 * endpoint on SquarePOSSyncWebhook with no area set.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Infrastructure
{
    public class RouteProvider : IRouteProvider
    {
        public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
        {
            endpointRouteBuilder.MapControllerRoute(SquarePOSSyncDefaults.ConfigurationRouteName,
                SquarePOSSyncDefaults.ConfigurationPath,
                new { controller = "SquarePOSSync", action = "Configure", area = AreaNames.ADMIN });

            // No admin area is set here, so this route is not placed under the admin area like the
            // configure route.
            endpointRouteBuilder.MapControllerRoute(SquarePOSSyncDefaults.WebhookRouteName,
                 SquarePOSSyncDefaults.WebhookPath,
                 new { controller = "SquarePOSSyncWebhook", action = "Webhook" });
        }

        /// <summary>
        /// Priority 0 sets the order of this provider's registration relative to other route
        /// providers.
        /// </summary>
        public int Priority => 0;
    }
}
