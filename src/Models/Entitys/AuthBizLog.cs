using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ELROLIN.Common.Web.Models.Entitys
{
    /// <summary>
    /// 授权记录表
    /// </summary>
    [Serializable]
    [Table("erp_auth_biz_log")]
    public class AuthBizLog : ELROLIN.Core.Entity.EntityBase
    {
        /// <summary>
        /// 授权门店ID
        /// </summary>
        public long store_id { get; set; }
        /// <summary>
        /// 授权门店名称
        /// </summary>
        [NotMapped]
        public string store_name { get; set; }

        /// <summary>
        /// 模块名称 (新增办理|挂账办理|取药单|还药登记|特殊领药|灭火器领用|公共设施领用|急救物品领用)
        /// </summary>
        public EnumAuthModule? module { get; set; }
        /// <summary>
        /// 业务类型 (直接调价|灭火器领用数量|公共设施领用数量|公共设施领用品|急救物品领用数量)
        /// </summary>
        public EnumAuthBizType biz_type { get; set; }
        /// <summary>
        /// 业务单号
        /// </summary>
        public string biz_no { get; set; }
        /// <summary>
        /// 业务内容
        /// </summary>
        public string biz_content { get; set; }
        /// <summary>
        /// 授权状态
        /// </summary>
        public EnumAuthBizStatus auth_status { get; set; }
        /// <summary>
        /// 授权原因
        /// </summary>
        public string reason { get; set; }
        /// <summary>
        /// 请求用户
        /// </summary>
        public long create_user_id { get; set; }
        /// <summary>
        /// 请求用户
        /// </summary>
        public string create_user_name { get; set; }
        /// <summary>
        /// 请求IP
        /// </summary>
        public string create_ip { get; set; }
        /// <summary>
        /// 授权用户
        /// </summary>
        public long? auth_user_id { get; set; }

        /// <summary>
        /// 授权用户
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
        /// 创建时间
        /// </summary>
        public DateTime create_time { get; set; }
        /// <summary>
        /// 更新时间
        /// </summary>
        public DateTime update_time { get; set; }

        /// <summary>
        /// 授权码
        /// </summary>
        [NotMapped]
        public string key { get; set; }
    }
}
