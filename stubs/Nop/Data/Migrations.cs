// Stand-in for nopCommerce's Nop.Data migrations: NopMigration attribute, Create.TableFor<T>() and the runner on SQLite.
using System.Globalization;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Infrastructure;
using FluentMigrator.Runner;
using FluentMigrator.Runner.Initialization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;

namespace Nop.Data.Migrations
{
    /// <summary>
    /// When a migration runs.
    /// </summary>
    public enum MigrationProcessType
    {
        NoMatter,
        Installation,
        Update
    }

    /// <summary>
    /// A migration versioned by its date ("yyyy/MM/dd HH:mm:ss:fffffff").
    /// </summary>
    public class NopMigrationAttribute : MigrationAttribute
    {
        /// <summary>
        /// targetMigrationProcess is ignored here, so every migration found runs whenever
        /// migrations are applied. nopCommerce keeps this value to choose which migrations run at
        /// installation and which at update.
        /// </summary>
        public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess = MigrationProcessType.NoMatter)
            : base(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture).Ticks, description)
        {
        }
    }

    /// <summary>
    /// Runs the migrations of an assembly on the SQLite database.
    /// </summary>
    public static class MigrationManager
    {
        private static ServiceProvider CreateRunnerServices(Assembly assembly, string connectionString)
        {
            var dataSource = new SqliteConnectionStringBuilder(connectionString).DataSource;
            var directory = Path.GetDirectoryName(Path.GetFullPath(dataSource));
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            // Readers do not wait for the writer (web requests beside the schedule task).
            using (var connection = new SqliteConnection(connectionString))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = "PRAGMA journal_mode=WAL;";
                command.ExecuteNonQuery();
            }

            return new ServiceCollection()
                .AddFluentMigratorCore()
                .ConfigureRunner(runner => runner.AddSQLite().WithGlobalConnectionString(connectionString).ScanIn(assembly).For.Migrations())
                .BuildServiceProvider();
        }

        /// <summary>
        /// Applies the assembly's migrations not applied yet.
        /// </summary>
        public static void ApplyUpMigrations(Assembly assembly, string connectionString)
        {
            using var services = CreateRunnerServices(assembly, connectionString);
            services.GetRequiredService<IMigrationRunner>().MigrateUp();
        }

        /// <summary>
        /// Reverts the assembly's applied migrations, newest first.
        /// </summary>
        public static void ApplyDownMigrations(Assembly assembly, string connectionString)
        {
            using var services = CreateRunnerServices(assembly, connectionString);
            var runner = services.GetRequiredService<IMigrationRunner>();
            var versionLoader = services.GetRequiredService<IVersionLoader>();

            foreach (var migration in services.GetRequiredService<IMigrationInformationLoader>().LoadMigrations().Values.Reverse())
            {
                if (!versionLoader.VersionInfo.HasAppliedMigration(migration.Version))
                    continue;

                runner.Down(migration.Migration);
                versionLoader.DeleteVersion(migration.Version);
            }
        }
    }
}

namespace Nop.Data.Extensions
{
    /// <summary>
    /// Migration extensions.
    /// </summary>
    public static class FluentMigratorExtensions
    {
        /// <summary>
        /// Creates the table of an entity: Id identity primary key, the entity builder's columns, then one column per other stored property.
        /// </summary>
        public static void TableFor<TEntity>(this ICreateExpressionRoot expressionRoot) where TEntity : BaseEntity
        {
            var type = typeof(TEntity);
            var table = (CreateTableExpressionBuilder)expressionRoot.Table(NopMappingSchema.GetTableName(type));
            table.WithColumn(nameof(BaseEntity.Id)).AsInt32().PrimaryKey().Identity();

            var entityBuilder = NopMappingSchema.FindTypes<NopEntityBuilder<TEntity>>().FirstOrDefault();
            if (entityBuilder != null)
                ((NopEntityBuilder<TEntity>)Activator.CreateInstance(entityBuilder)).MapEntity(table);

            foreach (var property in NopMappingSchema.GetColumns(type))
            {
                var name = NopMappingSchema.GetColumnName(type, property.Name);
                if (table.Expression.Columns.Any(column => column.Name == name))
                    continue;

                var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                var column = table.WithColumn(name);
                var nullable = property.PropertyType == typeof(string) || property.PropertyType == typeof(byte[]) || Nullable.GetUnderlyingType(property.PropertyType) != null;
                var typed = propertyType == typeof(string) ? column.AsString(int.MaxValue)
                    : propertyType == typeof(bool) ? column.AsBoolean()
                    : propertyType == typeof(long) ? column.AsInt64()
                    : propertyType == typeof(decimal) ? column.AsDecimal(18, 4)
                    : propertyType == typeof(double) || propertyType == typeof(float) ? column.AsDouble()
                    : propertyType == typeof(DateTime) ? column.AsDateTime2()
                    : propertyType == typeof(Guid) ? column.AsGuid()
                    : propertyType == typeof(byte[]) ? column.AsBinary(int.MaxValue)
                    : column.AsInt32();

                if (nullable)
                    typed.Nullable();
                else
                    typed.NotNullable();
            }
        }
    }
}
