/*
 * Builds the plugin's link, stock-change and log tables from their entity mappings, then adds
 * their indexes. Up creates all tables before any index, since each index needs its table. Every
 * create is guarded by a schema check, so a rerun over an existing schema skips what is already
 * there. AddIndexIfMissing holds the shared check-then-create pattern for ascending nonclustered
 * indexes, while the descending log index is built inline. Down drops the three tables when
 * present.
 */
using FluentMigrator;
using Nop.Data.Extensions;
using Nop.Data.Migrations;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Data {
	/// <summary>
	/// Creates the base plugin data schema through the standard nop FluentMigrator
	/// machinery: the link, stock change and log tables and their indexes.
	/// Tables and indexes are only created when missing, so the migration is safe to re-run.
	/// </summary>
	[NopMigration("2026/10/20 15:07:42:8316495", "MelveVo.SquarePOSSync base schema", MigrationProcessType.NoMatter)]
	public class SchemaMigration : Migration {
		/// <summary>
		/// These repeat the names mapped in BaseNameCompatibility. The existence checks below look
		/// tables up by these names, while Create.TableFor names tables through that mapping, so
		/// the two must agree.
		/// </summary>
		public const string LinkTableName = "ZENDATRA_SquarePOSSync_Link";
		public const string StockChangeTableName = "ZENDATRA_SquarePOSSync_StockChange";
		public const string LogTableName = "ZENDATRA_SquarePOSSync_Log";

		private const string ux_Link_ProductCombination = "IX_ZENDATRA_SquarePOSSync_Link_ProductId_CombinationId";
		private const string ix_Link_SquareVariation = "IX_ZENDATRA_SquarePOSSync_Link_SquareVariationId";
		private const string ix_Link_Sku = "IX_ZENDATRA_SquarePOSSync_Link_Sku";
		private const string ix_Link_Active = "IX_ZENDATRA_SquarePOSSync_Link_Active";

		private const string ix_StockChange_LinkId = "IX_ZENDATRA_SquarePOSSync_StockChange_LinkId";
		private const string ix_StockChange_BatchKey = "IX_ZENDATRA_SquarePOSSync_StockChange_BatchKey";
		private const string ix_StockChange_CreatedOnUtc = "IX_ZENDATRA_SquarePOSSync_StockChange_CreatedOnUtc";

		private const string ix_Log_CreatedOnUtc = "IX_ZENDATRA_SquarePOSSync_Log_CreatedOnUtc";
		private const string ix_Log_ProductId = "IX_ZENDATRA_SquarePOSSync_Log_ProductId";

		/// <summary>
		/// Returns early when an index of that name exists, without comparing its columns.
		/// Otherwise it adds the columns ascending in the order given and marks the index
		/// nonclustered, and also unique when asked. For example, the unique ProductId,
		/// CombinationId index lets product 5 hold one link (5, 0) plus one per combination.
		/// </summary>
		private void AddIndexIfMissing(string table, string indexName, bool unique, params string[] columns) {
			if (Schema.Table(table).Index(indexName).Exists()) {
				return;
			}

			var options = Create.Index(indexName).OnTable(table);
			foreach (var col in columns) {
				options.OnColumn(col).Ascending();
			}

			if (unique) {
				options.WithOptions().Unique().WithOptions().NonClustered();
			} else {
				options.WithOptions().NonClustered();
			}
		}

		public override void Up() {
			// A table counts as present when its Id column exists, so a rerun does not try to
			// create it again.
			if (!Schema.Table(LinkTableName).Column("Id").Exists()) {
				Create.TableFor<SquareLink>();
			}
			if (!Schema.Table(StockChangeTableName).Column("Id").Exists()) {
				Create.TableFor<SquareStockChange>();
			}
			if (!Schema.Table(LogTableName).Column("Id").Exists()) {
				Create.TableFor<SquareLog>();
			}

			// Link
			AddIndexIfMissing(LinkTableName, ux_Link_ProductCombination, unique: true,
				nameof(SquareLink.ProductId), nameof(SquareLink.CombinationId));
			AddIndexIfMissing(LinkTableName, ix_Link_SquareVariation, unique: false,
				nameof(SquareLink.SquareVariationId));
			AddIndexIfMissing(LinkTableName, ix_Link_Sku, unique: false,
				nameof(SquareLink.Sku));
			AddIndexIfMissing(LinkTableName, ix_Link_Active, unique: false,
				nameof(SquareLink.Active));

			// Stock-change audit + batch coalescing
			AddIndexIfMissing(StockChangeTableName, ix_StockChange_LinkId, unique: false,
				nameof(SquareStockChange.LinkId));
			AddIndexIfMissing(StockChangeTableName, ix_StockChange_BatchKey, unique: false,
				nameof(SquareStockChange.BatchKey));
			AddIndexIfMissing(StockChangeTableName, ix_StockChange_CreatedOnUtc, unique: false,
				nameof(SquareStockChange.CreatedOnUtc));

			// Logs are read newest first.
			if (!Schema.Table(LogTableName).Index(ix_Log_CreatedOnUtc).Exists()) {
				// Built inline because the helper always sorts ascending.
				Create.Index(ix_Log_CreatedOnUtc)
					.OnTable(LogTableName)
					.OnColumn(nameof(SquareLog.CreatedOnUtc)).Descending()
					.WithOptions().NonClustered();
			}
			AddIndexIfMissing(LogTableName, ix_Log_ProductId, unique: false,
				nameof(SquareLog.ProductId));
		}

		/// <summary>
		/// Dropping each table also drops its indexes, so none are deleted on their own.
		/// </summary>
		public override void Down() {
			// Use Schema checks so repeated run attempts still work.
			foreach (var t in new[] { LinkTableName, StockChangeTableName, LogTableName }) {
				if (Schema.Table(t).Column("Id").Exists()) {
					Delete.Table(t);
				}
			}
		}
	}
}
