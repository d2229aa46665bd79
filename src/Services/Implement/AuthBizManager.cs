using System;
using System.Collections.Generic;
using System.Linq;
using ELROLIN.AspNetCore.Mvc.Models;
using ELROLIN.Common.Base.Models;
using ELROLIN.Common.Base.Services.Interface;
using ELROLIN.Common.Web.Models;
using ELROLIN.Common.Web.Models.Entitys.Auth;
using ELROLIN.Common.Web.Services.Interface;
using ELROLIN.Core.Domain;
using ELROLIN.Core.Extensions;
using ELROLIN.Core.Dependency;
using ELROLIN.EntityFrameworkCore.Repositories;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace ELROLIN.Common.Web.Services.Implement
{
    public class AuthBizManager : IAuthBizManager, IDependency
    {
        private readonly IOtherRepository _otherRepository;

        private readonly IOtherRepository<AuthBizLog, long> _authBizLogOtherRepository;

        private readonly IWXMPManager _wxMpManager;

        private readonly ISysBizMsgManager _sysBizMsgManager;

        private readonly ILogger<AuthBizManager> _logger;

        public AuthBizManager(IOtherRepository otherRepository, IOtherRepository<AuthBizLog, long> authBizLogOtherRepository, IWXMPManager wxMpManager, ISysBizMsgManager sysBizMsgManager, ILogger<AuthBizManager> logger)
        {
            _otherRepository = otherRepository;
            _authBizLogOtherRepository = authBizLogOtherRepository;
            _wxMpManager = wxMpManager;
            _sysBizMsgManager = sysBizMsgManager;
            _logger = logger;
        }
        /// <summary>
        /// This one prefix is shared by two key shapes: the random code maps to the serialized log,
        /// and the log id maps back to the code.
        /// </summary>
        private string GetAuthCode(string key)
        {
            return $"auth_code:{key}";
        }
        // 按门店查询有该授权菜单权限的角色用户
        private List<(long UserId, string MpOpenId)> GetCanAuditRoleUserInfoList(long storeId, EnumAuthModule authModule, EnumAuthBizType bizType)
        {
            // The user qualifies for the store by home store, by a listed custom store, or, only
            // when custom_store_ids is blank, by a role-store link. The same rule is repeated in
            // AuditAuthRequest and the two must stay in step.
            const string SQL = @"
SELECT usr.id,usr.mp_open_id FROM erp_sys_role_menu_rel menu_rel
JOIN erp_sys_model_menu menu ON menu.id=menu_rel.menu_id
JOIN erp_sys_user_role role_rel ON menu_rel.role_id=role_rel.role_id
JOIN erp_sys_user usr ON usr.id=role_rel.sysuser_id
WHERE menu.model=@authModule AND menu.serial_no=@action
  AND (usr.store_id=@storeId
       OR FIND_IN_SET(@storeId, usr.custom_store_ids) > 0
       OR (IFNULL(TRIM(usr.custom_store_ids), '') = ''
           AND EXISTS (
               SELECT 1 FROM erp_sys_role_store rs
               JOIN erp_sys_user_role sur ON sur.role_id=rs.role_id
               WHERE sur.sysuser_id=usr.id AND rs.store_id=@storeId)));";

            return _otherRepository.SqlQueryAnonymousType(SQL, new { id = 0L, mp_open_id = "" }, new { storeId, authModule = authModule.ToInt(), action = bizType.ToString() })
                .Select(x => (x.id, x.mp_open_id)).ToList();
        }
        public string CreateAuthRequest(long storeId, CurrentLoginUserModel currentUser, string ip,  EnumAuthModule authModule, EnumAuthBizType bizType,string reqContent, string? reqBizNo = null)
        {
            var now = DateTime.Now;
            //根据bizType，查询出可授权范围内角色的用户信息 门店隔离
            var storeName = _otherRepository.ExecuteSqlScalar<string>("SELECT name FROM erp_sto_store WHERE id = @storeId", new { storeId });
            AuthBizLog authBizLog = new AuthBizLog
            {
                store_id = storeId,
                store_name = storeName,
                module = authModule,
                biz_type = bizType,
                create_ip = ip,
                create_user_id = currentUser.UserId,
                create_user_name = currentUser.UserName,
                biz_content = reqContent,
                biz_no = reqBizNo,
                create_time = now,
                update_time = now,
                auth_status = EnumAuthBizStatus.待授权
            };
            //2. 自动授权
            var canAuditRoleUserInfoList = GetCanAuditRoleUserInfoList(storeId, authModule, bizType);
            // When the requester can already approve this module and action in this store, the
            // request is stored as approved and no notifications are sent.
            if (canAuditRoleUserInfoList.Any(x=>x.UserId == currentUser.UserId))
            {
                authBizLog.auth_status = EnumAuthBizStatus.已授权;
                authBizLog.auth_user_id = currentUser.UserId;
                authBizLog.auth_user_name = currentUser.UserName;
                authBizLog.auth_time = now;
                authBizLog.auth_ip = ip;
            }
            // The insert has to save before the notifications and cache writes, because they use
            // the generated authBizLog.id.
            _authBizLogOtherRepository.Insert(authBizLog,saveChanges: true);
            // 推送授权请求消息通知对应角色用户，方便及时审核
            if (authBizLog.auth_status == EnumAuthBizStatus.待授权)
            {
                _logger.LogInformation("canAuditRoleUserInfoList:" + JsonConvert.SerializeObject(canAuditRoleUserInfoList));
                var authRequestContent = $"{authBizLog.store_name}{currentUser.UserName} 请求您对 {authBizLog.biz_type.ToDescription()} 进行授权";
                // Recipients are deduplicated, since a user holding several matching roles comes
                // back once per role from the join.
                _sysBizMsgManager.PushInBoxBizMsg(currentUser.OrgId, "请求授权", canAuditRoleUserInfoList.Select(x => x.UserId).Distinct().ToList(), "请求授权", authRequestContent,null,EnumSysMsgSeverity.重要,null);
                // Template messages go only to users with an open id; each is sent with a 600
                // value.
                canAuditRoleUserInfoList.Where(x=>!string.IsNullOrWhiteSpace(x.MpOpenId)).Select(x => x.MpOpenId).Distinct().ToList().ForEach(openId =>
                {
                _wxMpManager.PushBizChangeTemplateMsg(currentUser.OrgId, "请求授权", openId, "请求授权", authRequestContent, null, AppConst.ERPXCXAppId(currentUser.OrgId), $"pages/auth/index?id={authBizLog.id}",false,600);
            });
            }
            // The returned code is the handle the requester polls with in CheckAuthRequest.
            var key = Guid.NewGuid().ToString("N");
            // Both cache entries expire after 30 minutes. Once they expire the request can no
            // longer be looked up, audited or checked, even though the database row remains.
            RedisHelper.Set(GetAuthCode(key), authBizLog, TimeSpan.FromMinutes(30));
            RedisHelper.Set(GetAuthCode(authBizLog.id.ToString()), key, TimeSpan.FromMinutes(30));
            return key;
        }

        public CallResult AuditAuthRequest(CurrentLoginUserModel currentLoginUser, long authLogId,
            EnumAuthBizStatus authStatus, string reason, string ip)
        {
            // The request is read from the cache, so an expired request fails here even when its
            // row still exists.
            var saveAuthResult = GetAuthRequest(authLogId);
            if (!saveAuthResult.Success)
            {
                return CallResult.Fail(saveAuthResult.Message,  saveAuthResult.Code);
            }
            var saveAuthLog = saveAuthResult.Data;
            // Only pending requests can be decided; an auto-approved or already decided one is
            // rejected.
            if (saveAuthLog.auth_status != EnumAuthBizStatus.待授权)
            {
                return CallResult.Fail("授权请求已处理");
            }
            // 门店隔离：检查当前用户是否有权限授权该门店的请求
            var canManageStore = _otherRepository.ExecuteSqlScalar<int>(
                @"
SELECT COUNT(1) FROM erp_sys_user usr
WHERE usr.id=@userId
  AND (usr.store_id=@storeId
       OR FIND_IN_SET(@storeId, usr.custom_store_ids) > 0
       OR (IFNULL(TRIM(usr.custom_store_ids), '') = ''
           AND EXISTS (
               SELECT 1 FROM erp_sys_role_store rs
               JOIN erp_sys_user_role ur ON ur.role_id=rs.role_id
               WHERE ur.sysuser_id=usr.id AND rs.store_id=@storeId)))",
                new { userId = currentLoginUser.UserId, storeId = saveAuthLog.store_id });
            if (canManageStore == 0)
            {
                return CallResult.Fail("非该门店可管理账号不可授权");
            }
            // 检查当前用户是否有授权权限
            var canAudit = _otherRepository.ExecuteSqlScalar<int>("SELECT COUNT(1) FROM erp_sys_role_menu_rel menu_rel\r\nJOIN erp_sys_model_menu menu ON menu.id=menu_rel.menu_id\r\nJOIN erp_sys_user_role role_rel ON menu_rel.role_id=role_rel.role_id\r\nJOIN erp_sys_user usr ON usr.id=role_rel.sysuser_id\r\nWHERE usr.id=@userId AND menu.model=@authModule AND menu.serial_no=@action", new { userId = currentLoginUser.UserId, authModule = saveAuthLog.module.ToInt(), action = saveAuthLog.biz_type.ToString() });
            if (canAudit == 0)
            {
                return CallResult.Fail("当前账号无授权权限");
            }
            // The tracked entity is reloaded from the repository before updating, since the cached
            // copy is a deserialized snapshot.
            var saveLog = _authBizLogOtherRepository.Get(saveAuthLog.id);
            if (saveLog == null)
            {
                return CallResult.Fail("授权请求不存在");
            }
            saveLog.auth_status = authStatus;
            saveLog.auth_user_id = currentLoginUser.UserId;
            saveLog.auth_user_name = currentLoginUser.UserName;
            saveLog.auth_time = DateTime.Now;
            saveLog.reason = reason;
            saveLog.auth_ip = ip;
            saveLog.update_time = DateTime.Now;
            _authBizLogOtherRepository.Update(saveLog,saveChanges: true);
            // The cache is rewritten under the same code so that CheckAuthRequest sees the
            // decision. The TTL restarts at 30 minutes, but the id-to-code entry keeps its
            // original expiry.
            RedisHelper.Set(GetAuthCode(saveAuthLog.key), saveLog, TimeSpan.FromMinutes(30));
            return CallResult.Ok();
        }

        public CallResult<AuthBizLog> GetAuthRequest(long authLogId)
        {
            var key = RedisHelper.Get(GetAuthCode(authLogId.ToString()));
            if (string.IsNullOrWhiteSpace(key))
            {
                return CallResult.Fail<AuthBizLog>("授权请求已过期或不存在");
            }

            var authLog = RedisHelper.Get<AuthBizLog>(GetAuthCode(key));
            if (authLog == null)
            {
                return CallResult.Fail<AuthBizLog>("授权请求已过期或不存在");
            }
            // key is not part of the cached value; it is filled in here for AuditAuthRequest to
            // reuse.
            authLog.key = key; 
            return CallResult.Ok(authLog);
        }

        public long? ConvertAuthCodeToId(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }

            var authLog = RedisHelper.Get<AuthBizLog>(GetAuthCode(key));
            if (authLog == null)
            {
                return null;
            }
            return authLog.id;
        }
                
        public CallResult<long> CheckAuthRequest(CurrentLoginUserModel currentLoginUser, string key, string ip)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return CallResult.Fail<long>("授权代码为空");
            }
            var authLog = RedisHelper.Get<AuthBizLog>(GetAuthCode(key));
            if (authLog == null)
            {
                return CallResult.Fail<long>("授权请求已过期");
            }
            // Only the requester, from the same IP, may read the outcome.
            if (authLog.create_user_id != currentLoginUser.UserId)
            {
                return CallResult.Fail<long>("非当前用户的授权请求"); 
            }
            if (authLog.create_ip != ip)
            {
                return CallResult.Fail<long>("发起授权请求IP发生变化");
            }
            if (authLog.auth_status == EnumAuthBizStatus.待授权)
            {
                // Pending returns code -1 and rejected returns code 1, so callers can tell a
                // retryable wait from a final refusal.
                return CallResult.Fail<long>("尚未授权，请稍候",-1);
            }
            if (authLog.auth_status == EnumAuthBizStatus.已拒绝)
            {
                return CallResult.Fail<long>("授权请求已被拒绝",1);
            }
            if (authLog.auth_status == EnumAuthBizStatus.已授权)
            {
                // An approved state with no approver falls through to the abnormal-state failure.
                if (authLog.auth_user_id != null)
                {
                    return CallResult.Ok<long>(authLog.auth_user_id.Value, "授权请求已授权");
                }
            }
            return CallResult.Fail<long>("授权请求状态异常");
        }

        public bool UpdateBizNo(long authLogId, string bizNo)
        {
            var saveLog = _authBizLogOtherRepository.Get(authLogId);
            if (saveLog == null)
            {
                return false;
            }
            saveLog.biz_no = bizNo;
            saveLog.update_time = DateTime.Now;
            _authBizLogOtherRepository.Update(saveLog,saveChanges: true);
            return true;
        }
    }
}
