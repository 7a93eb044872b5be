/*
 * Holds the plugin's persisted configuration, which nopCommerce stores as key/value settings
 * through ISettings. It covers connection details for the account, how stock and prices are
 * synchronized, which products, images and categories move in each direction, webhook subscription
 * data, logging options and the installed release number. The plugin's install step writes the
 * defaults.
 */
using System;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Misc.SquarePOSSync
{
    /// <summary>
    /// Represents the plugin settings.
    /// </summary>
    public class SquarePOSSyncSettings : ISettings
    {
        public bool Enabled { get; set; }
        public bool UseSandbox { get; set; }
        public string AccessToken { get; set; }
        public string LocationId { get; set; }
        public string LocationName { get; set; }
        public string LocationCurrency { get; set; }
        public string MerchantId { get; set; }
        /// <summary>
        /// Nullable; install does not set it, so it stays null until a connection time is recorded.
        /// </summary>
        public DateTime? ConnectedOnUtc { get; set; }

        public Domain.StockSyncMode StockSyncMode { get; set; }
        public Domain.PriceMaster PriceMaster { get; set; }
        public int WarehouseId { get; set; }

        public bool ExportOnlyPublished { get; set; }
        public bool PublishImportedProducts { get; set; }
        public bool ExportImages { get; set; }
        public bool ImportImages { get; set; }
        public bool ExportCategories { get; set; }
        public bool ImportCategories { get; set; }

        /// <summary>
        /// Empty after install; uninstall deletes the remote subscription only when this is
        /// non-empty.
        /// </summary>
        public string WebhookSubscriptionId { get; set; }
        public string WebhookSignatureKey { get; set; }
        public string WebhookNotificationUrl { get; set; }

        public Domain.IntegrationLogMode LogMode { get; set; }
        public int LogRetentionDays { get; set; }
        public bool showDebugInfo { get; set; }
        public string SerialNumber { get; set; }
        /// <summary>
        /// Compared with PluginLog.ReleaseVersion during update to decide whether to save the newer
        /// release number.
        /// </summary>
        public int Version { get; set; }
    }
}
