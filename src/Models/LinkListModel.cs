using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Models;

/// <summary>
/// Paged list model for linked products.
/// </summary>
public record LinkListModel : BasePagedListModel<LinkModel>;
