/*
 * Integration tests against a shared HostFixture, whose static Sql, Scalar, TenantId and
 * ConnectionString members are used directly. One test posts to an endpoint and reads back the
 * newest operate-log row. Another reads the tenant's organisation domain over HTTP. A third has
 * ReturnOrderDeductPoint run its own offset query against mall tables in MySQL.
 */
using ELROLIN.Common.Web.Services.ReturnOrderPoint;
using ELROLIN.EntityFrameworkCore.DbContexts;
using ELROLIN.EntityFrameworkCore.Extensions;
using ELROLIN.EntityFrameworkCore.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static ELROLIN.Common.Web.Tests.HostFixture;

namespace ELROLIN.Common.Web.Tests
{
    /// <summary>
    /// xUnit gives all classes in the "host" collection one fixture instance and does not run them
    /// in parallel, so the shared tables are not raced.
    /// </summary>
    [Collection("host")]
    public class WebPartsTests
    {
        private readonly HostFixture _host;

        public WebPartsTests(HostFixture host)
        {
            _host = host;
        }

        [Fact]
        public async Task OperateLog_WritesTheRowBeforeTheAction_AndCompletesItWithTheResponse()
        {
            // The expected row shows the BL-SID header stored as store_id and the X-Forwarded-For
            // address stored as source_ip.
            var response = await _host.PostAsync("/api/SaveWithLog", new { a = 1 }, headers: new Dictionary<string, string> { ["BL-SID"] = "3", ["X-Forwarded-For"] = "10.0.0.9" });

            Assert.True((bool)response["success"]);
            // CONCAT_WS joins the columns with '|'. The boolean complete_time IS NOT NULL renders
            // as 1, which shows the row was completed with the response after the action.
            var row = Scalar<string>(@"SELECT CONCAT_WS('|', action_url, source_biz_name, emp_id, emp_name, source_ip, store_id, request_content, complete_time IS NOT NULL, response_content)
FROM erp_operate_log ORDER BY id DESC LIMIT 1");
            Assert.Equal("http://localhost/api/SaveWithLog|0 示例操作|7|张三|10.0.0.9|3|{\"a\":1}|1|{\"Success\":true,\"Code\":200,\"Message\":null,\"Data\":{\"a\":1}}", row);
        }

        [Fact]
        public async Task OrgDomainName_IsTheTenantsUOrgRow_OrNothing()
        {
            // Clearing u_org first leaves the tenant's row as the only one that can match.
            Sql("DELETE FROM u_org; INSERT INTO u_org(id, org_domain) VALUES (@id, 'demo.example.com')", new { id = TenantId });

            Assert.Equal("demo.example.com", await _host.GetAsync("/api/OrgDomainName"));
            // A ClientGuid naming a different tenant finds no u_org row, and the endpoint returns
            // an empty string rather than failing.
            Assert.Equal("", await _host.GetAsync("/api/OrgDomainName", headers: new Dictionary<string, string> { ["ClientGuid"] = TenantId.ToUpper().Replace('1', '2') }));
        }

        [Fact]
        public void ReturnOrderDeductPoint_RunsItsOwnQueryOnTheMallTables()
        {
            // The order has 200 received and −50 refunded. The sale RP-SO1 has flows of 40 (type
            // −1) and 20 (type 1), and the earlier return RP-RT0 has flows of 4 (type 1) and 2
            // (type −1).
            Sql(@"DELETE FROM tb_sto_order; DELETE FROM tb_sto_order_returns; DELETE FROM tb_user_point_flow WHERE order_no LIKE 'RP%';
INSERT INTO tb_sto_order(serial_no, rece_amount, refund_amount) VALUES ('RP-SO1', 200, -50);
INSERT INTO tb_sto_order_returns(serial_no, order_no) VALUES ('RP-RT0', 'RP-SO1');
INSERT INTO tb_user_point_flow(order_no, trade_type, num) VALUES ('RP-SO1', -1, 40), ('RP-SO1', 1, 20), ('RP-RT0', 1, 4), ('RP-RT0', -1, 2)");
            // 商城应用自己注册 MySQL 上的 EfCoreDbContext
            var services = new ServiceCollection();
            // This uses a fresh container separate from the host, registering the context on MySQL
            // the way a consuming application would.
            services.AddDbContext<EfCoreDbContext>(options => options.UseMySql(ConnectionString, ServerVersion.AutoDetect(ConnectionString)));
            services.AddEFCoreRespository();
            using var provider = services.BuildServiceProvider();
            var repository = provider.GetRequiredService<IRepository>();

            // Read against the seeded rows, the tuple takes 200 and −50 from the order, 20 and 40
            // from the sale's flows, and 2 and 4 from the earlier return's flows.
            Assert.Equal((true, 200m, -50m, 20, 2, 40, 4), ReturnOrderPointService.QueryOrderReturnOffset(repository, "RP-SO1"));
            Assert.False(ReturnOrderPointService.QueryOrderReturnOffset(repository, "RP-NONE").found);

            var store = new RecordingPointStore { Balance = 100 };
            // Without a tuple, the service queries the offset itself. It reaches the same 6 points
            // as the offline test because 40 and 4 feed the same calculation.
            ReturnOrderPointService.ReturnOrderDeductPoint(repository, store, 8, "RP-SO1", "RP-RT1", 77);
            Assert.Equal(new[] { "flow 8 6 106 RP-RT1 77", "record 8 6 501 PF501 商城退货返还下单抵扣积分:6", "card 8 106" }, store.Writes);
        }
    }
}
