using System;
using System.ComponentModel.DataAnnotations.Schema;
using ELROLIN.Core.Entity;

namespace ELROLIN.Common.Web.Models.Entitys.LowCode
{
    /// <summary>
    /// 查询模型：业务表管理界面，可以选择需要查询的字段，以及关联查询的条件。
    /// </summary>
    [Table("lowcode_query")]
    public class LowCodeQuery : EntityBase
    {
        /// <summary>
        /// 类别
        /// </summary>
        public EnumLowCodeQueryModule module { get; set; }

        /// <summary>
        /// 查询名称
        /// </summary>
        public string query_name { get; set; } = "";

        /// <summary>
        /// 选择字段
        /// </summary>
        public string query_fields { get; set; } = "";

        /// <summary>
        /// 数据表
        /// </summary>
        public string query_tables { get; set; } = "";

        /// <summary>
        /// 需要统计字段
        /// </summary>
        public string query_sum_fields { get; set; } = "";

        /// <summary>
        /// 统计结果分组
        /// </summary>
        public string query_group_fields { get; set; } = "";

        /// <summary>
        /// 查询条件
        /// </summary>
        public string query_where { get; set; } = "";

        /// <summary>
        /// 说明
        /// </summary>
        public string remark { get; set; } = "";

        /// <summary>
        /// 查询语句 (SQL)
        /// </summary>
        public string query_sql { get; set; } = "";

        /// <summary>
        /// 调用总量
        /// </summary>
        public long total_call_qty { get; set; } = 0;

        /// <summary>
        /// 最近调用时间
        /// </summary>
        public DateTime? last_call_time { get; set; }
        /// <summary>
        /// 是否启用
        /// </summary>
        public bool is_enabled { get; set; } = false;

        /// <summary>
        /// 数据库类型
        /// </summary>
        public EnumDBType db_type { get; set; }

        /// <summary>
        /// 缓存有效期（秒）
        /// </summary>
        public int? cache_ttl { get; set; }

        /// <summary>
        /// 结果集是否多个数据源
        /// </summary>
        public bool is_multidata { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime create_time { get; set; }

        /// <summary>
        /// 更新时间
        /// </summary>
        public DateTime? update_time { get; set; }
    }
}
