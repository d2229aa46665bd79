/*
 * Registers Redis access through a singleton CSRedisClientFactory. With AppSettings:IsLocalDB set,
 * every tenant gets the configured "Redis" string; otherwise AppConst supplies a per-tenant one.
 */
using ELROLIN.AspNetCore.Mvc.Extensions;
using ELROLIN.Common.Base.Models;
using ELROLIN.Core.Dependency;
using ELROLIN.CSRedisCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System;

namespace ELROLIN.Common.Web.Extensions
{
    public static class RedisExtensions
    {
        public static void AddCSRedisClient(this Microsoft.Extensions.DependencyInjection.IServiceCollection services, Func<string> funGetDefaultClientConntionString)
        {
            var factory = new CSRedisClientFactory();
            // The delegate is called once, right away, and the resulting client also becomes
            // RedisHelper's global client.
            var defaultClient = new CSRedisClientEx(funGetDefaultClientConntionString.Invoke());
            RedisHelper.Initialization(defaultClient);
            factory.Initialization(defaultClient, (tenantId) =>
            {
                var config = IocManager.Resolve<IConfiguration>();
                if (config != null && config.GetValue<bool>("AppSettings:IsLocalDB"))
                {
                    return config.GetConnectionString("Redis");
                }
                else
                {
                    return AppConst.ERPRedisConnectionString(tenantId);
                }
            });
            // TryAdd leaves any earlier registration of these services in place.
            services.TryAddSingleton(factory);
            services.TryAddScoped<CSRedis.CSRedisClient>(serviceProvider =>
            {
                // Each scope gets the client for the current request's customer GUID; a non-GUID
                // id makes the Guid constructor throw.
                return factory.GetClient(new Guid(NHttpContext.Current.CurrentCustomerId()));
            });
        }
    }
}
