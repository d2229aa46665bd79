/*
 * Exposes library services over HTTP. Each action either passes its bound arguments straight to
 * one of the three injected services and returns the service's result unchanged, or returns a
 * fixed Ok result so that an attribute filter from the library can be tried on its own route.
 * Routes are api/{action}, so each method name is its URL segment, for example POST api/ExecQuery.
 * The auth actions do not take the caller from their parameters: they add the current user from
 * HttpContext.CurrentUser() and the client address from GetClientIp(). The controller keeps no
 * state of its own beyond the injected services.
 */
using ELROLIN.AspNetCore.Mvc.Extensions;
using ELROLIN.Common.Base.Models;
using ELROLIN.Common.Web.Extensions;
using ELROLIN.Common.Web.Filters;
using ELROLIN.Common.Web.Models;
using ELROLIN.Common.Web.Models.Dtos.LowCodeQuery;
using ELROLIN.Common.Web.Models.Entitys.Auth;
using ELROLIN.Common.Web.Services.Interface;
using ELROLIN.Core.Domain;
using Microsoft.AspNetCore.Mvc;
using System.Data;

namespace ELROLIN.Common.Web.Example.Controllers
{
    /// <summary>
    /// 示例：每个动作调用库中的一个服务，或挂库中的过滤器
    /// </summary>
    [ApiController]
    [Route("api/[action]")]
    public class ExampleController : ControllerBase
    {
        private readonly ILowCodeQueryManager _lowCodeQueryManager;
        private readonly ICurrentUserContext _currentUserContext;
        private readonly IAuthBizManager _authBizManager;

        public ExampleController(ILowCodeQueryManager lowCodeQueryManager, ICurrentUserContext currentUserContext, IAuthBizManager authBizManager)
        {
            _lowCodeQueryManager = lowCodeQueryManager;
            _currentUserContext = currentUserContext;
            _authBizManager = authBizManager;
        }

        [HttpPost]
        public Task<CallResult> ExecQuery(ExecQueryAsyncInputDto inputDto) => _lowCodeQueryManager.ExecQueryAsync(inputDto);

        [HttpPost]
        public Task<CallResult> ExecGroupQuery(ExecQueryAsyncInputDto inputDto) => _lowCodeQueryManager.ExecGroupQueryAsync(inputDto);

        [HttpPost]
        public Task<PagingCallResult> ExecQueryPaging(ExecQueryPagingAsyncInputDto inputDto) => _lowCodeQueryManager.ExecQueryPagingAsync(inputDto);

        [HttpPost]
        public Task<CallResult<DataSet>> ExecMultidataQuery(ExecMultidataQueryAsyncInputDto inputDto) => _lowCodeQueryManager.ExecMultidataQueryAsync(inputDto);

        /// <summary>
        /// The service gets the raw query string, which includes the leading "?" and query_name
        /// itself, so GET api/GetOptionsByQuery?query_name=x&amp;a=1 passes "x" and
        /// "?query_name=x&amp;a=1".
        /// </summary>
        [HttpGet]
        public Task<CallResult> GetOptionsByQuery(string query_name) => _lowCodeQueryManager.GetOptionsByQueryAsync(query_name, Request.QueryString.Value);

        /// <summary>
        /// The action body does no work and only returns Ok, so any check on store.set-promotion
        /// comes from the Permission attribute.
        /// </summary>
        [HttpPost]
        [Permission("store.set-promotion")]
        public CallResult SetPromotion() => CallResult.Ok();

        [HttpGet]
        public CurrentUserInfo CurrentUser() => _currentUserContext.GetCurrentUser();

        [HttpGet]
        public CurrentElreNorUser CurrentMember() => _currentUserContext.GetCurrentElreNorUser();

        /// <summary>
        /// Under ApiController the simple-typed parameters, enums included, bind from the query
        /// string. The user and IP come from the request, so a client cannot choose them.
        /// </summary>
        [HttpPost]
        public string CreateAuthRequest(long storeId, EnumAuthModule module, EnumAuthBizType bizType, string content, string bizNo) => _authBizManager.CreateAuthRequest(storeId, HttpContext.CurrentUser(), HttpContext.GetClientIp(), module, bizType, content, bizNo);

        [HttpGet]
        public CallResult<AuthBizLog> GetAuthRequest(long id) => _authBizManager.GetAuthRequest(id);

        /// <summary>
        /// The argument order differs from CreateAuthRequest: here the user comes first and the IP
        /// comes last.
        /// </summary>
        [HttpPost]
        public CallResult AuditAuthRequest(long id, EnumAuthBizStatus status, string reason) => _authBizManager.AuditAuthRequest(HttpContext.CurrentUser(), id, status, reason, HttpContext.GetClientIp());

        [HttpGet]
        public CallResult<long> CheckAuthRequest(string code) => _authBizManager.CheckAuthRequest(HttpContext.CurrentUser(), code, HttpContext.GetClientIp());

        /// <summary>
        /// With the default output formatters, a null result is sent as 204 No Content and not as a
        /// JSON null.
        /// </summary>
        [HttpGet]
        public long? ConvertAuthCodeToId(string code) => _authBizManager.ConvertAuthCodeToId(code);

        [HttpPost]
        public bool UpdateBizNo(long id, string bizNo) => _authBizManager.UpdateBizNo(id, bizNo);

        /// <summary>
        /// With AddNewtonsoftJson the object body binds as a JObject, and Ok(body) echoes it back
        /// as Data.
        /// </summary>
        [HttpPost]
        [AuthCheck(ContinueFunc = "(function(b){return b.order.amount>100})")]
        public CallResult Refund([FromBody] object body) => CallResult.Ok(body);

        [HttpPost]
        [OperateLog(Remark = "示例操作")]
        public CallResult SaveWithLog([FromBody] object body) => CallResult.Ok(body);

        [HttpGet]
        public string OrgDomainName() => this.GetCurrentOrgDomainName();
    }
}
