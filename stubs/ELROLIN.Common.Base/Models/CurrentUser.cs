// Stand-in for ELROLIN.Common.Base.Models (sibling library, served by no registry):
// the user context that services read the current user, member and tenant from.
namespace ELROLIN.Common.Base.Models
{
    /// <summary>
    /// 当前用户信息
    /// </summary>
    public class CurrentUserInfo
    {
        public long UserId { get; set; }

        public long StoreId { get; set; }

        public Guid OrgId { get; set; }
    }

    /// <summary>
    /// 商城会员
    /// </summary>
    public class CurrentElreNorUser
    {
        public long UserId { get; set; }

        public Guid OrgId { get; set; }

        public long StoreId { get; set; }

        public long? CurrentShopStoreId { get; set; }

        public string OpenId { get; set; }

        public string UnionId { get; set; }

        public bool NeedBindMobile { get; set; }

        /// <summary>
        /// 绑定手机号后才是会员
        /// </summary>
        public bool IsMember => !NeedBindMobile;
    }

    /// <summary>
    /// 当前用户上下文
    /// </summary>
    public interface ICurrentUserContext
    {
        Guid TenantId { get; }

        CurrentUserInfo GetCurrentUser(bool isMallUser = false);

        CurrentElreNorUser GetCurrentElreNorUser();

        CurrentUserInfo GetOperationUser();
    }
}
