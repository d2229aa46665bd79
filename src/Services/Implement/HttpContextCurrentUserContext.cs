using System;
using ELROLIN.AspNetCore.Mvc.Extensions;
using ELROLIN.Common.Base.Models;
using ELROLIN.Common.Web.Extensions;
using ELROLIN.Core.Domain;
using ELROLIN.Core.Exceptions;
using Microsoft.AspNetCore.Http;

namespace ELROLIN.Common.Web.Services.Implement
{
    /// <summary>
    /// 基于 HttpContext 的当前用户上下文实现
    /// </summary>
    public class HttpContextCurrentUserContext : ICurrentUserContext
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        private HttpContext HttpContext => _httpContextAccessor?.HttpContext;

        public HttpContextCurrentUserContext(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public Guid TenantId
        {
            get
            {
                // Reading is lazy on each access, so a missing or malformed customer id throws
                // here and not at construction.
                var customerId = HttpContext?.CurrentCustomerId();

                if (string.IsNullOrEmpty(customerId))
                {
                    throw new ELROLINException("无法获取当前租户ID");
                }

                if (!Guid.TryParse(customerId, out var tenantId))
                {
                    throw new ELROLINException($"租户ID格式错误: {customerId}");
                }

                return tenantId;
            }
        }

        public CurrentUserInfo GetCurrentUser(bool isMallUser = false)
        {
            if (!isMallUser)
            {
                return (HttpContext?.CurrentUser()).From();
            }

            var user = HttpContext?.CurrentMallUser();
            if (user == null)
            {
                return null;
            }

            // The mall user's OrgId is overwritten with the request tenant, so this path throws
            // whenever the tenant id is missing.
            user.OrgId = TenantId;
            return user.From();
        }

        public CurrentElreNorUser GetCurrentElreNorUser()
        {
            var user = HttpContext?.CurrentElreNorUser();
            // A tenant is enforced only when the credential carries one; an empty OrgId skips the
            // check. A mismatch results in a 401.
            if (user != null && user.OrgId != Guid.Empty && user.OrgId != TenantId)
            {
                throw new ELROLINException("非法访问：客户端租户上下文与会员凭据不一致", EnumStateCode.Unauthorized, 401);
            }

            return user;
        }

        public CurrentUserInfo GetOperationUser()
        {
            return (HttpContext?.CurrentOperationUser()).From();
        }
    }
}
