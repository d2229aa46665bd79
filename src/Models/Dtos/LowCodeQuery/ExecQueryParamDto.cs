namespace ELROLIN.Common.Web.Models.Dtos.LowCodeQuery
{
    /// <summary>
    /// 查询参数
    /// </summary>
    public class ExecQueryParamDto
    {
        /// <summary>
        /// 参数名称，只能包含字母和下划线（实际执行时会在前方加@）
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 参数操作符,为空默认等于
        ///     参数操作符对于数组类型的值：
        /// between：范围查询
        /// in：范围查询（等同于between）
        /// notin：取反范围查询（对应sql的not in）
        /// not in：取反范围查询（等同于notin）
        /// group：“或”操作
        /// groupnot：“取反或”操作
        /// </summary>
        public string? Oper { get; set; }

        /// <summary>
        /// 参数值
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// 参数值来源 cid（主门店）、both（集团+子部门）、parent（集团所有门店）、parent_child(集团所有门店+子部门)
        /// </summary>
        public string? ValueSource { get; set; }

        /// <summary>
        /// 分隔符
        /// </summary>
        public char SplitChar { get; set; }

        /// <summary>
        /// 是否对该参数进行分字处理
        /// </summary>
        public bool IsCutWord { get; set; } = true;

        /// <summary>
        /// 保留字长度 分词时该参数生效
        /// </summary>
        public int CutWordSaveLen { get; set; } = 1;
        /// <summary>
        /// 拆分后的关键词
        /// </summary>
        public string[] Attach { get; set; }
    }
}
