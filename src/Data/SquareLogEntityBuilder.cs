/*
 * Gives the log table's Sku 400 and Message 4000 nullable characters; Details is not listed here,
 * so it keeps nop's default string mapping.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Data {
	/// <summary>
	/// Log entry schema configuration.
	/// </summary>
	public class SquareLogEntityBuilder : NopEntityBuilder<SquareLog> {
		public override void MapEntity(CreateTableExpressionBuilder table) {
			table
				.WithColumn(nameof(SquareLog.Sku)).AsString(400).Nullable()
				.WithColumn(nameof(SquareLog.Message)).AsString(4000).Nullable();
		}
	}
}
