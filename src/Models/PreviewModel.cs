/*
 * Summarises a sync preview: product and unit counts on the nopCommerce side and item and
 * variation counts on the Square side, then how many match, would be created, exist on one side
 * only, are skipped or are already linked, with skip reasons and sample rows.
 */
using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Models
{
    public record PreviewModel : BaseNopModel
    {
        /// <summary>
        /// Initialises both lists empty so callers can add to them directly.
        /// </summary>
        public PreviewModel()
        {
            SkipReasons = new List<string>();
            Samples = new List<PreviewRowModel>();
        }

        public bool IsExport { get; set; }

        public int NopProducts { get; set; }
        public int NopUnits { get; set; }
        public int SquareItems { get; set; }
        public int SquareVariations { get; set; }

        public int Matched { get; set; }
        public int ToCreate { get; set; }
        public int OnlyOnOtherSide { get; set; }
        public int Skipped { get; set; }
        public int AlreadyLinked { get; set; }

        public IList<string> SkipReasons { get; set; }
        public IList<PreviewRowModel> Samples { get; set; }
    }
}
