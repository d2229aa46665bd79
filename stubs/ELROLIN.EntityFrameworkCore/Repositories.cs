// Stand-in for ELROLIN.EntityFrameworkCore.Repositories (company framework, served by no registry).
// Raw SQL runs through Dapper on the context's own connection (kept open for the context's life,
// so temporary tables live through a request); entities go through EF Core.
using Dapper;
using ELROLIN.EntityFrameworkCore.DbContexts;
using ELROLIN.EntityFrameworkCore.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Data;
using System.Linq.Expressions;

namespace ELROLIN.EntityFrameworkCore.Repositories
{
    public interface IRepositoryBase
    {
        DbContext DbContext { get; }

        DataTable SqlQuery(string sql, object param = null);

        int ExecuteSqlRaw(string sql, object param = null);

        T ExecuteSqlScalar<T>(string sql, object param = null);

        /// <summary>
        /// 查询并按模板（匿名类型）的属性类型逐列转换
        /// </summary>
        List<T> SqlQueryAnonymousType<T>(string sql, T template, object param = null);
    }

    public interface IRepositoryBase<TEntity, TKey> : IRepositoryBase where TEntity : class
    {
        TEntity Get(TKey id);

        TEntity Insert(TEntity entity, bool saveChanges = false);

        TEntity Update(TEntity entity, bool saveChanges = false);

        Task<TEntity> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate);
    }

    /// <summary>
    /// 租户业务库仓储
    /// </summary>
    public interface IRepository : IRepositoryBase
    {
    }

    /// <summary>
    /// ERP 库仓储
    /// </summary>
    public interface IOtherRepository : IRepositoryBase
    {
    }

    /// <summary>
    /// 运维库仓储
    /// </summary>
    public interface IOpRepository : IRepositoryBase
    {
    }

    public interface IOtherRepository<TEntity, TKey> : IOtherRepository, IRepositoryBase<TEntity, TKey> where TEntity : class
    {
    }

    public interface IOpRepository<TEntity, TKey> : IOpRepository, IRepositoryBase<TEntity, TKey> where TEntity : class
    {
    }

    public class EfCoreRepository<TDbContext> : IRepository, IOtherRepository, IOpRepository where TDbContext : DbContext
    {
        public EfCoreRepository(TDbContext dbContext)
        {
            DbContext = dbContext;
        }

        public DbContext DbContext { get; }

        private IDbConnection Connection
        {
            get
            {
                DbContext.Database.OpenConnection();
                return DbContext.Database.GetDbConnection();
            }
        }

        private IDbTransaction Transaction => DbContext.Database.CurrentTransaction?.GetDbTransaction();

        public DataTable SqlQuery(string sql, object param = null)
        {
            var dt = new DataTable();
            using var reader = Connection.ExecuteReader(sql, param.AsSqlParameters(), Transaction);
            dt.Load(reader);
            return dt;
        }

        public int ExecuteSqlRaw(string sql, object param = null)
        {
            return Connection.Execute(sql, param, Transaction);
        }

        public T ExecuteSqlScalar<T>(string sql, object param = null)
        {
            return Connection.ExecuteScalar<T>(sql, param, Transaction);
        }

        public List<T> SqlQueryAnonymousType<T>(string sql, T template, object param = null)
        {
            var ctor = typeof(T).GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            var parameters = ctor.GetParameters();
            return Connection.Query(sql, param, Transaction).Select(row =>
            {
                var columns = new Dictionary<string, object>((IDictionary<string, object>)row, StringComparer.OrdinalIgnoreCase);
                var values = parameters.Select(p => ConvertValue(columns.GetValueOrDefault(p.Name), p.ParameterType)).ToArray();
                return (T)ctor.Invoke(values);
            }).ToList();
        }

        private static object ConvertValue(object value, Type type)
        {
            if (value == null || value is DBNull)
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            return Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type);
        }
    }

    public class EfCoreRepository<TDbContext, TEntity, TKey> : EfCoreRepository<TDbContext>, IRepositoryBase<TEntity, TKey>
        where TDbContext : DbContext where TEntity : class
    {
        public EfCoreRepository(TDbContext dbContext) : base(dbContext)
        {
            EfCoreDbContextBase.MapEntity(typeof(TDbContext), typeof(TEntity));
        }

        private DbSet<TEntity> Table => DbContext.Set<TEntity>();

        public TEntity Get(TKey id) => Table.Find(id);

        public TEntity Insert(TEntity entity, bool saveChanges = false)
        {
            Table.Add(entity);
            if (saveChanges) DbContext.SaveChanges();
            return entity;
        }

        public TEntity Update(TEntity entity, bool saveChanges = false)
        {
            Table.Update(entity);
            if (saveChanges) DbContext.SaveChanges();
            return entity;
        }

        public Task<TEntity> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate) => Table.FirstOrDefaultAsync(predicate);
    }

    public class OtherRepository<TEntity, TKey> : EfCoreRepository<EfCoreOtherDbContext, TEntity, TKey>, IOtherRepository<TEntity, TKey> where TEntity : class
    {
        public OtherRepository(EfCoreOtherDbContext dbContext) : base(dbContext)
        {
        }
    }

    public class OpRepository<TEntity, TKey> : EfCoreRepository<EfCoreOpDbContext, TEntity, TKey>, IOpRepository<TEntity, TKey> where TEntity : class
    {
        public OpRepository(EfCoreOpDbContext dbContext) : base(dbContext)
        {
        }
    }
}
