using System;
using Nop.Core;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Domain
{
	/// <summary>
	/// Maps a nopCommerce product (or product combination) to its Square catalog counterpart.
	/// Owns the per-mapping sync flags and the stock/price values last confirmed against Square.
	/// </summary>
	public class SquareLink : BaseEntity
	{
		public int ProductId { get; set; }

		/// <summary>
		/// 0 when the link represents the whole (simple) product.
		/// Otherwise the nopCommerce product attribute combination id.
		/// </summary>
		public int CombinationId { get; set; }

		/// <summary>
		/// The SKU that was linked. Denormalized for quick look-ups and matching diagnostics.
		/// </summary>
		public string Sku { get; set; }

		public string SquareItemId { get; set; }
		public string SquareVariationId { get; set; }

		/// <summary>
		/// Last seen Square catalog object version.
		/// </summary>
		public long SquareItemVersion { get; set; }
		public long SquareVariationVersion { get; set; }

		public bool Active { get; set; }
		public bool SyncStock { get; set; }
		public bool SyncPrice { get; set; }

		/// <summary>
		/// The quantity the plugin last believed was authoritative (was the last value pushed
		/// to nopCommerce, or the last value confirmed in nop).
		/// </summary>
		public int? SyncedQuantity { get; set; }

		/// <summary>
		/// nopCommerce quantity observed at the time of the last stock sync.
		/// </summary>
		public int? LastNopQuantity { get; set; }

		/// <summary>
		/// Square quantity observed at the time of the last stock sync.
		/// </summary>
		public int? LastSquareQuantity { get; set; }

		/// <summary>
		/// Price last synced: pushed to Square and accepted, or taken from Square when Square keeps the prices.
		/// </summary>
		public decimal? SyncedPrice { get; set; }

		/// <summary>
		/// Set while the price waits to be pushed to Square. Cleared once pushed, or after the last allowed attempt fails.
		/// </summary>
		public bool PriceDirty { get; set; }

		public int PriceAttempts { get; set; }

		public DateTime? LastStockSyncUtc { get; set; }
		public DateTime? LastPriceSyncUtc { get; set; }

		public string LastError { get; set; }

		public DateTime CreatedOnUtc { get; set; }
		public DateTime UpdatedOnUtc { get; set; }
	}
}
