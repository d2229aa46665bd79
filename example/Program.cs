/*
 * Builds and runs the example web host. It puts an Autofac container under ASP.NET Core and scans
 * in the IDependency types. It adds controllers with Newtonsoft JSON and tenant database and Redis
 * support, both configured from connection strings. After Build, the Autofac root scope is
 * published to IocManager.Container before Run, so anything resolving through it works from the
 * first request. A single inline middleware enables request buffering and turns any uncaught
 * exception into a camel-cased JSON CallResult.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using ELROLIN.Common.Web.Extensions;
using ELROLIN.Core.Dependency;
using ELROLIN.Core.Domain;
using ELROLIN.Core.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

var builder = WebApplication.CreateBuilder(args);

// Autofac：库与框架中每个 IDependency 类按自身及其接口注册；低代码查询装饰器在其后注册以覆盖
builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
builder.Host.ConfigureContainer<ContainerBuilder>(container =>
{
    container.RegisterAssemblyTypes(typeof(LowCodeExtensions).Assembly, typeof(IDependency).Assembly)
             .Where(t => typeof(IDependency).IsAssignableFrom(t) && !t.IsAbstract)
             .AsSelf()
             .AsImplementedInterfaces()
             .InstancePerLifetimeScope();
});
builder.Host.UseLowCodeQuery(true);

builder.Services.AddHttpContextAccessor();
// Parameters such as string content are not implicitly required, so a missing value binds as null
// instead of causing a 400 validation response.
builder.Services.AddControllers(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true).AddNewtonsoftJson();
builder.Services.AddTenantDbContenxts(() => builder.Configuration.GetConnectionString("OP_MySql"));
builder.Services.AddCSRedisClient(() => builder.Configuration.GetConnectionString("Redis"));

var app = builder.Build();
// This must come after Build, because the root scope only exists once the host is built.
IocManager.Container = app.Services.GetAutofacRoot();

// 过滤器会回读请求体，需开启缓冲；异常按调用结果返回
app.Use(async (context, next) =>
{
    context.Request.EnableBuffering();
    try
    {
        await next();
    }
    catch (Exception ex)
    {
        var elrolinException = ex as ELROLINException;
        // For example, throwing new ELROLINException("x", EnumStateCode.Unauthorized, 401) gives
        // status 401 with body {"success":false,"code":4010,"message":"x","data":null}. Any other
        // exception gives status 500 with code 500.
        context.Response.StatusCode = elrolinException?.HttpStatusCode ?? 500;
        context.Response.ContentType = "application/json";
        var result = CallResult.Fail(ex.Message, elrolinException?.Code ?? EnumStateCode.Http500InternalServerError);
        await context.Response.WriteAsync(JsonConvert.SerializeObject(result, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() }));
    }
});
app.MapControllers();
app.Run();

public partial class Program
{
}
