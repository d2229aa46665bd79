/*
 * Runs the low-code query endpoints end to end. Each test stores a lowcode_query row with
 * AddQuery, posts to ExecQuery, ExecQueryPaging, ExecGroupQuery, ExecMultidataQuery or
 * GetOptionsByQuery, and checks the rows against the stores and LC point-flow rows seeded by
 * HostFixture. lowcode_query is emptied only when the fixture starts, so each query name is used
 * by a single test. Tests that change shared state (a store name, a menu row, a connection string)
 * restore it in finally, so later tests still see the seed.
 */
using ELROLIN.Common.Web.Services.Implement;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;
using static ELROLIN.Common.Web.Tests.HostFixture;

namespace ELROLIN.Common.Web.Tests
{
    [Collection("host")]
    public class LowCodeQueryTests
    {
        private readonly HostFixture _host;

        public LowCodeQueryTests(HostFixture host)
        {
            _host = host;
        }

        /// <summary>
        /// The property names match what the endpoint binds; a null Oper or ValueSource is sent as
        /// JSON null.
        /// </summary>
        private static object Param(string name, object value, string oper = null, string valueSource = null) => new { Name = name, Value = value, Oper = oper, ValueSource = valueSource };

        /// <summary>
        /// Ids are read as strings, so expectations are written as "1", not 1.
        /// </summary>
        private static IEnumerable<string> Ids(JToken rows) => rows.Select(r => (string)r["id"]);

        [Fact]
        public async Task ListAndSingleResult_UseTheSessionUserAndOptionalBlocks()
        {
            // The staff user is 7, so id < 7 - 4 keeps stores 1 and 2. The {{if @x}} block is
            // dropped when no x is passed.
            AddQuery("lc_stores", "id, name", "erp_sto_store", "id < @_CURRENT_USER_ID - 4 {{if @x}} AND name = @x {{endif}}");

            var list = await _host.PostAsync("/api/ExecQuery", new { Name = "lc_stores" });
            Assert.Equal(new[] { "1", "2" }, Ids(list["data"]));

            // Passing x adds the name filter, and IsSingleResult returns one object instead of an
            // array.
            var single = await _host.PostAsync("/api/ExecQuery", new { Name = "lc_stores", IsSingleResult = true, Params = new[] { Param("x", "二号店") } });
            Assert.Equal("2", (string)single["data"]["id"]);

            // Without a where clause all five stores come back.
            AddQuery("lc_no_where", "id", "erp_sto_store", where: null);
            var all = await _host.PostAsync("/api/ExecQuery", new { Name = "lc_no_where" });
            Assert.Equal(new[] { "1", "2", "3", "4", "5" }, Ids(all["data"]));
        }

        [Fact]
        public async Task InWithACommaList_OrLikeCutByJieba_AndIncludeAttachedLeft()
        {
            AddQuery("lc_in", "id", "erp_sto_store", "id IN (@ids)");
            AddQuery("lc_include", "id", "erp_sto_store", "name LIKE @name");
            AddQuery("lc_orlike", "id", "erp_sto_store", "(name orlike @kw)");

            // The in operator splits "1,3" into a list of values.
            var inList = await _host.PostAsync("/api/ExecQuery", new { Name = "lc_in", Params = new[] { Param("ids", "1,3", "in") } });
            Assert.Equal(new[] { "1", "3" }, Ids(inList["data"]));

            // 新华图书 → 新华 | 图书
            var orLike = await _host.PostAsync("/api/ExecQuery", new { Name = "lc_orlike", Params = new[] { Param("kw", "新华图书", "orlike") } });
            // The names of stores 3 and 4 each contain one of the two pieces.
            Assert.Equal(new[] { "3", "4" }, Ids(orLike["data"]));

            // left：以值开头（一号店、二号店都不以“号”开头）
            var startsWith = await _host.PostAsync("/api/ExecQuery", new { Name = "lc_include", Params = new[] { new { Name = "name", Value = "号", Oper = "include", Attach = new[] { "left" } } } });
            Assert.Empty(startsWith["data"]);
        }

        [Fact]
        public async Task InWithMoreThanAThousandValues_GoesThroughATemporaryTable_InListAndPaging()
        {
            AddQuery("lc_in_many", "id", "erp_sto_store", "id IN (@ids)");
            // Range(2, 1500) gives ids 2 to 1501, more than a thousand values; only stores 2–5
            // exist among them.
            var ids = string.Join(",", Enumerable.Range(2, 1500));

            var list = await _host.PostAsync("/api/ExecQuery", new { Name = "lc_in_many", Params = new[] { Param("ids", ids, "in") } });
            Assert.Equal(new[] { "2", "3", "4", "5" }, Ids(list["data"]));

            // Page 2 of size 3 over 4 matches holds only id 5, while totalRow still counts all 4;
            // the list and the page both go through the temporary table.
            var page = await _host.PostAsync("/api/ExecQueryPaging", new { Name = "lc_in_many", PageNo = 2, PageSize = 3, Params = new[] { Param("ids", ids, "in") } });
            Assert.Equal(4, (int)page["data"]["totalRow"]);
            Assert.Equal(new[] { "5" }, Ids(page["data"]["pageData"]));
        }

        [Fact]
        public async Task CacheValueSource_ReadsTheTenantRedis_AndRefusesAMissingKey()
        {
            AddQuery("lc_cache_param", "id", "erp_sto_store", "id = @sid");
            // A cache-sourced parameter is looked up under "ump_cacheapi:" plus the passed value,
            // so "k-store" reads "3" and the query filters to store 3.
            RedisHelper.Set("ump_cacheapi:k-store", "3");

            var found = await _host.PostAsync("/api/ExecQuery", new { Name = "lc_cache_param", Params = new[] { Param("sid", "k-store", valueSource: "cache") } });
            Assert.Equal(new[] { "3" }, Ids(found["data"]));

            var missing = await _host.PostAsync("/api/ExecQuery", new { Name = "lc_cache_param", Params = new[] { Param("sid", "k-none", valueSource: "cache") } });
            // A missing key fails the call with a message that names the parameter.
            Assert.False((bool)missing["success"]);
            Assert.Equal("缓存参数:sid不存在或已过期", (string)missing["message"]);
        }

        [Fact]
        public async Task GroupQuery_SumsPerGroup()
        {
            AddQuery("lc_group", where: "order_no LIKE 'LC%'", tables: "tb_user_point_flow", sumFields: "trade_type, SUM(num) AS num", groupFields: "trade_type");

            // Only sum and group fields are set. trade_type 1 sums 10 + 20 + 40 = 70 and
            // trade_type -1 sums 30 + 50 = 80, ordered by the OrderBy sent with the request.
            var result = await _host.PostAsync("/api/ExecGroupQuery", new { Name = "lc_group", OrderBy = "ORDER BY trade_type" });

            Assert.Equal(new[] { "-1:80", "1:70" }, result["data"].Select(r => $"{r["trade_type"]}:{r["num"]}"));
        }

        [Fact]
        public async Task PagingQuery_GivesThePageTotalRowAndTotals_AndRefusesPageZero()
        {
            AddQuery("lc_paging", "order_no, num", "tb_user_point_flow", "order_no LIKE 'LC%'", sumFields: "SUM(num) AS num");

            var page = await _host.PostAsync("/api/ExecQueryPaging", new { Name = "lc_paging", PageNo = 2, PageSize = 2, OrderBy = "ORDER BY order_no" });
            // Ordered by order_no, page 2 of size 2 holds LC3 and LC4. totalRow counts all 5, and
            // totalData sums every row, 10 + 20 + 30 + 40 + 50 = 150, not just the page.
            Assert.Equal(new[] { "LC3", "LC4" }, page["data"]["pageData"].Select(r => (string)r["order_no"]));
            Assert.Equal(5, (int)page["data"]["totalRow"]);
            Assert.Equal("150", (string)page["data"]["totalData"][0]["num"]);

            AddQuery("lc_paging_no_where", "id", "erp_sto_store", where: null);
            var noWhere = await _host.PostAsync("/api/ExecQueryPaging", new { Name = "lc_paging_no_where", PageNo = 1, PageSize = 2 });
            // Paging also works with no where clause and no OrderBy.
            Assert.Equal(new[] { "1", "2" }, Ids(noWhere["data"]["pageData"]));

            // {{PAGER}} 子查询，where 自带排序且未传 OrderBy
            AddQuery("lc_pager", "id", "(SELECT id FROM erp_sto_store ORDER BY id DESC {{PAGER}}) t", "id > 0 ORDER BY id DESC");
            var pager = await _host.PostAsync("/api/ExecQueryPaging", new { Name = "lc_pager", PageNo = 1, PageSize = 2 });
            // The pager lands inside the subquery, so the page follows its descending order (5,
            // then 4) and totalRow is still 5.
            Assert.Equal(new[] { "5", "4" }, Ids(pager["data"]["pageData"]));
            Assert.Equal(5, (int)pager["data"]["totalRow"]);

            var zero = await _host.PostAsync("/api/ExecQueryPaging", new { Name = "lc_paging", PageNo = 0, PageSize = 2 });
            Assert.False((bool)zero["success"]);
            Assert.Equal("PageNo不能小于等于0", (string)zero["message"]);
        }

        [Fact]
        public async Task MultidataQuery_ReturnsOneTablePerSelect()
        {
            AddQuery("lc_multi", multidata: true, sql: "SELECT id, name FROM erp_sto_store WHERE id = @id; SELECT COUNT(1) AS cnt FROM tb_user_point_flow WHERE order_no LIKE 'LC%'; select name FROM erp_sto_store WHERE id = 1");

            // Each statement becomes a table named query1, query2 or query3 by position, the
            // lowercase select included. @id 4 picks store 4, and the second statement counts the
            // 5 LC rows.
            var result = await _host.PostAsync("/api/ExecMultidataQuery", new { Name = "lc_multi", Params = new[] { Param("id", 4) } });

            Assert.Equal("图书城", (string)result["data"]["query1"][0]["name"]);
            Assert.Equal("5", (string)result["data"]["query2"][0]["cnt"]);
            Assert.Equal("一号店", (string)result["data"]["query3"][0]["name"]);
        }

        [Fact]
        public async Task OptionsByQueryString_TakesTheOperatorAfterTheBar()
        {
            AddQuery("lc_options", "id", "erp_sto_store", "name LIKE @name");

            // The query string carries value and operator as value|operator, with 号 escaped.
            // include matches names containing it, stores 1 and 2, returned under data.report.
            var result = JObject.Parse(await _host.GetAsync("/api/GetOptionsByQuery?name=" + Uri.EscapeDataString("号") + "|include&query_name=lc_options"));

            Assert.Equal(new[] { "1", "2" }, Ids(result["data"]["report"]));
        }

        [Fact]
        public async Task OnlineMallModule_UsesTheMembersOpenId_AndRefusesUnboundMembersAndOtherModules()
        {
            // Module 6 takes the member user 9, so id = 9 - 8 keeps store 1; the open id comes
            // from the token.
            AddQuery("lc_member", "id, @_CURRENT_OPEN_ID AS open_id", "erp_sto_store", "id = @_CURRENT_USER_ID - 8", module: 6);
            AddQuery("lc_open_id_elsewhere", "id", "erp_sto_store", "name = @_CURRENT_OPEN_ID", module: 1);

            var member = await _host.PostAsync("/api/ExecQuery", new { Name = "lc_member" }, MemberToken);
            Assert.Equal("1", (string)member["data"][0]["id"]);
            Assert.Equal("oid-9", (string)member["data"][0]["open_id"]);

            // need_bind_mobile 1 makes the same member unbound, so the call is refused.
            var unbound = await _host.PostAsync("/api/ExecQuery", new { Name = "lc_member" }, Token(new { user_id = 9, org_id = TenantId, open_id = "oid-9", need_bind_mobile = 1 }));
            Assert.Equal("请先绑定手机号", (string)unbound["message"]);

            var elsewhere = await _host.PostAsync("/api/ExecQuery", new { Name = "lc_open_id_elsewhere" }, MemberToken);
            // The open-id variable is refused in any other module, here module 1.
            Assert.Equal("会话变量@_CURRENT_OPEN_ID仅支持蓝粤线上商城(module=6)", (string)elsewhere["message"]);
        }

        [Fact]
        public async Task SystemModule_RunsOnTheOpConnectionWithTheOperationUser()
        {
            AddQuery("lc_system", "@_CURRENT_USER_ID AS user_id, name", "erp_sto_store", "id = 1", module: 2);
            AddQuery("lc_erp", "name", "erp_sto_store", "id = 1", module: 1);
            var configuration = _host.Services.GetRequiredService<IConfiguration>();
            var erpConnectionString = configuration["ConnectionStrings:ERP_MySql"];
            // The ERP connection string points at a database that does not exist. The module 2
            // query still answers with staff user 7, so it does not use that connection, while the
            // module 1 query fails; the app picks up the change without a restart.
            configuration["ConnectionStrings:ERP_MySql"] = "Server=127.0.0.1;Port=3306;Database=no_such_database;User=elrolin;Password=elrolin;";
            try
            {
                var system = await _host.PostAsync("/api/ExecQuery", new { Name = "lc_system" });
                Assert.Equal("7", (string)system["data"][0]["user_id"]);

                var erp = await _host.PostAsync("/api/ExecQuery", new { Name = "lc_erp" });
                Assert.False((bool)erp["success"]);
            }
            finally
            {
                configuration["ConnectionStrings:ERP_MySql"] = erpConnectionString;
            }
        }

        [Fact]
        public async Task CachedQuery_IsAnsweredFromRedisUntilCleared_AndTheConfigIsCachedToo()
        {
            AddQuery("lc_cached", "name", "erp_sto_store", "id = 5", ttl: 60);

            // With cache_ttl set, the second call is answered from Redis and still shows the old
            // name after the update. The query config is cached too, under
            // lowcode_query:lc_cached. Clearing the result cache by name makes the third call read
            // the database.
            var first = await _host.PostAsync("/api/ExecQuery", new { Name = "lc_cached" });
            Sql("UPDATE erp_sto_store SET name = '咖啡馆二' WHERE id = 5");
            try
            {
                var second = await _host.PostAsync("/api/ExecQuery", new { Name = "lc_cached" });
                Assert.Equal("咖啡馆", (string)first["data"][0]["name"]);
                Assert.Equal("咖啡馆", (string)second["data"][0]["name"]);
                Assert.True(RedisHelper.Exists("lowcode_query:lc_cached"));

                await LowCodeQueryManagerCacheDecorator.ClearQueryResultCacheByQueryNameAsync("lc_cached");
                var third = await _host.PostAsync("/api/ExecQuery", new { Name = "lc_cached" });
                Assert.Equal("咖啡馆二", (string)third["data"][0]["name"]);
            }
            finally
            {
                Sql("UPDATE erp_sto_store SET name = '咖啡馆' WHERE id = 5");
            }

            // An unknown query name fails with a not-found message.
            var unknown = await _host.PostAsync("/api/ExecQuery", new { Name = "lc_no_such_query" });
            Assert.Equal("未找到查询", (string)unknown["message"]);
        }

        [Fact]
        public async Task EveryCall_AddsOneToTotalCallQty()
        {
            AddQuery("lc_counted", "id", "erp_sto_store", "id = 1");

            await _host.PostAsync("/api/ExecQuery", new { Name = "lc_counted" });
            await _host.PostAsync("/api/ExecQuery", new { Name = "lc_counted" });

            // Each call adds one to total_call_qty; the row was inserted without a count, and two
            // calls give 2.
            Assert.Equal(2, Scalar<int>("SELECT total_call_qty FROM lowcode_query WHERE query_name = 'lc_counted'"));
        }

        [Fact]
        public async Task PermissionAttribute_AsksThePermissionQuery()
        {
            // The permission query counts menus whose serial_no equals auth_no. SetPromotion is
            // refused until a menu with serial store.set-promotion exists, so that is the serial
            // it asks for.
            AddQuery(PermissionChecker.PermissionQueryName, "COUNT(1) AS flag", "erp_sys_model_menu", "serial_no = @auth_no");

            var denied = await _host.PostAsync("/api/SetPromotion", new { });
            Assert.Equal("无操作权限", (string)denied["message"]);

            Sql("INSERT INTO erp_sys_model_menu(id, model, serial_no) VALUES (900, 1, 'store.set-promotion')");
            try
            {
                var allowed = await _host.PostAsync("/api/SetPromotion", new { });
                Assert.True((bool)allowed["success"]);
            }
            finally
            {
                Sql("DELETE FROM erp_sys_model_menu WHERE id = 900");
            }
        }

        [Fact]
        public async Task SqlServerTenantQuery_RunsInTheTenantScopeWithSqlServerSyntax()
        {
            // db_type 1 routes the query to the tenant IRepository, here TenantRepositoryDouble,
            // which only records the SQL. @@CURRENT_USER_ID stays in the text and is bound as
            // @CURRENT_USER_ID = 7, and an order by id is appended.
            AddQuery("lc_sqlserver_list", "id, name", "erp_sto_store", "id = @@CURRENT_USER_ID", dbType: 1);
            AddQuery("lc_sqlserver_paging", "id, name", "erp_sto_store", "id > 0", dbType: 1);

            await _host.PostAsync("/api/ExecQuery", new { Name = "lc_sqlserver_list" });
            Assert.StartsWith("SELECT id, name FROM erp_sto_store\r\nWHERE id = @@CURRENT_USER_ID  order by id", TenantRepositoryDouble.Executed.Last());
            Assert.EndsWith(" | {\"@CURRENT_USER_ID\":7}", TenantRepositoryDouble.Executed.Last());

            // OFFSET … FETCH NEXT，替身的上下文在 MariaDB 上执行
            var page = await _host.PostAsync("/api/ExecQueryPaging", new { Name = "lc_sqlserver_paging", PageNo = 2, PageSize = 2 });
            // Paging reads through the double's DbContext rather than SqlQuery, so real rows come
            // back: 5 in all, with ids 3 and 4 on page 2.
            Assert.Equal(5, (int)page["data"]["totalRow"]);
            Assert.Equal(new[] { "3", "4" }, Ids(page["data"]["pageData"]));
        }
    }
}
