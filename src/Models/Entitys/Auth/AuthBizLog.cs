using ELROLIN.Core.Entity;
using System.ComponentModel.DataAnnotations.Schema;

namespace ELROLIN.Common.Web.Models.Entitys.Auth
{
    /// <summary>
    /// 授权流程业务记录表
    /// </summary>
    [Serializable]
    [Table("erp_auth_biz_log")]
    public class AuthBizLog :EntityBase
    {
        /// <summary>
        /// 门店ID
        /// </summary>
        public long store_id { get; set; }

        /// <summary>
        /// 门店名称
        /// </summary>
        [NotMapped]
        public string store_name { get; set; }

        /// <summary>
        /// 模块
        /// </summary>
        public EnumAuthModule? module { get; set; }

        /// <summary>
        /// 授权业务类型
        /// </summary>
        public EnumAuthBizType biz_type { get; set; }

        /// <summary>
        /// 业务单据号
        /// </summary>
        public string biz_no { get; set; }

        /// <summary>
        /// 业务数据
        /// </summary>
        public string biz_content { get; set; }

        /// <summary>
        /// 授权状态
        /// </summary>
        public EnumAuthBizStatus auth_status { get; set; }

        /// <summary>
        /// 理由/原因
        /// </summary>
        public string reason { get; set; }

        /// <summary>
        /// 创建人
        /// </summary>
        public long create_user_id { get; set; }

        /// <summary>
        /// 创建人姓名
        /// </summary>
        public string create_user_name { get; set; }

        /// <summary>
        /// 创建IP
        /// </summary>
        public string create_ip { get; set; }
        /// <summary>
        /// 授权人
        /// </summary>
        public long? auth_user_id { get; set; }

        /// <summary>
        /// 授权人姓名
        /// </summary>
        public string auth_user_name { get; set; }

        /// <summary>
        /// 授权时间
        /// </summary>
        public DateTime? auth_time { get; set; }

        /// <summary>
        /// 授权IP
        /// </summary>
        public string auth_ip { get; set; }
        /// <summary>
        /// 业务时间
        /// </summary>
        public DateTime create_time { get; set; }

        /// <summary>
        /// 修改时间
        /// </summary>
        public DateTime update_time { get; set; }

        /// <summary>
        /// 唯一关键字，用于防止频繁重复提交
        /// </summary>
        [NotMapped]
        public string key { get; set; }

    }
}
