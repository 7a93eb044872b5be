/*
 * Holds the filters for searching sync log entries: a creation date range, a log type, a log
 * level, an optional product id and free text. It also carries the option lists for the type and
 * level selectors.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Models
{
    public record LogSearchModel : BaseSearchModel
    {
        /// <summary>
        /// Starts both option lists empty so they are not null before items are added.
        /// </summary>
        public LogSearchModel()
        {
            AvailableLogTypes = new List<SelectListItem>();
            AvailableLogLevels = new List<SelectListItem>();
        }

        /// <summary>
        /// Nullable so the field can be left empty; the DateNullable hint selects a matching
        /// editor.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Log.Search.CreatedFrom")]
        [UIHint("DateNullable")]
        public DateTime? CreatedFrom { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Log.Search.CreatedTo")]
        [UIHint("DateNullable")]
        public DateTime? CreatedTo { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Log.Search.LogType")]
        public int LogTypeId { get; set; }

        public IList<SelectListItem> AvailableLogTypes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Log.Search.LogLevel")]
        public int LogLevelId { get; set; }

        public IList<SelectListItem> AvailableLogLevels { get; set; }

        /// <summary>
        /// Nullable, with the Int32Nullable hint, so the product filter can be left empty.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Log.Search.ProductId")]
        [UIHint("Int32Nullable")]
        public int? ProductId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Log.Search.SearchText")]
        public string SearchText { get; set; }
    }
}
