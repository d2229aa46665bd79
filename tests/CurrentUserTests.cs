/*
 * Checks how the current user is resolved in two ways: through the host's CurrentUser and
 * CurrentMember endpoints, and by calling CurrentElreNorUser directly on a bare DefaultHttpContext
 * that carries Authorization and ClientGuid headers.
 */
using ELROLIN.Common.Web.Extensions;
using ELROLIN.Core.Exceptions;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Xunit;
using static ELROLIN.Common.Web.Tests.HostFixture;

namespace ELROLIN.Common.Web.Tests
{
    [Collection("host")]
    public class CurrentUserTests
    {
        private readonly HostFixture _host;

        public CurrentUserTests(HostFixture host)
        {
            _host = host;
        }

        [Fact]
        public async Task UserContext_GivesTheStaffUserAndTheMallMember()
        {
            // No token is passed, so SendAsync uses the staff token of user 7 in store 1.
            var staff = JObject.Parse(await _host.GetAsync("/api/CurrentUser"));
            Assert.Equal((7L, 1L, TenantId), ((long)staff["userId"], (long)staff["storeId"], (string)staff["orgId"]));

            var member = JObject.Parse(await _host.GetAsync("/api/CurrentMember", MemberToken));
            Assert.Equal(("oid-9", true), ((string)member["openId"], (bool)member["isMember"]));
        }

        /// <summary>
        /// No host or middleware runs on this context. The default ClientGuid equals the org_id in
        /// the fixture's tokens, so only the token varies between calls.
        /// </summary>
        private static HttpContext Request(string authorization, string clientGuid = TenantId)
        {
            var context = new DefaultHttpContext();
            context.Request.Headers["Authorization"] = authorization;
            context.Request.Headers["ClientGuid"] = clientGuid;
            return context;
        }

        [Fact]
        public void CurrentElreNorUser_ReadsTheTokenWithOrWithoutBearer_AndNullForAMalformedOne()
        {
            Assert.Equal("oid-9", Request("Bearer " + MemberToken).CurrentElreNorUser().OpenId);
            Assert.Equal(9L, Request(MemberToken).CurrentElreNorUser().UserId);
            Assert.Null(Request("Bearer not-a-token").CurrentElreNorUser());
        }

        [Fact]
        public void CurrentElreNorUser_RefusesAClientGuidOtherThanTheTokensOrg()
        {
            // A freshly generated Guid cannot match the tokens' org_id.
            var ex = Assert.Throws<ELROLINException>(() => Request(MemberToken, Guid.NewGuid().ToString()).CurrentElreNorUser());

            Assert.Equal(401, ex.HttpStatusCode);
        }
    }
}
