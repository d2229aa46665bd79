// Stand-in for ELROLIN.AspNetCore.Mvc.Extensions (company framework, served by no registry).
// A plain sign-in stand-in: the user is read from the bearer token's JWT payload
// (user_id, user_name, store_id, org_id) and no signature is checked; the tenant is the
// ClientGuid request header.
using ELROLIN.AspNetCore.Mvc.Models;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using System.Text;

namespace ELROLIN.AspNetCore.Mvc.Extensions
{
    /// <summary>
    /// 当前请求的 HttpContext
    /// </summary>
    public static class NHttpContext
    {
        private static readonly HttpContextAccessor _accessor = new HttpContextAccessor();

        public static HttpContext Current => _accessor.HttpContext;
    }

    public static class HttpContextExtensions
    {
        /// <summary>
        /// 当前租户ID（请求头 ClientGuid）
        /// </summary>
        public static string CurrentCustomerId(this HttpContext context)
        {
            return context?.Request.Headers["ClientGuid"].ToString();
        }

        /// <summary>
        /// 当前登录用户
        /// </summary>
        public static CurrentLoginUserModel CurrentUser(this HttpContext context) => ReadTokenUser(context);

        /// <summary>
        /// 当前商城用户
        /// </summary>
        public static CurrentLoginUserModel CurrentMallUser(this HttpContext context) => ReadTokenUser(context);

        /// <summary>
        /// 当前运维用户
        /// </summary>
        public static CurrentLoginUserModel CurrentOperationUser(this HttpContext context) => ReadTokenUser(context);

        /// <summary>
        /// 客户端IP：X-Forwarded-For 的第一个地址，否则连接的远端地址
        /// </summary>
        public static string GetClientIp(this HttpContext context)
        {
            var forwarded = context.Request.Headers["X-Forwarded-For"].ToString();
            if (!string.IsNullOrWhiteSpace(forwarded))
            {
                return forwarded.Split(',')[0].Trim();
            }
            return context.Connection.RemoteIpAddress?.ToString();
        }

        private static CurrentLoginUserModel ReadTokenUser(HttpContext context)
        {
            var token = context?.Request.Headers.Authorization.ToString();
            if (string.IsNullOrWhiteSpace(token))
            {
                return null;
            }
            if (token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                token = token.Substring(7).Trim();
            }
            var parts = token.Split('.');
            if (parts.Length < 2)
            {
                return null;
            }
            try
            {
                var base64 = parts[1].Replace('-', '+').Replace('_', '/');
                base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
                var payload = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(base64)));
                return new CurrentLoginUserModel
                {
                    UserId = payload.Value<long?>("user_id") ?? 0,
                    UserName = payload.Value<string>("user_name"),
                    StoreId = payload.Value<long?>("store_id"),
                    OrgId = Guid.TryParse(payload.Value<string>("org_id"), out var orgId) ? orgId : Guid.Empty
                };
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
