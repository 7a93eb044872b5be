using System;
using Nop.Core;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Domain
{
	public class SquareStockChange : BaseEntity
	{
		public int LinkId { get; set; }
		public int ChangeTypeId { get; set; }
		public int Quantity { get; set; }

		/// <summary>
		/// Key grouping related stock change events. Null for manual adjustments.
		/// </summary>
		public string BatchKey { get; set; }

		public DateTime? SentOnUtc { get; set; }
		public int Attempts { get; set; }
		public string LastError { get; set; }
		public DateTime CreatedOnUtc { get; set; }

		public StockChangeType ChangeType
		{
			get => (StockChangeType)ChangeTypeId;
			set => ChangeTypeId = (int)value;
		}
	}
} 
