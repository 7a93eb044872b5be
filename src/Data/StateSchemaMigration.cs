/*
 * Builds the plugin's state table from the domain entity and adds a unique index on Name and
 * StoreId, each only when absent, so Up can rerun; Down drops the table.
 */
using DomainState = MelveVo.Plugin.Misc.SquarePOSSync.Domain.SquarePOSSyncState;
using FluentMigrator;
using Nop.Data.Extensions;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Data;

[NopMigration("2026/11/12 20:38:59:2469751", "MelveVo.SquarePOSSync state schema", MigrationProcessType.NoMatter)]
public class StateSchemaMigration : Migration
{
    public const string StateTableName = "ZENDATRA_SquarePOSSync_State";

    public override void Up()
    {
        // The existence check uses this constant while the table comes from the entity mapping, so
        // both must name one table.
        if (!Schema.Table(StateTableName).Exists())
            Create.TableFor<DomainState>();

        // Checked apart from the table, so a rerun still adds a missing index; duplicate Name and
        // StoreId pairs are rejected.
        if (!Schema.Table(StateTableName).Index(IndexName).Exists())
            Create.Index(IndexName)
                .OnTable(StateTableName)
                .OnColumn(nameof(DomainState.Name)).Ascending()
                .OnColumn(nameof(DomainState.StoreId)).Ascending()
                .WithOptions().Unique().WithOptions().NonClustered();
    }

    public override void Down()
    {
        // Dropping the table also drops its index.
        if (Schema.Table(StateTableName).Exists())
            Delete.Table(StateTableName);
    }

    private const string IndexName = "IX_ZENDATRA_SquarePOSSync_State_Name_StoreId";
}
