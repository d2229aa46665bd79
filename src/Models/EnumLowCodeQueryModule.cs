using System.ComponentModel;

namespace ELROLIN.Common.Web.Models
{
    /// <summary>
    /// Descriptions are not unique: ERP and ERP小程序 share "ERP", and 系统 and 系统配置 share "SYS". A
    /// description therefore cannot be mapped back to one member.
    /// </summary>
    public enum EnumLowCodeQueryModule
    {
        /// <summary>
        /// ERP模块
        /// </summary>
        [Description("ERP")]
        ERP = 1,

        /// <summary>
        /// 系统模块
        /// </summary>
        [Description("SYS")]
        系统 = 2,

        /// <summary>
        /// ERP小程序模块
        /// </summary>
        [Description("ERP")]
        ERP小程序 = 3,

        /// <summary>
        /// 在线商城模块
        /// </summary>
        [Description("MALL")]
        在线商城 = 4,

        /// <summary>
        /// 系统配置模块
        /// </summary>
        [Description("SYS")]
        系统配置 = 5,

        /// <summary>
        /// 蓝粤线上商城模块
        /// </summary>
        [Description("ELRENOR")]
        蓝粤线上商城 = 6
    }
}
