// Stand-in for ELROLIN.Common.Base.Services (sibling library, served by no registry): the ERP
// operate-log manager, for real on the ERP MySQL database (table erp_operate_log).
using ELROLIN.Common.Base.Models.Entitys.OperateLog;
using ELROLIN.Core.Dependency;
using ELROLIN.EntityFrameworkCore.Repositories;

namespace ELROLIN.Common.Base.Services.Interface
{
    /// <summary>
    /// ERP 操作日志管理
    /// </summary>
    public interface IERPOperateLogManager : IDependency
    {
        /// <summary>
        /// 写入日志，并回填各条日志的 id
        /// </summary>
        void InsertOperateLogs(List<ERPOperateLog> logs);

        /// <summary>
        /// 记录完成时间与返回内容
        /// </summary>
        void OperateLogComplete(long id, string responseContent);
    }
}

namespace ELROLIN.Common.Base.Services.Implement
{
    using ELROLIN.Common.Base.Services.Interface;

    public class ERPOperateLogManager : IERPOperateLogManager, IDependency
    {
        private readonly IOtherRepository _otherRepository;

        public ERPOperateLogManager(IOtherRepository otherRepository)
        {
            _otherRepository = otherRepository;
        }

        public void InsertOperateLogs(List<ERPOperateLog> logs)
        {
            foreach (var log in logs)
            {
                log.id = _otherRepository.ExecuteSqlScalar<long>(@"INSERT INTO erp_operate_log(action_url, source_biz_type, source_biz_name, module_type, create_time, emp_id, emp_name, source_ip, store_id, request_content)
VALUES (@action_url, @source_biz_type, @source_biz_name, @module_type, @create_time, @emp_id, @emp_name, @source_ip, @store_id, @request_content);
SELECT LAST_INSERT_ID();", log);
            }
        }

        public void OperateLogComplete(long id, string responseContent)
        {
            _otherRepository.ExecuteSqlRaw("UPDATE erp_operate_log SET complete_time=@now, response_content=@responseContent WHERE id=@id", new { id, responseContent, now = DateTime.Now });
        }
    }
}
