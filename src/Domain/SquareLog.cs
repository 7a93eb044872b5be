/*
 * Stores a log row's type and level as integer ids. LogType and LogLevel cast to and from those
 * ids without range checks, so an id with no matching enum member still reads back.
 */
using System;
using Nop.Core;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Domain
{
	/// <summary>
	/// Append-only log entry displayed in the admin Logs grid.
	/// </summary>
	public class SquareLog : BaseEntity
	{
		public int LogTypeId { get; set; }
		public int LogLevelId { get; set; }

		public int ProductId { get; set; }
		public string Sku { get; set; }

		public string Message { get; set; }
		public string Details { get; set; }
		public DateTime CreatedOnUtc { get; set; }

		public SquareLogType LogType
		{
			get => (SquareLogType)LogTypeId;
			set => LogTypeId = (int)value;
		}

		public SquareLogLevel LogLevel
		{
			get => (SquareLogLevel)LogLevelId;
			set => LogLevelId = (int)value;
		}
	}

}
