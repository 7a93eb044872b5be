/*
 * A view model for the plugin's admin configuration page. It carries the Square connection
 * settings, product sync rules, initial-sync progress, webhook details, schedule tasks, logging
 * options and flags that hide page blocks. Most editable fields take their labels from
 * NopResourceDisplayName resource keys. Each numeric or string selection field is paired with an
 * Available list of SelectListItem options that supplies its choices. Apart from the constructor,
 * the model holds no logic; values such as CurrencyMatches or IsConnected arrive already computed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Models;

/// <summary>
/// Represents a configuration model
/// </summary>
public record ConfigurationModel : BaseNopModel
{
    #region Ctor

    /// <summary>
    /// Every option list and ScheduleTasks start as empty lists rather than null, so a newly built
    /// model can be enumerated before any code fills it.
    /// </summary>
    public ConfigurationModel()
    {
        AvailableLocations = new List<SelectListItem>();
        AvailableStockSyncModes = new List<SelectListItem>();
        AvailablePriceMasters = new List<SelectListItem>();
        AvailableWarehouses = new List<SelectListItem>();
        AvailableLogModes = new List<SelectListItem>();
        ScheduleTasks = new List<ScheduleTaskInfoModel>();
    }

    #endregion

    #region Properties

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Settings.showDebugInfo")]
    public bool showDebugInfo { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Settings.SerialNumber")]
    public string SerialNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Settings.StoreUrl")]
    public string StoreUrl { get; set; }

    public LicenseStatus LicenseStatus { get; set; }

    public string TrialPeriodEnd { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Fields.Enabled")]
    public bool Enabled { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Fields.UseSandbox")]
    public bool UseSandbox { get; set; }

    /// <summary>
    /// DataType.Password makes ASP.NET Core editors render a masked input, and NoTrim stops
    /// nopCommerce model binding from trimming the string, so leading or trailing characters in the
    /// token survive.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Fields.AccessToken")]
    [DataType(DataType.Password)]
    [NoTrim]
    public string AccessToken { get; set; }

    /// <summary>
    /// True if the store has a stored access token.
    /// </summary>
    public bool HasAccessToken { get; set; }

    /// <summary>
    /// Holds the selected location identifier, whose value matches the Value of one entry in
    /// AvailableLocations; LocationName and LocationCurrency below describe that location.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Fields.LocationId")]
    public string LocationId { get; set; }

    public IList<SelectListItem> AvailableLocations { get; set; }

    public string LocationName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Fields.LocationCurrency")]
    public string LocationCurrency { get; set; }

    /// <summary>
    /// StoreCurrency and LocationCurrency are shown side by side, and CurrencyMatches carries the
    /// result of comparing them; the model stores that result as given and never derives it.
    /// </summary>
    public string StoreCurrency { get; set; }

    public bool CurrencyMatches { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Fields.MerchantId")]
    public string MerchantId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Fields.ConnectedOn")]
    public DateTime? ConnectedOn { get; set; }

    public bool IsConnected { get; set; }

    public bool PricesIncludeTax { get; set; }

    /// <summary>
    /// The chosen value binds as an int, while SelectListItem.Value is a string, so each option's
    /// Value must be the text of an integer for the selection to bind back; PriceMasterId,
    /// WarehouseId and LogModeId follow the same rule.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Fields.StockSyncMode")]
    public int StockSyncModeId { get; set; }

    public IList<SelectListItem> AvailableStockSyncModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Fields.PriceMaster")]
    public int PriceMasterId { get; set; }

    public IList<SelectListItem> AvailablePriceMasters { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Fields.WarehouseId")]
    public int WarehouseId { get; set; }

    public IList<SelectListItem> AvailableWarehouses { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Fields.ExportOnlyPublished")]
    public bool ExportOnlyPublished { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Fields.PublishImportedProducts")]
    public bool PublishImportedProducts { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Fields.ExportImages")]
    public bool ExportImages { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Fields.ImportImages")]
    public bool ImportImages { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Fields.ExportCategories")]
    public bool ExportCategories { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Fields.ImportCategories")]
    public bool ImportCategories { get; set; }

    /// <summary>
    /// InitialSyncStatusId is the numeric status and InitialSyncStatus its display text, and both
    /// are kept so the page can branch on the number and show the text.
    /// </summary>
    public int InitialSyncStatusId { get; set; }

    public string InitialSyncStatus { get; set; }

    public bool InitialSyncIsExport { get; set; }

    public DateTime? InitialSyncStarted { get; set; }

    public DateTime? InitialSyncFinished { get; set; }

    /// <summary>
    /// Processed, Created, Linked and Skipped are separate counters; nothing here enforces that
    /// Created plus Linked plus Skipped equals Processed.
    /// </summary>
    public int InitialSyncProcessed { get; set; }

    public int InitialSyncCreated { get; set; }

    public int InitialSyncLinked { get; set; }

    public int InitialSyncSkipped { get; set; }

    public string InitialSyncMessage { get; set; }

    /// <summary>
    /// ActiveLinkCount and LinkCount are independent numbers, and the model does not check that the
    /// active count stays within the total.
    /// </summary>
    public int ActiveLinkCount { get; set; }

    public int LinkCount { get; set; }

    public PreviewModel Preview { get; set; }

    /// <summary>
    /// URL for receiving Square POS notifications.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Fields.WebhookNotificationUrl")]
    public string WebhookNotificationUrl { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Fields.WebhookSubscriptionId")]
    public string WebhookSubscriptionId { get; set; }

    /// <summary>
    /// The signature key uses the same masked, untrimmed handling as the access token;
    /// HasWebhookSignatureKey lets the page report a stored key separately from this field's text.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Fields.WebhookSignatureKey")]
    [DataType(DataType.Password)]
    [NoTrim]
    public string WebhookSignatureKey { get; set; }

    public bool HasWebhookSignatureKey { get; set; }

    public bool WebhookRegistered { get; set; }

    /// <summary>
    /// True when the store is publicly reachable over HTTPS.
    /// </summary>
    public bool IsPublicHttpsStore { get; set; }

    /// <summary>
    /// Schedule tasks of this plugin.
    /// </summary>
    public IList<ScheduleTaskInfoModel> ScheduleTasks { get; set; }

    /// <summary>
    /// Time of the last inventory check.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Tasks.LastInventoryCheck")]
    public DateTime? LastInventoryCheck { get; set; }

    /// <summary>
    /// Time of the last catalog check.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Tasks.LastCatalogCheck")]
    public DateTime? LastCatalogCheck { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Fields.LogMode")]
    public int LogModeId { get; set; }

    public IList<SelectListItem> AvailableLogModes { get; set; }

    /// <summary>
    /// No range attribute applies here, so zero or negative retention values pass this model
    /// unchecked.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Fields.LogRetentionDays")]
    public int LogRetentionDays { get; set; }

    /// <summary>
    /// Each Hide flag controls one section of the configuration page, and each flag defaults to
    /// false.
    /// </summary>
    public bool HideConnectionBlock { get; set; }

    public bool HideRulesBlock { get; set; }

    public bool HideInitialSyncBlock { get; set; }

    public bool HideWebhookBlock { get; set; }

    public bool HideTasksBlock { get; set; }

    public bool HideLicenseBlock { get; set; }

    #endregion
}
