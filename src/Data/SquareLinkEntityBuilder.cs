/*
 * Sets the lengths and nullability of the link table's string columns when nop creates it from
 * SquareLink; the other properties keep nop's default mapping.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Data {
	/// <summary>
	/// Product-to-Square link schema configuration.
	/// </summary>
	public class SquareLinkEntityBuilder : NopEntityBuilder<SquareLink> {
		public override void MapEntity(CreateTableExpressionBuilder table) {
			// Sku allows 400 characters, the Square ids 100 and LastError 4000.
			table
				.WithColumn(nameof(SquareLink.Sku)).AsString(400).Nullable()
				.WithColumn(nameof(SquareLink.SquareItemId)).AsString(100).Nullable()
				.WithColumn(nameof(SquareLink.SquareVariationId)).AsString(100).Nullable()
				.WithColumn(nameof(SquareLink.LastError)).AsString(4000).Nullable();
		}
	}
}
