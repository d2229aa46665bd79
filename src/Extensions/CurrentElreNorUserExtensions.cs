/*
 * Builds the current mall member from the request's Authorization token. The token's payload
 * segment is base64url-decoded and parsed as a JSON dictionary. The user_id, org_id, store_id,
 * open_id, union_id and need_bind_mobile claims fill a CurrentElreNorUser, and the shop store
 * comes from a separate request header. Missing or unparsable claims fall back to 0, Guid.Empty,
 * empty string or false, while a missing header, empty token or undecodable payload yields null.
 * The controller overload only forwards its HttpContext.
 */
using ELROLIN.AspNetCore.Mvc.Extensions;
using ELROLIN.Common.Base.Models;
using ELROLIN.Core.Domain;
using ELROLIN.Core.Exceptions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ELROLIN.Common.Web.Extensions
{
    public static class CurrentElreNorUserExtensions
    {
        /// <summary>
        /// Read from the request rather than the token, so CurrentShopStoreId can differ from
        /// StoreId on every call; a missing or non-numeric value leaves it null.
        /// </summary>
        private const string CurrentShopStoreIdHeaderName = "current-shop-store-id";

        /// <summary>
        /// 从请求头的 Token 中解析当前商城会员
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static CurrentElreNorUser CurrentElreNorUser(this HttpContext context)
        {
            if (context == null)
            {
                return null;
            }

            // A missing header gives a default pair whose Value converts to a null string, so the
            // check below returns null without throwing.
            var authHeader = context.Request.Headers.FirstOrDefault(x => string.Equals(x.Key, "Authorization", StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(authHeader.Value))
            {
                return null;
            }

            var token = authHeader.Value.ToString().Trim();
            // Substring(7) removes exactly the seven characters of "Bearer " including the space;
            // a token without the prefix is used as is.
            if (token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                // 兼容带 Bearer 前缀的 token 格式
                token = token.Substring(7).Trim();
            }

            // A header holding only "Bearer " trims to an empty token here.
            if (string.IsNullOrWhiteSpace(token))
            {
                return null;
            }

            // Null means the token had no second dot-separated segment, or that segment failed to
            // decode or parse.
            var payload = ParseJwtPayload(token);
            if (payload == null)
            {
                return null;
            }

            long userId = 0L;
            // TryParse leaves userId at 0 on failure, so a malformed claim ends up the same as a
            // missing one.
            if (payload.TryGetValue("user_id", out var userIdObj) && userIdObj != null)
            {
                long.TryParse(userIdObj.ToString(), out userId);
            }

            Guid orgId = Guid.Empty;
            if (payload.TryGetValue("org_id", out var orgIdObj) && orgIdObj != null)
            {
                Guid.TryParse(orgIdObj.ToString(), out orgId);
            }

            long storeId = 0L;
            if (payload.TryGetValue("store_id", out var storeIdObj) && storeIdObj != null)
            {
                long.TryParse(storeIdObj.ToString(), out storeId);
            }

            long? currentShopStoreId = null;
            var currentShopStoreIdHeader = context.Request.Headers.FirstOrDefault(x => string.Equals(x.Key, CurrentShopStoreIdHeaderName, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(currentShopStoreIdHeader.Value))
            {
                if (long.TryParse(currentShopStoreIdHeader.Value.ToString(), out var parsedStoreId))
                {
                    currentShopStoreId = parsedStoreId;
                }
            }

            string openId = payload.TryGetValue("open_id", out var openIdObj) && openIdObj != null
                ? openIdObj.ToString()
                : string.Empty;

            string unionId = payload.TryGetValue("union_id", out var unionIdObj) && unionIdObj != null
                ? unionIdObj.ToString()
                : string.Empty;

            // Newtonsoft reads a JSON true as a bool whose ToString() is "True", which the
            // case-insensitive comparison accepts; the string "1" and the number 1 also count.
            bool needBindMobile = payload.TryGetValue("need_bind_mobile", out var needBindMobileObj)
                && needBindMobileObj != null
                && (needBindMobileObj.ToString() == "1" || string.Equals(needBindMobileObj.ToString(), "true", StringComparison.OrdinalIgnoreCase));

            var result = new CurrentElreNorUser
            {
                UserId = userId,
                OrgId = orgId,
                StoreId = storeId,
                CurrentShopStoreId = currentShopStoreId,
                OpenId = openId,
                UnionId = unionId,
                NeedBindMobile = needBindMobile
            };

            // 防止客户端跨租户串台：若请求头声明的 ClientGuid 与 Token 内 OrgId 不一致，拒绝访问
            var headerCustomerId = context.CurrentCustomerId();
            // The check runs only when both GUIDs parse and are non-empty; a header carrying
            // Guid.Empty or a token without org_id skips it, and the user is returned.
            if (!string.IsNullOrEmpty(headerCustomerId)
                && Guid.TryParse(headerCustomerId, out var headerCustomerGuid)
                && headerCustomerGuid != Guid.Empty
                && result.OrgId != Guid.Empty
                && headerCustomerGuid != result.OrgId)
            {
                throw new ELROLINException("非法访问：客户端租户上下文与会员凭据不一致", EnumStateCode.登录失败, 401);
            }

            return result;
        }

        public static CurrentElreNorUser CurrentElreNorUser(this ControllerBase controller)
        {
            if (controller == null)
            {
                return null;
            }

            var context = controller.HttpContext;
            if (context == null)
            {
                return null;
            }

            return context.CurrentElreNorUser();
        }

        #region jwt

        private static Dictionary<string, object> ParseJwtPayload(string jwt)
        {
            // Any exception from decoding or JSON parsing becomes null, including a payload that
            // is a JSON array rather than an object.
            try
            {
                // The header and signature segments are ignored; only jwtArr[1] is decoded.
                var jwtArr = jwt.Split('.');
                if (jwtArr.Length < 2)
                {
                    return null;
                }

                var payloadBytes = ParseBase64WithoutPadding(jwtArr[1]);
                var payloadJson = Encoding.UTF8.GetString(payloadBytes);
                return JsonConvert.DeserializeObject<Dictionary<string, object>>(payloadJson);
            }
            catch
            {
                return null;
            }
        }

        private static byte[] ParseBase64WithoutPadding(string input)
        {
            string base64 = input.Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of 4: a 10-character segment gets "==" and an 11-character one
            // gets "=". A remainder of 1 is left alone, so FromBase64String throws and
            // ParseJwtPayload returns null.
            switch (base64.Length % 4)
            {
                case 2:
                    base64 += "==";
                    break;
                case 3:
                    base64 += "=";
                    break;
            }
            return Convert.FromBase64String(base64);
        }

        #endregion
    }
}
