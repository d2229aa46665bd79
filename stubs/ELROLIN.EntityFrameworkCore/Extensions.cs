// Stand-in for ELROLIN.EntityFrameworkCore.Extensions (company framework, served by no registry):
// repository registration and multi-result-set queries on a context's connection.
using Dapper;
using ELROLIN.EntityFrameworkCore.DbContexts;
using ELROLIN.EntityFrameworkCore.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using System.Data;

namespace ELROLIN.EntityFrameworkCore.Extensions
{
    public static class EFCoreExtensions
    {
        /// <summary>
        /// 注册三个上下文上的仓储
        /// </summary>
        public static void AddEFCoreRespository(this IServiceCollection services)
        {
            services.AddScoped<IRepository, EfCoreRepository<EfCoreDbContext>>();
            services.AddScoped<IOtherRepository, EfCoreRepository<EfCoreOtherDbContext>>();
            services.AddScoped<IOpRepository, EfCoreRepository<EfCoreOpDbContext>>();
            services.AddScoped(typeof(IOtherRepository<,>), typeof(OtherRepository<,>));
            services.AddScoped(typeof(IOpRepository<,>), typeof(OpRepository<,>));
        }

        /// <summary>
        /// 执行多结果集查询，每个结果集一张表
        /// </summary>
        public static DataSet SqlQueryMultiple(this DatabaseFacade database, string sql, object param = null)
        {
            database.OpenConnection();
            var ds = new DataSet();
            using var reader = database.GetDbConnection().ExecuteReader(sql, param, database.CurrentTransaction?.GetDbTransaction());
            while (!reader.IsClosed)
            {
                var dt = new DataTable();
                dt.Load(reader);
                ds.Tables.Add(dt);
            }
            return ds;
        }
    }
}
