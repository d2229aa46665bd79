namespace ELROLIN.Common.Web.Models.Dtos.LowCodeQuery
{
    /// <summary>
    /// 低代码查询配置模型
    /// </summary>
    public class LowCodeQueryConfigDto
    {
        /// <summary>
        /// 模块
        /// </summary>
        public EnumLowCodeQueryModule module { get; init; }

        /// <summary>
        /// 查询名称
        /// </summary>
        public string query_name { get; init; } = "";

        /// <summary>
        /// 是否启用
        /// </summary>
        public bool is_enabled { get; init; }

        /// <summary>
        /// 数据库类型
        /// </summary>
        public EnumDBType db_type { get; init; }

        /// <summary>
        /// 查询字段
        /// </summary>
        public string query_fields { get; init; } = "";

        /// <summary>
        /// 查询表
        /// </summary>
        public string query_tables { get; init; } = "";

        /// <summary>
        /// 聚合求和字段
        /// </summary>
        public string query_sum_fields { get; init; } = "";

        /// <summary>
        /// 聚合分组字段
        /// </summary>
        public string query_group_fields { get; init; } = "";

        /// <summary>
        /// 查询条件
        /// </summary>
        public string query_where { get; init; } = "";

        /// <summary>
        /// 查询SQL
        /// </summary>
        public string query_sql { get; init; } = "";

        /// <summary>
        /// 缓存秒数
        /// </summary>
        public int? cache_ttl { get; init; }

        /// <summary>
        /// 是否多数据集合并
        /// </summary>
        public bool is_multidata { get; init; }
    }
}
