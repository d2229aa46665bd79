using ELROLIN.AspNetCore.Mvc.Models;
using ELROLIN.Common.Web.Models;
using ELROLIN.Common.Web.Models.Entitys.Auth;
using ELROLIN.Core.Dependency;
using ELROLIN.Core.Domain;

namespace ELROLIN.Common.Web.Services.Interface
{
    /// <summary>
    /// 业务授权管理器
    /// </summary>
    public interface IAuthBizManager : IDependency
    {
        /// <summary>
        /// 发起业务授权申请
        /// </summary>
        /// <param name="storeId">门店编号</param>
        /// <param name="currentUser">当前登录用户</param>
        /// <param name="ip">客户端IP</param>
        /// <param name="authModule">发起授权所属模块</param>
        /// <param name="bizType">授权业务类型</param>
        /// <param name="reqContent">授权申请内容（一般是JSON）</param>
        /// <param name="reqBizNo">授权申请业务方单号（可空）</param>
        /// <returns>返回授权码（AuthCode），后续使用 AuthCode 查询申请并审核</returns>
        string CreateAuthRequest(long storeId, CurrentLoginUserModel currentUser, string ip, EnumAuthModule authModule, EnumAuthBizType bizType, string reqContent, string reqBizNo = null);

        /// <summary>
        /// 审核业务授权申请
        /// </summary>
        /// <param name="currentLoginUser">当前登录用户</param>
        /// <param name="authLogId">授权码</param>
        /// <param name="authStatus">授权状态（已授权/已拒绝）</param>
        /// <param name="reason">拒绝原因（拒绝时填写）</param>
        /// <param name="ip">客户端IP</param>
        CallResult AuditAuthRequest(CurrentLoginUserModel currentLoginUser, long authLogId, EnumAuthBizStatus authStatus, string reason, string ip);

        /// <summary>
        /// 根据授权码查询授权申请详情
        /// </summary>
        /// <param name="authLogId">授权码</param>
        CallResult<AuthBizLog> GetAuthRequest(long authLogId);

        /// <summary>
        /// 校验授权码是否已授权
        /// 待授权：返回当前申请（AuthLog）
        /// 已拒绝：返回拒绝原因
        /// 已授权且未使用：返回成功并记录使用状态
        /// 已授权且已使用：返回校验不通过
        /// </summary>
        /// <param name="currentLoginUser">当前登录用户</param>
        /// <param name="key">授权码</param>
        /// <param name="ip">客户端IP</param>
        CallResult<long> CheckAuthRequest(CurrentLoginUserModel currentLoginUser, string key, string ip);

        /// <summary>
        /// 将传入的 key 尝试转换为授权申请编号
        /// </summary>
        /// <param name="key">原始参数</param>
        /// <returns>转换后的编号，或 null</returns>
        long? ConvertAuthCodeToId(string key);

        /// <summary>
        /// 更新授权申请的业务方单号（用于在授权申请已经发起但业务单号还未生成的场景，事后补充）
        /// </summary>
        /// <param name="authLogId">授权码</param>
        /// <param name="bizNo">业务方单号</param>
        public bool UpdateBizNo(long authLogId, string bizNo);

    }
}
