/*
 * Makes the state table's Name a required 200-character column and Value a nullable one sized
 * int.MaxValue, which FluentMigrator treats as the database's largest text type.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Data {
	/// <summary>
	/// Base plugin key/value state schema configuration.
	/// </summary>
	public class SquarePOSSyncStateEntityBuilder : NopEntityBuilder<SquarePOSSyncState> {
		public override void MapEntity(CreateTableExpressionBuilder table) {
			table
				.WithColumn(nameof(SquarePOSSyncState.Name)).AsString(200).NotNullable()
				.WithColumn(nameof(SquarePOSSyncState.Value)).AsString(int.MaxValue).Nullable();
		}
	}
}
