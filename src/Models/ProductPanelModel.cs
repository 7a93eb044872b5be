using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Models;

/// <summary>
/// View model for the "Square POS Sync" panel embedded in the nopCommerce product
/// edit page: links list plus eligibility/connection flags that drive the
/// Export to Square button.
/// </summary>
public record ProductPanelModel : BaseNopModel
{
    #region Ctor

    /// <summary>
    /// Initializes a new instance of the <see cref="ProductPanelModel"/> class.
    /// </summary>
    public ProductPanelModel()
    {
        Links = new List<LinkModel>();
    }

    #endregion

    #region Properties

    /// <summary>Gets or sets the id of the nop product being edited.</summary>
    public int ProductId { get; set; }

    /// <summary>Gets or sets the existing Square links rendered as the panel's list.</summary>
    public IList<LinkModel> Links { get; set; }

    /// <summary>Gets or sets a value indicating whether the product or one of its combinations has no link yet.</summary>
    public bool HasUnlinkedUnits { get; set; }

    /// <summary>Gets or sets the localized reason when the product is not eligible for linking; null when eligible.</summary>
    public string IneligibilityReason { get; set; }

    /// <summary>Gets or sets a value indicating whether the plugin has an active Square connection.</summary>
    public bool IsConnected { get; set; }

    /// <summary>Gets or sets the localized setup guidance shown when the plugin is not configured.</summary>
    public string NotConfiguredMessage { get; set; }

    /// <summary>Gets or sets the log-entry count for the per-product Show Logs page (0 - Show Logs button hidden).</summary>
    public int LogCount { get; set; }

    /// <summary>Gets or sets the licence-recheck warning, null when no warning should render.</summary>
    public string LicenseWarning { get; set; }

    #endregion
}
