/*
 * Guards an action with a one-time authorization code from the BL-AUTH-CODE header. An optional
 * ContinueFunc script is first run against a JSON POST body, and a false result runs the action
 * with no check. Otherwise IAuthBizManager validates the code with the current user and client IP,
 * then Redis counts its uses. Every rejection sets a JsonResult and returns without calling next,
 * so the action does not run.
 */
using Jint;
using ELROLIN.AspNetCore.Mvc.Extensions;
using ELROLIN.Common.Web.Services.Interface;
using ELROLIN.Core.Dependency;
using ELROLIN.Core.Domain;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Autofac;
using System.Linq;
using System.Threading.Tasks;

namespace ELROLIN.Common.Web.Filters
{
    /// <summary>
    /// 控制动作授权
    /// 请求头必须添加 BL-AUTH-CODE ：授权码
    /// </summary>
    public class AuthCheckAttribute : ActionFilterAttribute
    {
        /// <summary>
        /// 请求体比较特定表达式 若不满足特定表达式则不校验授权
        /// </summary>
        public string? ContinueFunc { get; set; }

        public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var request = context.HttpContext.Request;

            if (!string.IsNullOrWhiteSpace(ContinueFunc))
            {

                if (request.Method.ToUpper().Equals("POST"))
                {
                    StreamReader streamReader = new StreamReader(request.Body);
                    // Rewinding needs a seekable body, and the second rewind lets model binding
                    // read the body again.
                    request.Body.Position = 0;
                    string requestBody = await streamReader.ReadToEndAsync();
                    request.Body.Position = 0;
                    if (requestBody.StartsWith("[") || requestBody.StartsWith("{"))
                    {
                        try
                        {
                            Engine engine = new Engine();
                            engine.SetValue("__requestBody", requestBody);
                            // With ContinueFunc "(b => b.amount > 100)" the script becomes "(b =>
                            // b.amount > 100)(JSON.parse(__requestBody))", and a body
                            // {"amount":50} yields false, so the check is skipped.
                            var continueScript = this.ContinueFunc + "(JSON.parse(__requestBody))";
                            if (!engine.Evaluate(continueScript).AsBoolean())
                            {
                                await base.OnActionExecutionAsync(context, next);
                                return;
                            }
                        }
                        catch (Exception e)
                        {
                            context.Result = new JsonResult(CallResult.Fail("执行ContinueFunc表达式出错:" + e.Message, EnumStateCode.INNTER_ERROR));
                            return;

                        }
                    }
                }
            }

            string clientip = context.HttpContext.GetClientIp();
            // Header names are compared upper-cased, and a missing header yields an empty value
            // that converts to null and is rejected below.
            var authCode = context.HttpContext.Request.Headers.Where(x => x.Key.ToUpper().Equals("BL-AUTH-CODE")).FirstOrDefault().Value;
            if (string.IsNullOrEmpty(authCode))
            {

                context.Result = new JsonResult(CallResult.Fail("授权信息不存在", EnumStateCode.INNTER_ERROR));
                return;
            }
            var user = context.HttpContext.CurrentUser();
            using ILifetimeScope scope = IocManager.Container.BeginLifetimeScope();
            var authBizManager = scope.Resolve<IAuthBizManager>();
            var checkAuthResult = authBizManager.CheckAuthRequest(user, authCode, clientip);
            if (!checkAuthResult.Success)
            {
                context.Result = new JsonResult(checkAuthResult);
                return;
            }
            string key = $"auth_code_check_qty:{authCode}";
            //防止授权码重复使用
            var cur = RedisHelper.IncrBy(key, 1);

            // IncrBy returns the new count, and it runs only after CheckAuthRequest succeeds. The
            // first use gets 1 and passes, while any repeat gets 2 or more and is refused.
            if (cur > 1)
            {
                context.Result = new JsonResult(CallResult.Fail("授权请求已被使用", EnumStateCode.INNTER_ERROR));
                return;
            }
            else
            {
                // The expiry is set only on the first increment, so the thirty-minute window runs
                // from first use and repeats do not extend it.
                RedisHelper.Expire(key, TimeSpan.FromMinutes(30));
            }
            await base.OnActionExecutionAsync(context, next);
        }
    }
}
