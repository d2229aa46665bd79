// Stand-ins for the message services of ELROLIN.Common.Base (sibling library, served by no
// registry). The in-box and WeChat template messages cannot be sent from here: each message is
// written to the log instead.
using ELROLIN.Core.Dependency;
using Microsoft.Extensions.Logging;

namespace ELROLIN.Common.Base.Models
{
    /// <summary>
    /// 系统消息重要程度
    /// </summary>
    public enum EnumSysMsgSeverity
    {
        重要 = 1
    }
}

namespace ELROLIN.Common.Base.Services.Interface
{
    using ELROLIN.Common.Base.Models;

    /// <summary>
    /// 微信公众号消息
    /// </summary>
    public interface IWXMPManager : IDependency
    {
        void PushBizChangeTemplateMsg(Guid orgId, string bizName, string openId, string title, string content, string remark, string miniProgramAppId, string miniProgramPage, bool isUrgent, int expireSeconds);
    }

    /// <summary>
    /// 系统站内信
    /// </summary>
    public interface ISysBizMsgManager : IDependency
    {
        void PushInBoxBizMsg(Guid orgId, string bizName, List<long> userIds, string title, string content, string url, EnumSysMsgSeverity severity, string bizNo);
    }
}

namespace ELROLIN.Common.Base.Services.Implement
{
    using ELROLIN.Common.Base.Models;
    using ELROLIN.Common.Base.Services.Interface;

    public class WXMPManager : IWXMPManager, IDependency
    {
        private readonly ILogger<WXMPManager> _logger;

        public WXMPManager(ILogger<WXMPManager> logger)
        {
            _logger = logger;
        }

        public void PushBizChangeTemplateMsg(Guid orgId, string bizName, string openId, string title, string content, string remark, string miniProgramAppId, string miniProgramPage, bool isUrgent, int expireSeconds)
        {
            _logger.LogInformation("WXMP template message: org={OrgId} openId={OpenId} title={Title} content={Content} appId={AppId} page={Page}", orgId, openId, title, content, miniProgramAppId, miniProgramPage);
        }
    }

    public class SysBizMsgManager : ISysBizMsgManager, IDependency
    {
        private readonly ILogger<SysBizMsgManager> _logger;

        public SysBizMsgManager(ILogger<SysBizMsgManager> logger)
        {
            _logger = logger;
        }

        public void PushInBoxBizMsg(Guid orgId, string bizName, List<long> userIds, string title, string content, string url, EnumSysMsgSeverity severity, string bizNo)
        {
            _logger.LogInformation("In-box message: org={OrgId} users={UserIds} title={Title} content={Content} severity={Severity}", orgId, string.Join(",", userIds), title, content, severity);
        }
    }
}
