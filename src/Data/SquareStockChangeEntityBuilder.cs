/*
 * Sizes the stock-change string columns: BatchKey holds 50 characters and stays nullable because
 * unclaimed rows have no batch key, and LastError holds 4000.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Data {
	/// <summary>
	/// Stock change schema configuration.
	/// </summary>
	public class SquareStockChangeEntityBuilder : NopEntityBuilder<SquareStockChange> {
		public override void MapEntity(CreateTableExpressionBuilder table) {
			table
				.WithColumn(nameof(SquareStockChange.BatchKey)).AsString(50).Nullable()
				.WithColumn(nameof(SquareStockChange.LastError)).AsString(4000).Nullable();
		}
	}
}
