/*
 * Hosts the application in memory over a local MariaDB and Redis for every test class in the
 * "host" collection. The constructor empties the tables the tests touch, seeds five stores and
 * five LC point-flow rows, starts the host through CreateClient, and flushes the Redis database.
 * CreateHost swaps in TenantRepositoryDouble and CapturingLoggerProvider as the host starts.
 * Static helpers build tokens and run SQL on their own connections outside the app, while
 * SendAsync and its wrappers call the app as a chosen user under the tenant's ClientGuid.
 */
using Autofac;
using Dapper;
using ELROLIN.EntityFrameworkCore.DbContexts;
using ELROLIN.EntityFrameworkCore.Repositories;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Data;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using System.Text;
using Xunit;

namespace ELROLIN.Common.Web.Tests
{
    /// <summary>
    /// 示例宿主（MariaDB + Redis，由 .ci/services 启动），所有宿主测试共用一个并顺序执行
    /// </summary>
    public class HostFixture : WebApplicationFactory<Program>
    {
        public const string TenantId = "11111111-1111-1111-1111-111111111111";
        public const string ConnectionString = "Server=127.0.0.1;Port=3306;Database=elrolin;User=elrolin;Password=elrolin;";

        /// <summary>
        /// StaffToken is the user SendAsync falls back to when no token is given. MemberToken's
        /// open_id and need_bind_mobile 0 make it a bound mall member.
        /// </summary>
        public static readonly string StaffToken = Token(new { user_id = 7, user_name = "张三", store_id = 1, org_id = TenantId });
        public static readonly string MemberToken = Token(new { user_id = 9, store_id = 1, org_id = TenantId, open_id = "oid-9", need_bind_mobile = 0 });

        public HostFixture()
        {
            // The tables are emptied before seeding, so store ids 1–5 and the LC rows are the only
            // rows the tests see.
            Sql(string.Join(";", new[] { "lowcode_query", "u_org", "erp_auth_biz_log", "erp_sto_store", "erp_sys_user", "erp_sys_user_role", "erp_sys_role_menu_rel", "erp_sys_model_menu", "erp_sys_role_store", "tb_sto_order", "tb_sto_order_returns", "tb_user_point_flow", "erp_operate_log" }.Select(t => $"DELETE FROM {t}")));
            Sql(@"INSERT INTO erp_sto_store(id, name) VALUES (1, '一号店'), (2, '二号店'), (3, '新华书店'), (4, '图书城'), (5, '咖啡馆');
INSERT INTO tb_user_point_flow(order_no, trade_type, num) VALUES ('LC1', 1, 10), ('LC2', 1, 20), ('LC3', -1, 30), ('LC4', 1, 40), ('LC5', -1, 50)");
            // Redis is flushed once at start-up, so cached query configs, results and cache
            // parameters from earlier runs cannot answer requests.
            CreateClient();
            RedisHelper.Instance.NodesServerManager.FlushDb();
        }

        /// <summary>
        /// SQL Server 不在本机：租户作用域的 IRepository 换成记录 SQL 的替身，其上下文在 MariaDB 上
        /// </summary>
        protected override IHost CreateHost(IHostBuilder builder)
        {
            // The double is registered per lifetime scope, so each request scope gets its own
            // double and its own DbContext.
            builder.ConfigureContainer<ContainerBuilder>(container => container.RegisterType<TenantRepositoryDouble>().As<IRepository>().InstancePerLifetimeScope());
            builder.ConfigureLogging(logging => logging.AddProvider(new CapturingLoggerProvider()));
            return base.CreateHost(builder);
        }

        /// <summary>
        /// Only the middle segment carries data: the payload as JSON, base64url-encoded by trimming
        /// '=' padding and mapping '+' to '-' and '/' to '_'. The first and last segments are fixed
        /// text.
        /// </summary>
        public static string Token(object payload) =>
            "h." + Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload))).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".s";

        /// <summary>
        /// Each call opens and disposes its own connection, bypassing the app. Statements joined by
        /// ';' run as one command.
        /// </summary>
        public static void Sql(string sql, object param = null)
        {
            using var conn = new MySqlConnection(ConnectionString);
            conn.Execute(sql, param);
        }

        public static T Scalar<T>(string sql, object param = null)
        {
            using var conn = new MySqlConnection(ConnectionString);
            return conn.ExecuteScalar<T>(sql, param);
        }

        /// <summary>
        /// 新增一条低代码查询配置（module 默认 ERP，db_type 默认 MySQL）
        /// </summary>
        public static void AddQuery(string name, string fields = "", string tables = "", string where = "", int module = 1, string sumFields = "", string groupFields = "", string sql = "", int? ttl = null, bool multidata = false, int dbType = 2)
        {
            Sql(@"INSERT INTO lowcode_query(module, query_name, query_fields, query_tables, query_sum_fields, query_group_fields, query_where, query_sql, is_enabled, db_type, cache_ttl, is_multidata, create_time)
VALUES (@module, @name, @fields, @tables, @sumFields, @groupFields, @where, @sql, 1, @dbType, @ttl, @multidata, NOW())", new { module, name, fields, tables, sumFields, groupFields, where, sql, dbType, ttl, multidata });
        }

        /// <summary>
        /// 以 ClientGuid 租户与 token 用户（未给时为员工）发请求，返回响应正文
        /// </summary>
        public async Task<string> SendAsync(HttpMethod method, string path, object body = null, string token = null, IDictionary<string, string> headers = null)
        {
            var request = new HttpRequestMessage(method, path);
            // An Authorization header is always sent, so a null token means the staff user, never
            // an anonymous caller.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token ?? StaffToken);
            // ClientGuid goes in first and caller headers overwrite by key, so a test can replace
            // a header without it being added twice.
            var allHeaders = new Dictionary<string, string> { ["ClientGuid"] = TenantId };
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                allHeaders[header.Key] = header.Value;
            }
            foreach (var header in allHeaders)
            {
                request.Headers.Add(header.Key, header.Value);
            }
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }
            // The status code is not checked, so error responses come back as body text for the
            // tests to inspect.
            var response = await CreateClient().SendAsync(request);
            return await response.Content.ReadAsStringAsync();
        }

        public async Task<JObject> PostAsync(string path, object body, string token = null, IDictionary<string, string> headers = null)
        {
            return JObject.Parse(await SendAsync(HttpMethod.Post, path, body, token, headers));
        }

        public Task<string> GetAsync(string path, string token = null, IDictionary<string, string> headers = null)
        {
            return SendAsync(HttpMethod.Get, path, null, token, headers);
        }
    }

    /// <summary>
    /// 收集宿主写出的日志行（消息服务替身把消息写到日志）
    /// </summary>
    public class CapturingLoggerProvider : ILoggerProvider, ILogger
    {
        /// <summary>
        /// Lines is static so tests can read it without the provider instance. It is a
        /// ConcurrentQueue because requests may log from several threads.
        /// </summary>
        public static ConcurrentQueue<string> Lines { get; } = new();

        public ILogger CreateLogger(string categoryName) => this;

        public IDisposable BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        /// <summary>
        /// Only the formatted message is kept, whatever the category; Log itself does not check the
        /// level.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) => Lines.Enqueue(formatter(state, exception));

        public void Dispose()
        {
        }
    }

    public class TenantRepositoryDouble : IRepository
    {
        /// <summary>
        /// Executed is static and never cleared, so tests look only at its last entry.
        /// </summary>
        public static List<string> Executed { get; } = new();

        /// <summary>
        /// The double holds a real EF context on MariaDB; AutoDetect asks the server for its
        /// version when the double is built.
        /// </summary>
        public DbContext DbContext { get; } = new EfCoreDbContext(new DbContextOptionsBuilder<EfCoreDbContext>().UseMySql(HostFixture.ConnectionString, ServerVersion.AutoDetect(HostFixture.ConnectionString)).Options);

        /// <summary>
        /// SqlQuery records the SQL and its parameters as JSON and returns an empty table, so list
        /// queries routed here return no rows. The other raw-SQL calls throw.
        /// </summary>
        public DataTable SqlQuery(string sql, object param = null)
        {
            Executed.Add(sql + " | " + JsonConvert.SerializeObject(param));
            return new DataTable();
        }

        public int ExecuteSqlRaw(string sql, object param = null) => throw new NotSupportedException();

        public T ExecuteSqlScalar<T>(string sql, object param = null) => throw new NotSupportedException();

        public List<T> SqlQueryAnonymousType<T>(string sql, T template, object param = null) => throw new NotSupportedException();
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }
}
