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
		/// Idempotency key of the send batch that claimed the row; null while the row is unclaimed.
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
