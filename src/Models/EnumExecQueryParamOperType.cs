using System.ComponentModel;

namespace ELROLIN.Common.Web.Models
{
    /// <summary>
    /// 低代码查询参数操作符
    /// 低代码查询解析时，根据不同的操作符生成不同的 SQL 片段
    /// </summary>
    public enum EnumExecQueryParamOperType
    {
        /// <summary>
        /// = 等于
        /// </summary>
        [Description("=")] 
        等于 = 1,

        /// <summary>
        /// != 不等于
        /// </summary>
        [Description("!=")] 
        不等于 = 2,

        /// <summary>
        /// > 大于
        /// </summary>
        [Description(">")] 
        大于 = 3,

        /// <summary>
        /// >= 大于等于
        /// </summary>
        [Description(">=")] 
        大于等于 = 4,

        /// <summary>
        /// &lt; 小于
        /// </summary>
        [Description("<")] 
        小于 = 5,

        /// <summary>
        /// &lt;= 小于等于
        /// </summary>
        [Description("<=")] 
        小于等于 = 6,

        /// <summary>
        /// include 包含
        /// </summary>
        [Description("include")] 
        包含 = 7,

        /// <summary>
        /// notinclude 不包含
        /// </summary>
        [Description("notinclude")] 
        不包含 = 8,

        /// <summary>
        /// in 在规定值中
        /// </summary>
        [Description("in")] 
        在规定值 = 9,

        /// <summary>
        /// notin 不在规定值中
        /// </summary>
        [Description("notin")] 
        不在规定值 = 10,

        /// <summary>
        /// orlike 或包含
        /// </summary>
        [Description("orlike")] 
        或包含 = 11
    }
}
