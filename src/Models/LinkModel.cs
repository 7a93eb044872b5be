/*
 * Carries one row of the admin grid that links a store product, or one of its attribute
 * combinations, to a Square item and variation, with sync flags, stock counts from both sides, and
 * the last sync times and error. It holds data only, with no behavior, and LinkListModel pages
 * these rows.
 */
using System;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Models;

/// <summary>
/// Model for a nopCommerce-product-to-Square-item link in list views.
/// </summary>
public record LinkModel : BaseNopEntityModel
{
    public int ProductId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Link.Product")]
    public string ProductName { get; set; }

    /// <summary>
    /// The combination fields carry no display attribute, so they get no localized label.
    /// </summary>
    public int CombinationId { get; set; }
    public string CombinationName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Link.Sku")]
    public string Sku { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Link.SquareIds")]
    public string SquareItemId { get; set; }
    /// <summary>
    /// This property has no resource key of its own, since the SquareIds label sits on SquareItemId
    /// alone.
    /// </summary>
    public string SquareVariationId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Link.Active")]
    public bool Active { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Link.SyncStock")]
    public bool SyncStock { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Link.SyncPrice")]
    public bool SyncPrice { get; set; }

    /// <summary>
    /// Nullable, so an unknown count stays distinct from a count of zero, and SquareQuantity
    /// follows the same rule.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Link.NopQuantity")]
    public int? NopQuantity { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Link.SquareQuantity")]
    public int? SquareQuantity { get; set; }
    public int PendingChanges { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Link.SyncedPrice")]
    public string SyncedPrice { get; set; }
    public bool PriceDirty { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Link.LastStockSync")]
    public DateTime? LastStockSync { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Link.LastPriceSync")]
    public DateTime? LastPriceSync { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Link.LastError")]
    public string LastError { get; set; }
}
