// Stand-in for ELROLIN.Common.Base.Models.Entitys.OperateLog (sibling library, served by no
// registry): one row of the erp_operate_log table (DDL in erp_operate_log.sql beside it).
namespace ELROLIN.Common.Base.Models.Entitys.OperateLog
{
    /// <summary>
    /// 操作日志业务类型
    /// </summary>
    public enum EnumOperateLogSourceBizType
    {
    }

    /// <summary>
    /// 操作日志模块类型
    /// </summary>
    public enum EnumOperateLogModuleType
    {
    }

    /// <summary>
    /// ERP 操作日志
    /// </summary>
    public class ERPOperateLog
    {
        public long id { get; set; }

        public string action_url { get; set; }

        public EnumOperateLogSourceBizType source_biz_type { get; set; }

        public string source_biz_name { get; set; }

        public EnumOperateLogModuleType module_type { get; set; }

        public DateTime create_time { get; set; }

        public DateTime? complete_time { get; set; }

        public long emp_id { get; set; }

        public string emp_name { get; set; }

        public string source_ip { get; set; }

        public long store_id { get; set; }

        public string request_content { get; set; }

        public string response_content { get; set; }
    }
}
