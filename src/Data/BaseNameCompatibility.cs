/*
 * Gives nop the prefixed table name for each plugin entity; no column is renamed.
 */
using System;
using System.Collections.Generic;
using Nop.Data.Mapping;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Data {
	/// <summary>
	/// Maps the plugin entities to their table names.
	/// </summary>
	public class BaseNameCompatibility : INameCompatibility {
		/// <summary>
		/// Expression-bodied, so each read builds a new dictionary; these names must match the
		/// table constants in SchemaMigration.
		/// </summary>
		public Dictionary<Type, string> TableNames => new() {
			{ typeof(SquareLink), "ZENDATRA_SquarePOSSync_Link" },
			{ typeof(SquareStockChange), "ZENDATRA_SquarePOSSync_StockChange" },
			{ typeof(SquareLog), "ZENDATRA_SquarePOSSync_Log" },
			{ typeof(SquarePOSSyncState), "ZENDATRA_SquarePOSSync_State" },
		};

		public Dictionary<(Type, string), string> ColumnName => new();
	}
}
