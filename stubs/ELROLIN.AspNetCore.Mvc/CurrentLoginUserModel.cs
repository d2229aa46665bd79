// Stand-in for ELROLIN.AspNetCore.Mvc.Models (company framework, served by no registry):
// the signed-in user as the bearer token describes it.
namespace ELROLIN.AspNetCore.Mvc.Models
{
    /// <summary>
    /// 当前登录用户
    /// </summary>
    public class CurrentLoginUserModel
    {
        public long UserId { get; set; }

        public string UserName { get; set; }

        public long? StoreId { get; set; }

        public Guid OrgId { get; set; }
    }
}
