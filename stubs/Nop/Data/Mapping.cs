// Stand-in for nopCommerce's Nop.Data.Mapping: table/column names and entity builders, mapped onto linq2db.
using System.Linq.Expressions;
using System.Reflection;
using FluentMigrator.Builders.Create.Table;
using LinqToDB.Mapping;
using Nop.Core;

namespace Nop.Data.Mapping
{
    /// <summary>
    /// Table and column names that differ from the entity and property names.
    /// </summary>
    public interface INameCompatibility
    {
        Dictionary<Type, string> TableNames { get; }

        Dictionary<(Type, string), string> ColumnName { get; }
    }

    /// <summary>
    /// Names, columns and linq2db mapping of the entities, read from the loaded assemblies.
    /// </summary>
    public static class NopMappingSchema
    {
        private static readonly object _lock = new();
        private static readonly HashSet<Type> _mapped = new();

        /// <summary>
        /// The linq2db mapping of every entity used so far.
        /// </summary>
        public static MappingSchema Schema { get; } = new();

        /// <summary>
        /// Non-abstract types assignable to T in the loaded assemblies.
        /// </summary>
        public static IEnumerable<Type> FindTypes<T>()
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(assembly => !assembly.IsDynamic)
                .SelectMany(assembly =>
                {
                    try
                    {
                        return assembly.GetTypes();
                    }
                    catch (ReflectionTypeLoadException exception)
                    {
                        return exception.Types.Where(type => type != null);
                    }
                })
                .Where(type => type.IsClass && !type.IsAbstract && typeof(T).IsAssignableFrom(type));
        }

        private static (int assemblyCount, IList<INameCompatibility> items) _nameCompatibilities;

        /// <summary>
        /// The name compatibilities, read again when assemblies were loaded since.
        /// </summary>
        private static IList<INameCompatibility> NameCompatibilities
        {
            get
            {
                var count = AppDomain.CurrentDomain.GetAssemblies().Length;
                if (_nameCompatibilities.assemblyCount != count)
                    _nameCompatibilities = (count, FindTypes<INameCompatibility>().Select(type => (INameCompatibility)Activator.CreateInstance(type)).ToList());

                return _nameCompatibilities.items;
            }
        }

        public static string GetTableName(Type type)
        {
            return NameCompatibilities.Select(names => names.TableNames.GetValueOrDefault(type)).FirstOrDefault(name => name != null) ?? type.Name;
        }

        public static string GetColumnName(Type type, string propertyName)
        {
            return NameCompatibilities.Select(names => names.ColumnName.GetValueOrDefault((type, propertyName))).FirstOrDefault(name => name != null) ?? propertyName;
        }

        /// <summary>
        /// The stored properties: public, writable, of a simple type (enum wrappers are not stored).
        /// </summary>
        public static IEnumerable<PropertyInfo> GetColumns(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(property => property.CanWrite && property.Name != nameof(BaseEntity.Id) && IsSimple(property.PropertyType));
        }

        private static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;

            return !type.IsEnum && (type.IsPrimitive || type == typeof(string) || type == typeof(decimal) ||
                type == typeof(DateTime) || type == typeof(Guid) || type == typeof(byte[]));
        }

        /// <summary>
        /// Adds the linq2db mapping of an entity once.
        /// </summary>
        public static void Ensure<T>() where T : BaseEntity
        {
            lock (_lock)
            {
                if (!_mapped.Add(typeof(T)))
                    return;

                var builder = new FluentMappingBuilder(Schema);
                var entity = builder.Entity<T>().HasTableName(GetTableName(typeof(T)));
                entity.Property(item => item.Id).IsPrimaryKey().IsIdentity();

                var parameter = Expression.Parameter(typeof(T));
                foreach (var property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(property => property.Name != nameof(BaseEntity.Id)))
                {
                    var member = Expression.Lambda<Func<T, object>>(Expression.Convert(Expression.Property(parameter, property), typeof(object)), parameter);
                    if (GetColumns(typeof(T)).Contains(property))
                        entity.Property(member).HasColumnName(GetColumnName(typeof(T), property.Name));
                    else
                        entity.Property(member).IsNotColumn();
                }

                builder.Build();
            }
        }
    }
}

namespace Nop.Data.Mapping.Builders
{
    /// <summary>
    /// Adjusts the columns of an entity's table when it is created.
    /// </summary>
    public abstract class NopEntityBuilder<TEntity> where TEntity : BaseEntity
    {
        public abstract void MapEntity(CreateTableExpressionBuilder table);
    }
}
