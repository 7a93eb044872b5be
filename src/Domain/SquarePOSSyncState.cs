using Nop.Core;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Domain
{
	/// <summary>
	/// Generic key/value state bag per store.
	/// </summary>
	public class SquarePOSSyncState : BaseEntity
	{
		public int StoreId { get; set; }
		public string Name { get; set; }
		public string Value { get; set; }

		public DateTime UpdatedOnUtc { get; set; }
	}
}
