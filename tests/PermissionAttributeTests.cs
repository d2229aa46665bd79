/*
 * Runs PermissionAttribute as an action filter over a hand-built ActionExecutingContext whose
 * request services hold a RecordingChecker. Each case then checks which permission codes were
 * asked for and whether the next delegate ran. The cases cover a fixed code, CodeProperty turning
 * an argument's Id into an .edit or .add suffix, ambiguity between two candidate arguments, a
 * resolver type combined with CodeProperty, and a denied code.
 */
using ELROLIN.Common.Web.Filters;
using ELROLIN.Common.Web.Services.Interface;
using ELROLIN.Core.Exceptions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace ELROLIN.Common.Web.Tests
{
    public class PermissionAttributeTests
    {
        /// <summary>
        /// Keeps every code it is asked about, in call order, and answers with Grant, so tests can
        /// assert both the codes and the denied path.
        /// </summary>
        private class RecordingChecker : IPermissionChecker
        {
            public List<string> Asked { get; } = new();

            public bool Grant { get; set; } = true;

            public Task<bool> HasPermissionAsync(string permissionCode)
            {
                Asked.Add(permissionCode);
                return Task.FromResult(Grant);
            }
        }

        /// <summary>
        /// The tests pass "id" as CodeProperty and still expect Id to be read, so the lookup is
        /// expected to ignore case.
        /// </summary>
        private class CouponInput
        {
            public long Id { get; set; }
        }

        /// <summary>
        /// xUnit builds a new class instance for each test, so Asked starts empty and _actionRan
        /// starts false in every test.
        /// </summary>
        private readonly RecordingChecker _checker = new();
        private bool _actionRan;

        private async Task RunAsync(PermissionAttribute attribute, Dictionary<string, object> arguments = null)
        {
            // The checker is registered only here in RequestServices, so the attribute has to
            // resolve it from the request for any of these tests to pass.
            var httpContext = new DefaultHttpContext
            {
                RequestServices = new ServiceCollection().AddSingleton<IPermissionChecker>(_checker).BuildServiceProvider()
            };
            var actionContext = new ActionContext(httpContext, new RouteData(), new ActionDescriptor());
            var context = new ActionExecutingContext(actionContext, new List<IFilterMetadata>(), arguments ?? new Dictionary<string, object>(), null);
            // The next delegate is the only place _actionRan is set, so a false flag afterwards
            // means the filter stopped before calling next.
            await attribute.OnActionExecutionAsync(context, () =>
            {
                _actionRan = true;
                return Task.FromResult(new ActionExecutedContext(actionContext, new List<IFilterMetadata>(), null));
            });
        }

        [Fact]
        public async Task FixedCode_IsCheckedAndTheActionRuns()
        {
            await RunAsync(new PermissionAttribute("store.set-promotion"));

            Assert.Equal(new[] { "store.set-promotion" }, _checker.Asked);
            Assert.True(_actionRan);
        }

        [Fact]
        public async Task CodeProperty_GivesEditForAnIdAndAddWithout()
        {
            // Id 5 yields the .edit code, while a default Id of 0 yields .add. Asked keeps both
            // results in call order.
            await RunAsync(new PermissionAttribute("store.set-coupon") { CodeProperty = "id" }, new() { ["input"] = new CouponInput { Id = 5 } });
            await RunAsync(new PermissionAttribute("store.set-coupon") { CodeProperty = "id" }, new() { ["input"] = new CouponInput() });

            Assert.Equal(new[] { "store.set-coupon.edit", "store.set-coupon.add" }, _checker.Asked);
        }

        [Fact]
        public async Task TwoArgumentsWithTheProperty_AreRefusedUnlessCodeArgumentNamesOne()
        {
            var arguments = new Dictionary<string, object> { ["a"] = new CouponInput { Id = 5 }, ["b"] = new CouponInput() };

            // Both arguments carry an Id, so with no CodeArgument there is no single argument to
            // read and the call is refused.
            var ex = await Assert.ThrowsAsync<ELROLINException>(() => RunAsync(new PermissionAttribute("store.set-coupon") { CodeProperty = "id" }, arguments));
            Assert.Contains("歧义", ex.Message);

            await RunAsync(new PermissionAttribute("store.set-coupon") { CodeProperty = "id", CodeArgument = "b" }, arguments);
            // Only one code is recorded across both runs, so the ambiguity is refused before the
            // checker is asked. Naming "b", whose Id is 0, gives .add.
            Assert.Equal(new[] { "store.set-coupon.add" }, _checker.Asked);
        }

        [Fact]
        public async Task CodeResolverTypeWithCodeProperty_IsRefused()
        {
            var ex = await Assert.ThrowsAsync<ELROLINException>(() => RunAsync(new PermissionAttribute(typeof(IPermissionCodeResolver)) { CodeProperty = "id" }));

            Assert.Contains("不可同时使用", ex.Message);
            // Combining a resolver type with CodeProperty is refused before any permission is
            // checked.
            Assert.Empty(_checker.Asked);
        }

        [Fact]
        public async Task DeniedCode_ThrowsAndTheActionDoesNotRun()
        {
            _checker.Grant = false;

            // With Grant set to false, the filter throws this exact message instead of calling
            // next.
            var ex = await Assert.ThrowsAsync<ELROLINException>(() => RunAsync(new PermissionAttribute("store.set-promotion")));

            Assert.Equal("无操作权限", ex.Message);
            Assert.False(_actionRan);
        }
    }
}
