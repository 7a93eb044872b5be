/*
 * Holds one page of LogModel rows through the nopCommerce paged list base.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Models
{
    public record LogListModel : BasePagedListModel<LogModel>
    {
    }
}
