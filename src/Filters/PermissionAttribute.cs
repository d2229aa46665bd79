using ELROLIN.Common.Web.Services.Interface;
using ELROLIN.Core.Exceptions;
using Microsoft.AspNetCore.Mvc.Filters;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace ELROLIN.Common.Web.Filters
{
    /// <summary>
    /// 权限校验特性。用于在 Action 上挂权限码，进入方法前调用 <see cref="IPermissionChecker"/> 校验；
    /// 无权限时抛出 <see cref="ELROLINException"/>。
    /// <para><b>解析 auth_code 的三种方式：</b></para>
    /// <list type="number">
    /// <item>
    /// <term>绝对码（固定一个权限码）</term>
    /// <description><c>[Permission("store.set-promotion")]</c> — 传入的 <b>Code</b> 直接当作权限码。</description>
    /// </item>
    /// <item>
    /// <term>是否新增/更新（派生码 编辑 .edit / 添加 .add）</term>
    /// <description><c>[Permission("store.set-coupon", CodeProperty = "id")]</c> — 按请求参数的
    /// <b>id 是否非空非0</b> 判定：<c>基础码.edit</c> / <c>基础码.add</c>，可通过
    /// <see cref="CodeIfTrue"/> / <see cref="CodeIfFalse"/> 自定义后缀；
    /// 多个绑定参数同属性时，用 <see cref="CodeArgument"/> 指定参数名消除歧义。</description>
    /// </item>
    /// <item>
    /// <term>解析器解析</term>
    /// <description><c>[Permission(typeof(MyRecordCodeResolver))]</c> — 从请求作用域解析
    /// <c>IPermissionCodeResolver</c> 实现，由其返回最终权限码；解析器需在容器中注册。</description>
    /// </item>
    /// </list>
    /// <para><b>CodeResolverType</b> 与 <b>CodeProperty</b> 不可同时使用。</para>
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Method,
        AllowMultiple = false,
        Inherited = true)]
    public class PermissionAttribute : ActionFilterAttribute
    {
        /// <summary>
        /// 固定权限码（即 auth_code）；设置 <see cref="CodeProperty"/> 时作为基础码。
        /// </summary>
        public string? Code { get; }

        /// <summary>
        /// 运行时权限码解析器类型。不可与 <see cref="CodeProperty"/> 同时使用。
        /// </summary>
        public Type? CodeResolverType { get; }

        /// <summary>
        /// 读取 <see cref="CodeProperty"/> 的 Action 参数名；多个绑定参数同含该属性时用于消除歧义。
        /// </summary>
        public string CodeArgument { get; set; }

        /// <summary>
        /// 参与判定的属性名，一般传 <c>"id"</c>。设置后按其取值拼接派生码 <c>Code + "." + 后缀</c>，
        /// 不可与 <see cref="CodeResolverType"/> 同时使用。
        /// </summary>
        public string? CodeProperty { get; set; }

        /// <summary>
        /// <see cref="CodeProperty"/> 值为<b>非空</b>时使用的权限码后缀，默认 <c>edit</c>（编辑）。
        /// </summary>
        public string CodeIfTrue { get; set; } = "edit";

        /// <summary>
        /// <see cref="CodeProperty"/> 为<b>空</b>时使用的权限码后缀，默认 <c>add</c>（新增）。
        /// </summary>
        public string CodeIfFalse { get; set; } = "add";

        /// <summary>
        /// 绝对权限码：直接将传入的 <paramref name="code"/> 作为 auth_code 使用。
        /// </summary>
        public PermissionAttribute(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                throw new ArgumentException("权限码不能为空", nameof(code));
            }

            Code = code;
        }

        /// <summary>
        /// 运行时解析：通过指定的 <see cref="IPermissionCodeResolver"/> 实现类型解析最终权限码。
        /// </summary>
        public PermissionAttribute(Type codeResolverType)
        {
            CodeResolverType = codeResolverType ?? throw new ArgumentNullException(nameof(codeResolverType));
        }

        /// <inheritdoc />
        /// <exception cref="ELROLINException">权限码解析失败或无权限时抛出。</exception>
        public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            // This conflict is checked on every request rather than in the constructor, because
            // CodeProperty is set as a named property after construction.
            if (CodeResolverType != null && !string.IsNullOrWhiteSpace(CodeProperty))
            {
                throw new ELROLINException("CodeResolverType 与 CodeProperty 不可同时使用");
            }

            // 请求作用域：权限码解析器与权限校验器都以“请求”为生命周期，
            // 必须从 HttpContext.RequestServices 解析，避免在单例/特性工厂中注入请求服务导致生命周期错误。
            IServiceProvider requestServices = context.HttpContext.RequestServices
                ?? throw new ELROLINException("请求服务作用域不可用，无法进行权限校验");

            string? resolvedCode = Code;
            if (CodeResolverType != null)
            {
                // A resolver that is not registered in the container returns null here and is
                // reported the same way as a type that does not implement the interface.
                if (requestServices.GetService(CodeResolverType) is not IPermissionCodeResolver resolver)
                {
                    throw new ELROLINException($"权限码解析器 {CodeResolverType.Name} 未实现 IPermissionCodeResolver 或未注册");
                }

                resolvedCode = resolver.Resolve(context);
            }
            else if (!string.IsNullOrWhiteSpace(CodeProperty))
            {
                object? propValue = GetPropertyValue(context, CodeProperty);
                // Example: Code "store.set-coupon" with id 5 gives "store.set-coupon.edit", and
                // with id 0 or null gives "store.set-coupon.add".
                resolvedCode = Code + "." + (IsTruthy(propValue) ? this.CodeIfTrue : this.CodeIfFalse);
            }
            // This catches a resolver that returns blank; Code alone is never blank because the
            // string constructor rejects it.
            if (string.IsNullOrWhiteSpace(resolvedCode))
            {
                throw new ELROLINException("权限码解析失败");
            }

            var checker = requestServices.GetService(typeof(IPermissionChecker)) as IPermissionChecker
                        ?? throw new ELROLINException("未注册 IPermissionChecker，无法进行权限校验");

            // Denial throws rather than setting context.Result, so the global exception handling
            // decides the response shape.
            if (!await checker.HasPermissionAsync(resolvedCode))
            {
                throw new ELROLINException("无操作权限");
            }

            // Calling next directly, without the base method, means OnActionExecuting and
            // OnActionExecuted overrides never run for this filter.
            await next.Invoke();
        }

        /// <summary>
        /// 取 Action 请求入参的指定属性值。
        /// <para>未指定 <see cref="CodeArgument"/>：在 <c>ActionArguments</c> 中按“包含该属性的非 null 参数”唯一定位；
        /// 恰好 1 个符合则取其值，0 个 / 多个则抛出异常（多个时提示改用 CodeArgument）。</para>
        /// <para>指定了 <see cref="CodeArgument"/>：按参数名精确取参，再反射读取属性，去歧义。</para>
        /// </summary>
        internal object? GetPropertyValue(ActionExecutingContext context, string propertyName)
        {
            object? valueObj;

            if (string.IsNullOrWhiteSpace(CodeArgument))
            {
                // Arguments are matched by whether their runtime type has the property, compared
                // case-insensitively, so "id" also finds Id; null arguments never count.
                var hits = context.ActionArguments.Values
                    .Where(v => v != null
                                && v.GetType().GetProperty(
                                        propertyName,
                                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                                    != null)
                    .ToList();

                if (hits.Count == 0)
                {
                    throw new ELROLINException($"权限码解析失败：无法定位包含属性 {propertyName} 的请求参数，请显式指定 CodeArgument");
                }

                // Two bound models that both have the property cannot be told apart, so the
                // request fails instead of guessing; setting CodeArgument removes the ambiguity.
                if (hits.Count > 1)
                {
                    throw new ELROLINException($"权限码解析失败：有 {hits.Count} 个已绑定参数包含属性 {propertyName}，存在歧义，请显式指定 CodeArgument");
                }

                valueObj = hits[0];
            }
            else
            {
                if (!context.ActionArguments.TryGetValue(CodeArgument, out valueObj))
                {
                    throw new ELROLINException($"权限码解析失败：Action 参数 {CodeArgument} 不存在");
                }

                if (valueObj == null)
                {
                    throw new ELROLINException($"权限码解析失败：Action 参数 {CodeArgument} 为 null");
                }
            }

            var prop = valueObj.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (prop == null)
            {
                throw new ELROLINException($"权限码解析失败：参数类型 {valueObj.GetType().Name} 上不存在属性 {propertyName}");
            }

            return prop.GetValue(valueObj);
        }

        /// <summary>
        /// 将任意值判定真假：<c>null</c>、空/全空白字符串、<c>false</c>、0、空 <see cref="Guid"/>、
        /// 默认 <see cref="DateTime"/> 等默认值均为假，其余视为真。
        /// </summary>
        internal static bool IsTruthy(object? value)
        {
            if (value == null) return false;

            var type = value.GetType();
            // An enum is false only at its zero value, even if zero is not a defined member.
            if (type.IsEnum)
                return Convert.ToDecimal(value) != 0;

            return value switch
            {
                bool b => b,
                string s => !string.IsNullOrWhiteSpace(s),
                char c => c != '\0',
                Guid g => g != Guid.Empty,
                DateTime dt => dt != default,
                DateTimeOffset dto => dto != default,
                TimeSpan ts => ts != default,
                float f => f != 0f,
                double d => d != 0d,
                _ when value is byte or sbyte or short or ushort or int or uint or long or ulong or decimal =>
                    Convert.ToDecimal(value) != 0,
                _ => true
            };
        }
    }
}
