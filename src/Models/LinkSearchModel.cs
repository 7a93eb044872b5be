/*
 * Holds the admin filter for the linked-product grid. It combines free text with two flags that
 * narrow results to active links or to links with errors, on top of the paging fields inherited
 * from BaseSearchModel.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Models;

/// <summary>
/// Search model for linked products.
/// </summary>
public record LinkSearchModel : BaseSearchModel
{
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Link.Search.Text")]
    public string SearchText { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Link.Search.Active")]
    public bool ActiveOnly { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Link.Search.WithErrors")]
    public bool WithErrorsOnly { get; set; }
}
