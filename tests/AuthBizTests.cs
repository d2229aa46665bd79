/*
 * Drives the authorization-request flow through the shared host. The constructor runs before each
 * test and reseeds users 7 and 20–24 with different links to store 1, but leaves erp_auth_biz_log
 * alone, so each test finds its own requests by the id CreateAsync returns. CreateAsync posts a
 * request and converts its code to an id; GetAsync and AuditAsync then read and decide it. Every
 * call sends an X-Forwarded-For address, which the check endpoint compares. Notifications are read
 * back from CapturingLoggerProvider.Lines.
 */
using Newtonsoft.Json.Linq;
using Xunit;
using static ELROLIN.Common.Web.Tests.HostFixture;

namespace ELROLIN.Common.Web.Tests
{
    [Collection("host")]
    public class AuthBizTests
    {
        private readonly HostFixture _host;

        // 20 本店有授权菜单；21 有菜单但属二号店；22 本店无菜单；23 经 custom_store_ids、24 经角色门店可管一号店
        private static readonly string Approver = Token(new { user_id = 20, user_name = "李四", store_id = 1, org_id = TenantId });
        private static readonly string OtherStoreApprover = Token(new { user_id = 21, user_name = "王五", store_id = 2, org_id = TenantId });
        private static readonly string StoreUserWithoutRight = Token(new { user_id = 22, user_name = "赵六", store_id = 1, org_id = TenantId });
        private static readonly string RoleStoreApprover = Token(new { user_id = 24, user_name = "钱八", store_id = 2, org_id = TenantId });

        public AuthBizTests(HostFixture host)
        {
            _host = host;
            // User 7 is StaffToken's user and has no role, so requests sent without a token come
            // from a non-approver. Roles 100 and 101 hold menu 1 and role 200 holds none, while
            // erp_sys_role_store gives role 101 store 1. Only users 20, 21 and 23 have an
            // mp_open_id.
            Sql(@"DELETE FROM erp_sys_user; DELETE FROM erp_sys_user_role; DELETE FROM erp_sys_role_menu_rel; DELETE FROM erp_sys_model_menu; DELETE FROM erp_sys_role_store;
INSERT INTO erp_sys_user(id, mp_open_id, store_id, custom_store_ids) VALUES (7, NULL, 1, NULL), (20, 'oid-20', 1, NULL), (21, 'oid-21', 2, NULL), (22, NULL, 1, NULL), (23, 'oid-23', 2, '3,1'), (24, NULL, 2, '');
INSERT INTO erp_sys_user_role(sysuser_id, role_id) VALUES (20, 100), (21, 100), (22, 200), (23, 100), (24, 101);
INSERT INTO erp_sys_model_menu(id, model, serial_no) VALUES (1, 1, 'SaleOrderGoodsReturn');
INSERT INTO erp_sys_role_menu_rel(role_id, menu_id) VALUES (100, 1), (101, 1);
INSERT INTO erp_sys_role_store(role_id, store_id) VALUES (101, 1);");
        }

        /// <summary>
        /// Without a token the staff user 7 asks, so the request stays pending. The code is the raw
        /// response body, and ConvertAuthCodeToId turns it into the numeric id that the other
        /// endpoints take.
        /// </summary>
        private async Task<(string code, long id)> CreateAsync(string token = null, string ip = "10.0.0.1")
        {
            var code = await _host.SendAsync(HttpMethod.Post, "/api/CreateAuthRequest?storeId=1&module=1&bizType=1&content=%7B%7D&bizNo=SO1", token: token, headers: new Dictionary<string, string> { ["X-Forwarded-For"] = ip });
            return (code, long.Parse(await _host.GetAsync("/api/ConvertAuthCodeToId?code=" + code)));
        }

        private async Task<JObject> GetAsync(string path, string token = null, string ip = "10.0.0.1") =>
            JObject.Parse(await _host.GetAsync(path, token, new Dictionary<string, string> { ["X-Forwarded-For"] = ip }));

        /// <summary>
        /// Status 2 approves, as the tests read it back later; tests pass 3 to reject.
        /// </summary>
        private Task<JObject> AuditAsync(long id, string token, int status = 2) =>
            _host.PostAsync($"/api/AuditAuthRequest?id={id}&status={status}&reason=ok", new { }, token);

        [Fact]
        public async Task Request_ByAnApprover_IsApprovedAtOnceAndNobodyIsTold()
        {
            // Lines is static and keeps the output of earlier requests, so it is emptied first.
            CapturingLoggerProvider.Lines.Clear();

            var (_, id) = await CreateAsync(Approver);

            var request = await GetAsync($"/api/GetAuthRequest?id={id}");
            // The requester can approve for store 1, so the request is stored as approved (2) with
            // the requester's own id, 20, as approver.
            Assert.Equal((2, 20L, "一号店"), ((int)request["data"]["auth_status"], (long)request["data"]["auth_user_id"], (string)request["data"]["store_name"]));
            Assert.DoesNotContain(CapturingLoggerProvider.Lines, line => line.StartsWith("In-box message") || line.StartsWith("WXMP"));
        }

        [Fact]
        public async Task Request_OtherwiseWaits_AndTheStoresApproversAreTold()
        {
            CapturingLoggerProvider.Lines.Clear();

            var (_, id) = await CreateAsync();

            var request = await GetAsync($"/api/GetAuthRequest?id={id}");
            Assert.Equal(1, (int)request["data"]["auth_status"]);
            // Users 20 (home store 1), 23 (custom_store_ids) and 24 (role store) are told. User 21
            // manages only store 2 and user 22 lacks the menu, so neither is told.
            Assert.Contains(CapturingLoggerProvider.Lines, line => line.StartsWith("In-box message") && line.Contains("users=20,23,24") && line.Contains("一号店张三 请求您对 销售退货 进行授权"));
            // WXMP lines go only to recipients with an mp_open_id, so user 24 drops out. The id is
            // cut from the text after "openId=" and sorted, since the order of the lines is not
            // fixed.
            Assert.Equal(new[] { "oid-20", "oid-23" }, CapturingLoggerProvider.Lines.Where(line => line.StartsWith("WXMP")).Select(line => line.Split("openId=")[1].Split(' ')[0]).OrderBy(x => x));
        }

        [Fact]
        public async Task Audit_RefusesOtherStoresUsersWithoutTheRightAndDecidedRequests()
        {
            var (_, id) = await CreateAsync();

            // Order matters: both refusals leave the request pending for the approval that
            // follows, and the last call shows that a decided request is refused. User 21 fails
            // the store check; user 22 passes it but lacks the menu.
            Assert.Equal("非该门店可管理账号不可授权", (string)(await AuditAsync(id, OtherStoreApprover))["message"]);
            Assert.Equal("当前账号无授权权限", (string)(await AuditAsync(id, StoreUserWithoutRight))["message"]);
            Assert.True((bool)(await AuditAsync(id, Approver))["success"]);
            Assert.Equal("授权请求已处理", (string)(await AuditAsync(id, Approver))["message"]);
            Assert.Equal(20L, Scalar<long>("SELECT auth_user_id FROM erp_auth_biz_log WHERE id = @id AND auth_status = 2", new { id }));
        }

        [Fact]
        public async Task Check_GivesPendingRejectedAndApproved_AndRefusesAnotherUserOrIp()
        {
            var (pendingCode, _) = await CreateAsync();
            var (rejectedCode, rejectedId) = await CreateAsync();
            var (approvedCode, approvedId) = await CreateAsync();
            await AuditAsync(rejectedId, RoleStoreApprover, status: 3);
            await AuditAsync(approvedId, Approver);

            // A pending request gives code -1, a rejected one gives code 1, and an approved one
            // gives the approver id 20 as data.
            Assert.Equal(-1, (int)(await GetAsync("/api/CheckAuthRequest?code=" + pendingCode))["code"]);
            var rejected = await GetAsync("/api/CheckAuthRequest?code=" + rejectedCode);
            Assert.Equal(("授权请求已被拒绝", 1), ((string)rejected["message"], (int)rejected["code"]));
            Assert.Equal(20L, (long)(await GetAsync("/api/CheckAuthRequest?code=" + approvedCode))["data"]);
            // Only the creating user (7, not approver 20) may check a code, and only from the
            // address that created it.
            Assert.Equal("非当前用户的授权请求", (string)(await GetAsync("/api/CheckAuthRequest?code=" + approvedCode, Approver))["message"]);
            Assert.Equal("发起授权请求IP发生变化", (string)(await GetAsync("/api/CheckAuthRequest?code=" + approvedCode, ip: "10.0.0.2"))["message"]);
        }

        [Fact]
        public async Task UpdateBizNo_WritesTheRow_AndAnUnknownCodeHasNoId()
        {
            var (_, id) = await CreateAsync();

            // UpdateBizNo answers with a bare true or false. An unknown code converts to an empty
            // body instead of an id.
            Assert.Equal("true", await _host.SendAsync(HttpMethod.Post, $"/api/UpdateBizNo?id={id}&bizNo=SO2"));
            Assert.Equal("SO2", Scalar<string>("SELECT biz_no FROM erp_auth_biz_log WHERE id = @id", new { id }));
            Assert.Equal("false", await _host.SendAsync(HttpMethod.Post, "/api/UpdateBizNo?id=999999&bizNo=SO2"));
            Assert.Equal("", await _host.GetAsync("/api/ConvertAuthCodeToId?code=no-such-code"));
        }

        [Fact]
        public async Task AuthCheck_WantsAnApprovedCode_UsableOnce()
        {
            var (code, _) = await CreateAsync(Approver);
            var body = new { order = new { amount = 500 } };

            // Without a BL-AUTH-CODE header the call is refused. With the code and the creating
            // address it runs and echoes the body, and the same code sent again is refused.
            Assert.Equal("授权信息不存在", (string)(await _host.PostAsync("/api/Refund", body, Approver))["message"]);
            var headers = new Dictionary<string, string> { ["BL-AUTH-CODE"] = code, ["X-Forwarded-For"] = "10.0.0.1" };
            Assert.Equal(500, (int)(await _host.PostAsync("/api/Refund", body, Approver, headers))["data"]["order"]["amount"]);
            Assert.Equal("授权请求已被使用", (string)(await _host.PostAsync("/api/Refund", body, Approver, headers))["message"]);
        }

        [Fact]
        public async Task AuthCheck_ContinueFunc_LetsAFalseBodyThrough_AndReportsAScriptError()
        {
            // Amount 50 passes with no code, unlike 500, so the ContinueFunc expression lets this
            // body skip the check. An empty body has no order, so evaluating the expression fails.
            Assert.True((bool)(await _host.PostAsync("/api/Refund", new { order = new { amount = 50 } }))["success"]);

            var error = await _host.PostAsync("/api/Refund", new { });
            Assert.StartsWith("执行ContinueFunc表达式出错", (string)error["message"]);
        }
    }
}
