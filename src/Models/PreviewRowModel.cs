using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Models;

/// <summary>
/// Single row in the Preview-tab diff: a nop product on one side, the
/// matching Square item (or no item) on the other, and the recommended
/// reconciliation action.
/// </summary>
public record PreviewRowModel : BaseNopModel
{
    /// <summary>Gets or sets the nop product id - 0 for Square-only (ORPHAN).</summary>
    public int ProductId { get; set; }

    /// <summary>Gets or sets the nop product name.</summary>
    public string NopName { get; set; }

    /// <summary>Gets or sets the nop product SKU.</summary>
    public string NopSku { get; set; }

    /// <summary>Gets or sets the Square item/variation name.</summary>
    public string SquareName { get; set; }

    /// <summary>Gets or sets the Square SKU.</summary>
    public string SquareSku { get; set; }

    /// <summary>Gets or sets the recommended reconciliation action label.</summary>
    public string Action { get; set; }

    /// <summary>Gets or sets a human-readable reason for the recommendation.</summary>
    public string Reason { get; set; }
}
