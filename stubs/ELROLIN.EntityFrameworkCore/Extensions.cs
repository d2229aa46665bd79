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
            using var reader = database.GetDbConnection().ExecuteReader(sql, param.AsSqlParameters(), database.CurrentTransaction?.GetDbTransaction());
            while (!reader.IsClosed)
            {
                var dt = new DataTable();
                dt.Load(reader);
                ds.Tables.Add(dt);
            }
            return ds;
        }

        /// <summary>
        /// 字典参数按 "@" + 键名绑定（键名本身可带 @，如会话变量 @@CURRENT_USER_ID 的键为 @CURRENT_USER_ID）；
        /// 其余参数交给 Dapper
        /// </summary>
        internal static object AsSqlParameters(this object param)
        {
            return param is IDictionary<string, object> values ? new PrefixedParameters(values) : param;
        }

        private class PrefixedParameters : SqlMapper.IDynamicParameters
        {
            private readonly IDictionary<string, object> _values;

            public PrefixedParameters(IDictionary<string, object> values)
            {
                _values = values;
            }

            public void AddParameters(IDbCommand command, SqlMapper.Identity identity)
            {
                foreach (var (key, value) in _values)
                {
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = "@" + key;
                    parameter.Value = value ?? DBNull.Value;
                    command.Parameters.Add(parameter);
                }
            }
        }
    }
}
