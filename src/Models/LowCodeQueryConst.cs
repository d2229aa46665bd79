/*
 * Defines the session placeholder tokens a low-code query may reference, in two spellings with
 * "@@" and "@_" prefixes, each mapped to a display label. It also formats cache keys for a stored
 * query definition and for that query's results. Result keys and the result pattern share the
 * "lowcode:{queryName}:" prefix, so matching the pattern reaches every cached result of one query.
 * The definition key uses the separate "lowcode_query:" prefix and is never matched by that
 * pattern.
 */
using System.Collections.Generic;

namespace ELROLIN.Common.Web.Models
{
    public class LowCodeQueryConst
    {
        public const string SESSION_CURRENT_USER_ID = "@@CURRENT_USER_ID";
        public const string SESSION_CURRENT_STORE_ID = "@@CURRENT_STORE_ID";
        public const string SESSION_CURRENT_ORG_ID = "@@CURRENT_ORG_ID";
        public const string SESSION_CURRENT_OPEN_ID = "@@CURRENT_OPEN_ID";
        public const string SESSION_OPERATER_ORG_ID = "@@OPERATER_ORG_ID";
        public const string MY_SESSION_CURRENT_USER_ID = "@_CURRENT_USER_ID";
        public const string MY_SESSION_CURRENT_STORE_ID = "@_CURRENT_STORE_ID";
        public const string MY_SESSION_CURRENT_ORG_ID = "@_CURRENT_ORG_ID";
        public const string MY_SESSION_CURRENT_OPEN_ID = "@_CURRENT_OPEN_ID";
        public const string MY_SESSION_OPERATER_ORG_ID = "@_OPERATER_ORG_ID";

        /// <summary>
        /// Key for the cached query definition itself, for example name "sales" gives
        /// lowcode_query:sales.
        /// </summary>
        public static string GetLowCodeQueryCacheKey(string name)
        {
            return $"lowcode_query:{name}";
        }

        /// <summary>
        /// 获取查询结果缓存键（包含查询名称和条件哈希值）
        /// </summary>
        /// <param name="queryName">查询名称</param>
        /// <param name="conditionHash">条件哈希值</param>
        /// <returns>查询结果缓存键</returns>
        public static string GetLowCodeQueryResultCacheKey(string queryName, string conditionHash)
        {
            return $"lowcode:{queryName}:{conditionHash}";
        }

        /// <summary>
        /// 获取查询结果缓存键模式（用于批量删除）
        /// </summary>
        /// <param name="queryName">查询名称</param>
        /// <returns>查询结果缓存键模式</returns>
        public static string GetLowCodeQueryResultCacheKeyPattern(string queryName)
        {
            // Matches every key GetLowCodeQueryResultCacheKey builds for the same name, for
            // example lowcode:sales:*. Because a colon follows the name, the pattern for "sales"
            // does not also match keys for "sales2".
            return $"lowcode:{queryName}:*";
        }


        /// <summary>
        /// Each getter returns one shared mutable dictionary, so a change made by one caller is seen
        /// by all.
        /// </summary>
        public static Dictionary<string, string> SupportSessionFields { get { return _supportSessionValues; } }

        public static Dictionary<string, string> MySupportSessionFields { get { return _mySupportSessionValues; } }

        /// <summary>
        /// Keys reuse the constants above, so each label stays tied to the exact token text. A
        /// duplicated key would make the collection initializer throw during type initialization.
        /// </summary>
        private static Dictionary<string, string> _supportSessionValues = new Dictionary<string, string>()
            {
                { SESSION_CURRENT_USER_ID, "当前登录用户ID" },
                { SESSION_CURRENT_STORE_ID, "当前登录门店ID" },
                { SESSION_CURRENT_ORG_ID, "当前登录机构ID" },
                { SESSION_CURRENT_OPEN_ID, "当前会员OpenId" },
                { SESSION_OPERATER_ORG_ID, "技服平台账套ID" },
            };

        private static Dictionary<string, string> _mySupportSessionValues = new Dictionary<string, string>()
            {
                { MY_SESSION_CURRENT_USER_ID, "当前登录用户ID" },
                { MY_SESSION_CURRENT_STORE_ID, "当前登录门店ID" },
                { MY_SESSION_CURRENT_ORG_ID, "当前登录机构ID" },
                { MY_SESSION_CURRENT_OPEN_ID, "当前会员OpenId" },
                { MY_SESSION_OPERATER_ORG_ID, "技服平台账套ID" },
            };

    }
}
