/*
 * Registers three scoped EF Core contexts whose connection strings are chosen each time their
 * options are built. When AppSettings:IsLocalDB is true, the SQL Server and MySQL contexts use
 * fixed connection strings from configuration. Otherwise they use per-tenant strings from
 * AppConst, keyed by the current request's customer id. The third context always uses the caller's
 * delegate, and repositories are registered last.
 */
using ELROLIN.AspNetCore.Mvc.Extensions;
using ELROLIN.Common.Base.Models;
using ELROLIN.Core.Dependency;
using ELROLIN.EntityFrameworkCore.DbContexts;
using ELROLIN.EntityFrameworkCore.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace ELROLIN.Common.Web.Extensions
{
    public static class DbExtensions
    {
        public static void AddTenantDbContenxts(this IServiceCollection services, Func<string> funcGetOPConnStr)
        {
            services.AddDbContext<EfCoreDbContext>(options =>
            {
                var config = IocManager.Resolve<IConfiguration>();
                if (config != null && config.GetValue<bool>("AppSettings:IsLocalDB"))
                {
                    var connStr = config.GetConnectionString("DataBase");
                    // Tells EF Core to generate SQL for compatibility level 120.
                    options.UseSqlServer(connStr, o => o.UseCompatibilityLevel(120));
                }
                else
                {
                    // The customer id must be a valid GUID string, or the Guid constructor throws
                    // while the context is being created.
                    var connStr = AppConst.SQLServerConnectionString(new Guid(NHttpContext.Current.CurrentCustomerId()));
                    options.UseSqlServer(connStr, o => o.UseCompatibilityLevel(120));
                }
            }, ServiceLifetime.Scoped, ServiceLifetime.Scoped);

            services.AddDbContext<EfCoreOtherDbContext>(options =>
            {
                var config = IocManager.Resolve<IConfiguration>();
                if (config != null && config.GetValue<bool>("AppSettings:IsLocalDB"))
                {
                    var connStr = config.GetConnectionString("ERP_MySql");
                    // ServerVersion.AutoDetect connects to the server to read its version, so the
                    // database must be reachable whenever these options are built.
                    options.UseMySql(connStr, ServerVersion.AutoDetect(connStr), null);
                }
                else
                {
                    var connStr = AppConst.ERPMySQLConnectionString(new Guid(NHttpContext.Current.CurrentCustomerId()));
                    options.UseMySql(connStr, ServerVersion.AutoDetect(connStr), null);
                }
            }, ServiceLifetime.Scoped, ServiceLifetime.Scoped);

            services.AddDbContext<EfCoreOpDbContext>(options =>
            {
                // The delegate is invoked on every options build, not once at registration.
                var connStr = funcGetOPConnStr.Invoke();
                options.UseMySql(connStr, ServerVersion.AutoDetect(connStr), null);
            }, ServiceLifetime.Scoped, ServiceLifetime.Scoped);

            services.AddEFCoreRespository();
        }
    }
}
