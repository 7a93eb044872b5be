/*
 * Adds this plugin's entries to the admin menu each time the menu is built. HandleEventAsync
 * returns early when there is no root or the current user lacks the configure permission.
 * Otherwise it finds or creates a group node under the root, adds a plugin node to that group and
 * re-sorts the group by title. It then hangs three localized links for sync, links and logs under
 * the plugin node, each built by CreateMenuItemAsync from the shared defaults.
 */
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Menu;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Infrastructure
{
    public class AdminMenuCreatedEventConsumer : IConsumer<AdminMenuCreatedEvent>
    {
        private readonly ILocalizationService _localizationService;
        private readonly IPermissionService _permissionService;

        public AdminMenuCreatedEventConsumer(ILocalizationService localizationService, IPermissionService permissionService)
        {
            _localizationService = localizationService;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Builds one leaf link. The title comes from the resource key ResourcePrefix +
        /// resourceName. The system name joins SystemName, MenuSystemNameSuffix and the given
        /// suffix, so "Sync" yields the plugin name, then the suffix, then "Sync".
        /// </summary>
        private async Task<AdminMenuItem> CreateMenuItemAsync(string resourceName, string url, string systemName)
        {
            return new AdminMenuItem()
            {
                Title = await _localizationService.GetResourceAsync(SquarePOSSyncDefaults.ResourcePrefix + resourceName),
                Url = url,
                Visible = true,
                SystemName = SquarePOSSyncDefaults.SystemName + SquarePOSSyncDefaults.MenuSystemNameSuffix + systemName,
                IconClass = SquarePOSSyncDefaults.PluginIconClass
            };
        }

        public async Task HandleEventAsync(AdminMenuCreatedEvent eventMessage)
        {
            // With no root there is nothing to attach to, and ChildNodes would be dereferenced on
            // null.
            if (eventMessage.RootMenuItem == null)
                return;

            // Without the configure permission, no entries are added, including the group node.
            if (!await _permissionService.AuthorizeAsync(SquarePOSSyncDefaults.ConfigurePermissionProviderPermissionName))
                return;

            var rootNode = eventMessage.RootMenuItem;

            // Matching by system name reuses a group node that already exists under the root
            // instead of adding a second one.
            var companyNode = rootNode.ChildNodes.FirstOrDefault(x => x.SystemName == SquarePOSSyncDefaults.VendorMenuItemSystemName);
            if (companyNode is null)
            {
                companyNode = new AdminMenuItem
                {
                    Visible = true,
                    SystemName = SquarePOSSyncDefaults.VendorMenuItemSystemName,
                    Title = SquarePOSSyncDefaults.VendorMenuItemSystemName,
                    IconClass = SquarePOSSyncDefaults.VendorMenuItemIconClass,
                };
                rootNode.ChildNodes.Add(companyNode);
            }

            // The plugin node has no Url; it only groups the three links below.
            var pluginMenuItem = new AdminMenuItem
            {
                Title = await _localizationService.GetResourceAsync(SquarePOSSyncDefaults.ResourcePrefix + "Plugin.Settings"),
                Visible = true,
                SystemName = SquarePOSSyncDefaults.SystemName,
                IconClass = SquarePOSSyncDefaults.PluginIconClass,
            };
            companyNode.ChildNodes.Add(pluginMenuItem);
            // Assigning a newly sorted list puts the plugin node in title order among its
            // siblings. pluginMenuItem keeps the same object, so the links added next still land
            // in the tree.
            companyNode.ChildNodes = companyNode.ChildNodes.OrderBy(p => p.Title).ToList();

            pluginMenuItem.ChildNodes.Add(await CreateMenuItemAsync("MenuItem.Sync", SquarePOSSyncDefaults.SyncPath, "Sync"));
            pluginMenuItem.ChildNodes.Add(await CreateMenuItemAsync("MenuItem.Links", SquarePOSSyncDefaults.LinksPath, "Links"));
            pluginMenuItem.ChildNodes.Add(await CreateMenuItemAsync("MenuItem.Logs", SquarePOSSyncDefaults.LogsPath, "Logs"));
        }
    }
}
