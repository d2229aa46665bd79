/*
 * Records an operation log around an action in two steps. Before the action, a row with user, IP,
 * store id and request content is inserted, and the same object is stored in HttpContext.Items.
 * After the action, for an ObjectResult, ContentResult or JsonResult, that object is read back and
 * its response is saved through OperateLogComplete. Other result types leave the row without a
 * completion.
 */
using ELROLIN.AspNetCore.Mvc.Extensions;
using ELROLIN.AspNetCore.Mvc.Models;
using ELROLIN.Common.Base.Models;
using ELROLIN.Common.Base.Models.Entitys.OperateLog;
using ELROLIN.Common.Base.Services.Interface;
using ELROLIN.Core.Dependency;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using System.Text;
using Autofac;

namespace ELROLIN.Common.Web.Filters
{
    /// <summary>
    /// 操作日志拦截器（增量更新）
    /// </summary>
    public class OperateLogAttribute : ActionFilterAttribute
    {
        /// <summary>
        /// 业务类型
        /// </summary>
        public EnumOperateLogSourceBizType BizType { get; set; }

        /// <summary>
        /// 模块类型
        /// </summary>
        public EnumOperateLogModuleType ModuleType { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string Remark { get; set; }

        /// <summary>
        /// This key, shared by both overrides, passes the inserted log from the action stage to the
        /// result stage.
        /// </summary>
        private const string OPERATE_LOG_KEY = "OperateLog";

        public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            CurrentLoginUserModel currentUser = context.HttpContext.CurrentUser();
            string ip = context.HttpContext.GetClientIp();
            string requestBodystr = "";
            HttpRequest request = context.HttpContext.Request;
            #region 读取请求参数
            // POST requests log the raw body, rewound before and after reading (which needs a
            // seekable stream) so the action can still bind it.
            if (context.HttpContext.Request.Method.ToLower() == "post")
            {
                StreamReader streamReader = new StreamReader(request.Body);
                request.Body.Position = 0;
                requestBodystr = await streamReader.ReadToEndAsync();

                request.Body.Position = 0;
            }
            else
            {

                // Other methods log path plus query instead, e.g. /orders and ?page=2 give
                // "/orders?page=2".
                requestBodystr = new StringBuilder().Append(request.Path).Append(request.QueryString).ToString();
            }
            #endregion
            // Takes the first BL-SID value, trying the name as written and then lower-case, and a
            // missing header leaves storeId at 0.
            var sid =
               context.HttpContext.Request.Headers.TryGetValue("BL-SID", out StringValues sidValue) || context.HttpContext.Request.Headers.TryGetValue("BL-SID".ToLower(), out sidValue)
                  ? sidValue.FirstOrDefault()
                  : null;
            long storeId = 0;
            if(sid!=null)
            {
                // A non-numeric value makes long.Parse throw FormatException here, before any log
                // is written.
                storeId = long.Parse(sid);
            }
            // source_biz_name is the BizType name, followed by a space and Remark when Remark is
            // not blank.
            ERPOperateLog item = new ERPOperateLog()
            {
                action_url = new StringBuilder().Append(request.Scheme).Append("://").Append(request.Host).Append(request.PathBase).Append(request.Path).Append(request.QueryString).ToString(),
                source_biz_type = BizType,
                source_biz_name = BizType.ToString() + (string.IsNullOrWhiteSpace(Remark) ? "" : " " + Remark),
                module_type = ModuleType,
                create_time = DateTime.Now,
                emp_id = currentUser.UserId,
                emp_name = currentUser.UserName,
                source_ip = ip,
                store_id= storeId,
                request_content = requestBodystr
            };
            using ILifetimeScope scope = IocManager.Container.BeginLifetimeScope();
            IERPOperateLogManager operateLogManager = scope.Resolve<IERPOperateLogManager>();
            // The row is written before the action runs, so it exists even if the action throws,
            // and its response is filled in only later.
            operateLogManager.InsertOperateLogs(new List<ERPOperateLog>() { item });

            context.HttpContext.Items[OPERATE_LOG_KEY] = item;
            await base.OnActionExecutionAsync(context, next);

        }

        /// <summary>
        /// 方法执行后，更新操作日志的返回信息
        /// </summary>
        public override async Task OnResultExecutionAsync(ResultExecutingContext context, ResultExecutionDelegate next)
        {
            object logValue = null;
            // 获取返回结果
            if (context.Result is ObjectResult || context.Result is ContentResult || context.Result is JsonResult)
            {
                // Nothing is updated when the action stage did not store a log under the key.
                if (context.HttpContext.Items.TryGetValue(OPERATE_LOG_KEY, out logValue))
                {
                    if (logValue is ERPOperateLog log)
                    {
                        log.complete_time = DateTime.Now;

                        if (context.Result is ObjectResult objectResult)
                        {
                            // Object and JSON results are serialized with Newtonsoft.Json, while a
                            // ContentResult's text is stored as is.
                            log.response_content = JsonConvert.SerializeObject(objectResult.Value);
                        }
                        else if (context.Result is ContentResult contentResult)
                        {
                            log.response_content = contentResult.Content;
                        }
                        else if (context.Result is JsonResult jsonResult)
                        {
                            log.response_content = JsonConvert.SerializeObject(jsonResult.Value);
                        }
                            using ILifetimeScope scope = IocManager.Container.BeginLifetimeScope();
                            IERPOperateLogManager operateLogManager = scope.Resolve<IERPOperateLogManager>();
                            // The update uses the id on the object inserted earlier, so that
                            // object must carry its row id after InsertOperateLogs.
                            operateLogManager.OperateLogComplete(log.id, log.response_content);
                    }
                }
            }
            await base.OnResultExecutionAsync(context, next);
        }
    }
}
