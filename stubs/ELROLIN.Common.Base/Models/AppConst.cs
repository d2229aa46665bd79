// Stand-in for ELROLIN.Common.Base.Models.AppConst (sibling library, served by no registry).
// It replaces the tenant registry: every tenant gets the connection strings and mini-program app
// id of the host's settings (ConnectionStrings DataBase, ERP_MySql, Mall_MySql, Redis;
// AppSettings:ERPXCXAppId).
using ELROLIN.Core.Dependency;
using Microsoft.Extensions.Configuration;

namespace ELROLIN.Common.Base.Models
{
    public static class AppConst
    {
        private static IConfiguration Configuration => IocManager.Resolve<IConfiguration>();

        /// <summary>
        /// 租户业务库（SQL Server）连接字符串
        /// </summary>
        public static string SQLServerConnectionString(Guid orgId) => Configuration?.GetConnectionString("DataBase");

        /// <summary>
        /// 租户 ERP 库（MySQL）连接字符串
        /// </summary>
        public static string ERPMySQLConnectionString(Guid orgId) => Configuration?.GetConnectionString("ERP_MySql");

        /// <summary>
        /// 租户商城库（MySQL）连接字符串
        /// </summary>
        public static string MallMySQLConnectionString(Guid orgId) => Configuration?.GetConnectionString("Mall_MySql");

        /// <summary>
        /// 租户 Redis 连接字符串
        /// </summary>
        public static string ERPRedisConnectionString(Guid orgId) => Configuration?.GetConnectionString("Redis");

        /// <summary>
        /// 租户 ERP 小程序 AppId
        /// </summary>
        public static string ERPXCXAppId(Guid orgId) => Configuration?["AppSettings:ERPXCXAppId"];
    }
}
