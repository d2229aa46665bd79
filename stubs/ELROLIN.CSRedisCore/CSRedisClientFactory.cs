// Stand-in for ELROLIN.CSRedisCore (company framework, served by no registry):
// a CSRedisCore client type and a factory that keeps one client per tenant.
using System.Collections.Concurrent;

namespace ELROLIN.CSRedisCore
{
    public class CSRedisClientEx : CSRedis.CSRedisClient
    {
        public CSRedisClientEx(string connectionString) : base(connectionString)
        {
        }
    }

    /// <summary>
    /// 租户 Redis 客户端工厂
    /// </summary>
    public class CSRedisClientFactory
    {
        private readonly ConcurrentDictionary<Guid, CSRedisClientEx> _clients = new();
        private CSRedisClientEx _defaultClient;
        private Func<Guid, string> _getConnectionString;

        public void Initialization(CSRedisClientEx defaultClient, Func<Guid, string> getConnectionString)
        {
            _defaultClient = defaultClient;
            _getConnectionString = getConnectionString;
        }

        /// <summary>
        /// 取租户的客户端；租户无连接字符串时用默认客户端
        /// </summary>
        public CSRedisClientEx GetClient(Guid tenantId)
        {
            return _clients.GetOrAdd(tenantId, id =>
            {
                var connectionString = _getConnectionString(id);
                return string.IsNullOrEmpty(connectionString) ? _defaultClient : new CSRedisClientEx(connectionString);
            });
        }
    }
}
