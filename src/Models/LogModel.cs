/*
 * Describes one sync log entry for display. It pairs numeric type and level ids with their text
 * forms, names the product by id, name and SKU, and adds a message, details and a creation time.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Models
{
    public record LogModel : BaseNopEntityModel
    {
        /// <summary>
        /// Numeric id for the type; LogType beside it holds the displayed text.
        /// </summary>
        public int LogTypeId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Log.LogType")]
        public string LogType { get; set; }

        /// <summary>
        /// Numeric id for the level; LogLevel holds its displayed text.
        /// </summary>
        public int LogLevelId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Log.LogLevel")]
        public string LogLevel { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Log.ProductId")]
        public int ProductId { get; set; }

        /// <summary>
        /// Unlike ProductId and Sku, this carries no resource display name.
        /// </summary>
        public string ProductName { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Log.Sku")]
        public string Sku { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Log.Message")]
        public string Message { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Log.Details")]
        public string Details { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarePOSSync.Log.CreatedOn")]
        public DateTime CreatedOn { get; set; }
    }
}
