// Stand-in for ELROLIN.EntityFrameworkCore.DbContexts (company framework, served by no registry).
// Each context maps the entity classes that the code asks a repository for: a repository of an
// entity registers it with its context before the context is used, and the model is rebuilt
// when a new entity joins.
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using System.Collections.Concurrent;

namespace ELROLIN.EntityFrameworkCore.DbContexts
{
    public abstract class EfCoreDbContextBase : DbContext
    {
        private static readonly ConcurrentDictionary<Type, ConcurrentDictionary<Type, bool>> _entityTypes = new();

        protected EfCoreDbContextBase(DbContextOptions options) : base(options)
        {
        }

        /// <summary>
        /// 将实体登记到指定上下文的模型中
        /// </summary>
        public static void MapEntity(Type contextType, Type entityType)
        {
            _entityTypes.GetOrAdd(contextType, _ => new()).TryAdd(entityType, true);
        }

        private IEnumerable<Type> EntityTypes => _entityTypes.TryGetValue(GetType(), out var types) ? types.Keys.OrderBy(t => t.FullName) : Enumerable.Empty<Type>();

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.ReplaceService<IModelCacheKeyFactory, EntityModelCacheKeyFactory>();
        }

        /// <summary>
        /// 实体的引用类型列按可空处理，不从可空注解推断必填
        /// </summary>
        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            configurationBuilder.Conventions.Remove(typeof(NonNullableReferencePropertyConvention));
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            foreach (var entityType in EntityTypes)
            {
                modelBuilder.Entity(entityType);
            }
        }

        private class EntityModelCacheKeyFactory : IModelCacheKeyFactory
        {
            public object Create(DbContext context, bool designTime)
            {
                var entityNames = string.Join(",", ((EfCoreDbContextBase)context).EntityTypes.Select(t => t.FullName));
                return (context.GetType(), entityNames, designTime);
            }
        }
    }

    /// <summary>
    /// 租户业务库（SQL Server）
    /// </summary>
    public class EfCoreDbContext : EfCoreDbContextBase
    {
        public EfCoreDbContext(DbContextOptions<EfCoreDbContext> options) : base(options)
        {
        }
    }

    /// <summary>
    /// ERP 库（MySQL）
    /// </summary>
    public class EfCoreOtherDbContext : EfCoreDbContextBase
    {
        public EfCoreOtherDbContext(DbContextOptions<EfCoreOtherDbContext> options) : base(options)
        {
        }
    }

    /// <summary>
    /// 运维库（MySQL）
    /// </summary>
    public class EfCoreOpDbContext : EfCoreDbContextBase
    {
        public EfCoreOpDbContext(DbContextOptions<EfCoreOpDbContext> options) : base(options)
        {
        }
    }
}
