/*
 * Wraps another ILowCodeQueryManager and caches the results of its four query methods in Redis
 * when the query's config sets a positive cache_ttl. Each query method loads the config through
 * the inner manager and builds an MD5 key from the input plus a per-user context string. On a hit
 * it returns the cached value; on a miss it runs the inner query and stores the result for
 * cache_ttl seconds. Building the user context string also enforces session rules: the 蓝粤线上商城
 * module needs a valid member login or a tenant, and CURRENT_OPEN_ID is rejected outside it. Redis
 * failures are logged and treated as a miss or a skipped write, and the static clear method
 * deletes every cached entry for a query name.
 */
using CSRedis;
using ELROLIN.Common.Web.Models;
using ELROLIN.Common.Web.Models.Dtos.LowCodeQuery;
using ELROLIN.Common.Web.Services.Interface;
using ELROLIN.Core.Domain;
using ELROLIN.Core.Dependency;
using ELROLIN.Core.Exceptions;
using ELROLIN.Common.Base.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ELROLIN.Common.Web.Services.Implement
{
    public class LowCodeQueryManagerCacheDecorator : ILowCodeQueryManager, IDependency
    {
        /// <summary>
        /// Results whose JSON is larger than 5 MiB (5,242,880 UTF-8 bytes) are not written to
        /// Redis.
        /// </summary>
        private const int MaxCacheSizeBytes = 5 * 1024 * 1024;
        private static readonly Regex SessionVarRegex = new Regex(@"@@[a-zA-Z0-9_]+|@_[a-zA-Z0-9_]+", RegexOptions.Compiled);
        private readonly ILowCodeQueryManager _inner;
        private readonly ILogger<LowCodeQueryManagerCacheDecorator> _logger;
        private readonly ICurrentUserContext? _currentUserContext;
        /// <summary>
        /// A settable property rather than a constructor argument; when it or its HttpContext is
        /// null, the store id header becomes an empty string in the key.
        /// </summary>
        public IHttpContextAccessor? HttpContextAccessor { get; set; }

        public LowCodeQueryManagerCacheDecorator(ILowCodeQueryManager inner, ILogger<LowCodeQueryManagerCacheDecorator> logger, ICurrentUserContext? currentUserContext)
        {
            _inner = inner;
            _logger = logger;
            _currentUserContext = currentUserContext;
        }

        public async Task<CallResult<DataSet>> ExecMultidataQueryAsync(ExecMultidataQueryAsyncInputDto inputDto)
        {
            var query = await GetQueryConfigAsync(inputDto.Name);
            // The config is loaded before the lookup because both the TTL and the user context
            // part of the key come from it. The hash is taken before the inner call, which
            // fills in defaults such as OrderBy on the input.
            var conditionHash = query is { cache_ttl: > 0 } ? GenerateConditionHash(inputDto, query) : null;
            // A null config, a null cache_ttl or a value of 0 or less fails this pattern, so the
            // call goes straight to the inner manager and nothing is cached.
            if (query is { cache_ttl: > 0 })
            {
                var cached = await TryGetCachedResultAsync<CallResult<DataSet>>(query.query_name, conditionHash);
                if (cached is not null)
                {
                    return cached;
                }
            }

            // On a miss the result is written whatever its Success value, so an unsuccessful
            // result is also served from the cache until the TTL expires.
            var result = await _inner.ExecMultidataQueryAsync(inputDto);
            if (query is { cache_ttl: > 0 })
            {
                await TrySetCachedResultAsync(query.query_name, conditionHash, result, query.cache_ttl.Value, query.query_name);
            }

            return result;
        }

        /// <summary>
        /// Follows the same hash, lookup, inner call and write sequence as ExecMultidataQueryAsync,
        /// typed for CallResult.
        /// </summary>
        public async Task<CallResult> ExecQueryAsync(ExecQueryAsyncInputDto inputDto)
        {
            var query = await GetQueryConfigAsync(inputDto.Name);
            var conditionHash = query is { cache_ttl: > 0 } ? GenerateConditionHash(inputDto, query) : null;
            if (query is { cache_ttl: > 0 })
            {
                var cached = await TryGetCachedResultAsync<CallResult>(query.query_name, conditionHash);
                if (cached is not null)
                {
                    return cached;
                }
            }

            var result = await _inner.ExecQueryAsync(inputDto);
            if (query is { cache_ttl: > 0 })
            {
                await TrySetCachedResultAsync(query.query_name, conditionHash, result, query.cache_ttl.Value, query.query_name);
            }

            return result;
        }

        /// <summary>
        /// Follows the same hash, lookup, inner call and write sequence, delegating to the inner
        /// group query.
        /// </summary>
        public async Task<CallResult> ExecGroupQueryAsync(ExecQueryAsyncInputDto inputDto)
        {
            var query = await GetQueryConfigAsync(inputDto.Name);
            var conditionHash = query is { cache_ttl: > 0 } ? GenerateConditionHash(inputDto, query) : null;
            if (query is { cache_ttl: > 0 })
            {
                var cached = await TryGetCachedResultAsync<CallResult>(query.query_name, conditionHash);
                if (cached is not null)
                {
                    return cached;
                }
            }

            var result = await _inner.ExecGroupQueryAsync(inputDto);
            if (query is { cache_ttl: > 0 })
            {
                await TrySetCachedResultAsync(query.query_name, conditionHash, result, query.cache_ttl.Value, query.query_name);
            }

            return result;
        }

        public async Task<PagingCallResult> ExecQueryPagingAsync(ExecQueryPagingAsyncInputDto inputDto)
        {
            var query = await GetQueryConfigAsync(inputDto.Name);
            var conditionHash = query is { cache_ttl: > 0 } ? GenerateConditionHash(inputDto, query) : null;
            // Reads from the cache only when PageNo is above 0, while the write below happens for
            // any PageNo whenever the TTL is positive.
            if (inputDto.PageNo > 0 && query is { cache_ttl: > 0 })
            {
                var cached = await TryGetCachedResultAsync<PagingCallResult>(query.query_name, conditionHash);
                if (cached is not null)
                {
                    return cached;
                }
            }

            var result = await _inner.ExecQueryPagingAsync(inputDto);
            if (query is { cache_ttl: > 0 })
            {
                await TrySetCachedResultAsync(query.query_name, conditionHash, result, query.cache_ttl.Value, query.query_name);
            }

            return result;
        }

        /// <summary>
        /// Passes straight through with no caching.
        /// </summary>
        public Task<CallResult> GetOptionsByQueryAsync(string query_name, string queryString) =>
            _inner.GetOptionsByQueryAsync(query_name, queryString);

        /// <summary>
        /// Uncached pass-through; every query method above loads its config through this call
        /// before deciding whether to cache.
        /// </summary>
        public Task<LowCodeQueryConfigDto> GetQueryConfigAsync(string query_name, bool forceRefresh = false) =>
            _inner.GetQueryConfigAsync(query_name, forceRefresh);

        /// <summary>
        /// Serializes the input together with the user context key and returns the MD5 digest as 32
        /// lowercase hex characters, so the same input from different users or stores gives
        /// different keys. Exceptions from GetUserContextKey propagate, which stops the query
        /// before the inner call runs.
        /// </summary>
        private string GenerateConditionHash<T>(T inputDto, LowCodeQueryConfigDto query)
        {
            var userContextKey = GetUserContextKey(query);
            var payload = JsonConvert.SerializeObject(new
            {
                inputDto,
                userContextKey
            });

            using var md5 = MD5.Create();
            var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(payload));
            return BitConverter.ToString(hash).Replace("-", "").ToLower();
        }

        /// <summary>
        /// Returns the per-user part of the cache key and applies the session variable rules; it
        /// runs only for queries with a positive TTL.
        /// </summary>
        private string GetUserContextKey(LowCodeQueryConfigDto query)
        {
            try
            {
                // SQL Server scripts name session variables with @@ and other database types with
                // @_, for example @@CURRENT_OPEN_ID versus @_CURRENT_OPEN_ID.
                var sessionSymbol = query.db_type == EnumDBType.SQLServer ? "@@" : "@_";
                var openIdVariable = $"{sessionSymbol}CURRENT_OPEN_ID";
                if (query.module != EnumLowCodeQueryModule.蓝粤线上商城 && UsesSessionVariable(query, openIdVariable))
                {
                    throw new ELROLINException($"会话变量{openIdVariable}仅支持蓝粤线上商城(module=6)", EnumStateCode.ServiceException, 500);
                }

                if (query.module == EnumLowCodeQueryModule.蓝粤线上商城)
                {
                    // A 蓝粤线上商城 query that uses none of the member session variables is keyed by
                    // tenant and the raw current-shop-store-id header instead of by member; an
                    // empty tenant id throws instead of producing a key.
                    if (!UsesMallMemberSession(query, query.db_type))
                    {
                        var tenantId = _currentUserContext!.TenantId;
                        if (tenantId == Guid.Empty)
                        {
                            throw new ELROLINException("租户信息缺失", EnumStateCode.ServiceException, 500);
                        }
                        var storeIdRaw = HttpContextAccessor?.HttpContext?.Request.Headers["current-shop-store-id"].ToString() ?? "";
                        return "elrenor-public:" + JsonConvert.SerializeObject(new { tenantId, storeIdRaw });
                    }

                    // Member-session queries need a logged-in user with a non-empty OrgId,
                    // IsMember set and a non-blank OpenId; each missing piece throws a 401, and
                    // the four identity values together form the key.
                    var mallUser = _currentUserContext!.GetCurrentElreNorUser();
                    if (mallUser == null || mallUser.OrgId == Guid.Empty)
                    {
                        throw new ELROLINException("未登录或会员登录凭证已过期", EnumStateCode.Unauthorized, 401);
                    }

                    if (!mallUser.IsMember)
                    {
                        throw new ELROLINException("请先绑定手机号", EnumStateCode.Unauthorized, 401);
                    }

                    if (string.IsNullOrWhiteSpace(mallUser.OpenId))
                    {
                        throw new ELROLINException("会员登录凭证缺少OpenId，请重新登录", EnumStateCode.Unauthorized, 401);
                    }

                    return "elrenor:" + JsonConvert.SerializeObject(new
                    {
                        mallUser.UserId,
                        mallUser.StoreId,
                        mallUser.OrgId,
                        mallUser.OpenId
                    });
                }

                // Only MySQL online-mall queries resolve the mall user; every other query resolves
                // the current user.
                var isMallUser = query.db_type == EnumDBType.MySQL && query.module == EnumLowCodeQueryModule.在线商城;
                // A null user, or a null user context, yields the shared key anonymous, so all
                // such callers share the same cached results.
                var userInfo = _currentUserContext?.GetCurrentUser(isMallUser);
                if (userInfo is null)
                {
                    return "anonymous";
                }

                return $"{userInfo.UserId}:{userInfo.StoreId}:{userInfo.OrgId}";
            }
            catch (ELROLINException) when (query.module == EnumLowCodeQueryModule.蓝粤线上商城 || UsesSessionVariable(query, query.db_type == EnumDBType.SQLServer ? "@@CURRENT_OPEN_ID" : "@_CURRENT_OPEN_ID"))
            {
                // Rethrows ELROLINException for 蓝粤线上商城 queries and for any query using
                // CURRENT_OPEN_ID, which covers the module rejection thrown above.
                throw;
            }
            catch when (query.module != EnumLowCodeQueryModule.蓝粤线上商城 && !UsesMallMemberSession(query, query.db_type))
            {
                // Other failures fall back to anonymous only outside 蓝粤线上商城 and only when no
                // member session variable is used; in every other case the exception reaches the
                // caller.
                return "anonymous";
            }
        }

        /// <summary>
        /// True when any of CURRENT_USER_ID, CURRENT_STORE_ID, CURRENT_ORG_ID or CURRENT_OPEN_ID,
        /// with the prefix for dbType, appears in the query's scripts.
        /// </summary>
        private static bool UsesMallMemberSession(LowCodeQueryConfigDto query, EnumDBType dbType)
        {
            return (dbType == EnumDBType.SQLServer
                    ? new[] { "@@CURRENT_USER_ID", "@@CURRENT_STORE_ID", "@@CURRENT_ORG_ID", "@@CURRENT_OPEN_ID" }
                    : new[] { "@_CURRENT_USER_ID", "@_CURRENT_STORE_ID", "@_CURRENT_ORG_ID", "@_CURRENT_OPEN_ID" })
                .Any(variable => UsesSessionVariable(query, variable));
        }

        /// <summary>
        /// Multidata queries are checked through query_sql only, and others through tables, where,
        /// fields, sum fields and group fields, skipping null or empty scripts. Tokens are compared
        /// whole and case-insensitively.
        /// </summary>
        private static bool UsesSessionVariable(LowCodeQueryConfigDto query, string sessionVariable)
        {
            return (query.is_multidata
                    ? new[] { query.query_sql }
                    : new[] { query.query_tables, query.query_where, query.query_fields, query.query_sum_fields, query.query_group_fields })
                .Where(script => !string.IsNullOrEmpty(script))
                .Any(script => SessionVarRegex.Matches(script)
                    .Any(match => match.Value.Equals(sessionVariable, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Any exception from building the key or reading Redis is logged and returned as null, so
        /// the caller treats it as a miss and runs the inner query.
        /// </summary>
        private async Task<T?> TryGetCachedResultAsync<T>(string queryName, string conditionHash) where T : class
        {
            try
            {
                var cacheKey = LowCodeQueryConst.GetLowCodeQueryResultCacheKey(queryName, conditionHash);
                return await RedisHelper.GetAsync<T>(cacheKey);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "读取查询结果缓存失败：query_name={QueryName}, 条件哈希={ConditionHash}", queryName, conditionHash);
                return null;
            }
        }

        /// <summary>
        /// Measures the JSON size first; above the limit it logs a warning with the key and returns
        /// false without writing. Otherwise it stores the result with an expiry of ttlSeconds, and
        /// any error is logged and yields false rather than failing the query.
        /// </summary>
        private async Task<bool> TrySetCachedResultAsync<T>(string queryName, string conditionHash, T result, int ttlSeconds, string logQueryName) where T : class
        {
            try
            {
                var serialized = JsonConvert.SerializeObject(result);
                var serializedSize = Encoding.UTF8.GetByteCount(serialized);
                if (serializedSize > MaxCacheSizeBytes)
                {
                    var cacheKey = LowCodeQueryConst.GetLowCodeQueryResultCacheKey(queryName, conditionHash);
                    _logger.LogWarning("低代码查询结果缓存跳过：查询名称={QueryName}, 缓存键={CacheKey}, 序列化大小={Size}字节, 超过阈值{Threshold}字节", logQueryName, cacheKey, serializedSize, MaxCacheSizeBytes);
                    return false;
                }

                var redisKey = LowCodeQueryConst.GetLowCodeQueryResultCacheKey(queryName, conditionHash);
                await RedisHelper.SetAsync(redisKey, result, TimeSpan.FromSeconds(ttlSeconds));
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "写入查询结果缓存失败：查询名称={QueryName}, 条件哈希={ConditionHash}", logQueryName, conditionHash);
                return false;
            }
        }

        /// <summary>
        /// Static so it can be called without an instance, so the logger is resolved from
        /// IocManager. Blank names return at once. Otherwise every key matching the query name's
        /// pattern is fetched with KEYS and removed in one DEL, and errors are logged and
        /// swallowed.
        /// </summary>
        public static async Task ClearQueryResultCacheByQueryNameAsync(string queryName)
        {
            if (string.IsNullOrWhiteSpace(queryName)) return;

            var logger = IocManager.Resolve<ILogger<LowCodeQueryManagerCacheDecorator>>();
            try
            {
                var matchKeys = await RedisHelper.KeysAsync(LowCodeQueryConst.GetLowCodeQueryResultCacheKeyPattern(queryName));

                // Skips DEL when nothing matched, since Redis rejects a DEL with no keys.
                if (matchKeys != null && matchKeys.Length > 0)
                {
                    await RedisHelper.DelAsync(matchKeys);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "清除缓存出错");
            }
        }
    }
}
