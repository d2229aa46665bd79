/*
 * Runs stored low-code query definitions by name against SQL Server or MySQL. It returns a table,
 * a first-row dictionary, grouped rows, a page with its count and totals, or several result sets.
 * Each public Exec method loads the definition through a Redis cache and checks it.
 * GetWhereParamDic then builds one case-insensitive parameter dictionary from the @ references,
 * the session user and the caller's values, rewriting IN and orlike clauses in the entity and
 * possibly producing temp-table SQL. RenderOptionalBlocks and HandleQueryTables then edit the same
 * entity in place before the final SQL is assembled and StripUnusedParams trims the parameters
 * against it; execution goes through a tenant-scoped repository or a MySQL connection, and a call
 * counter is bumped afterwards.
 */
using Autofac;
using CSRedis;
using Dapper;
using JiebaNet.Segmenter;
using ELROLIN.Common.Base;
using ELROLIN.Common.Web.Models;
using ELROLIN.Common.Web.Models.Dtos.LowCodeQuery;
using ELROLIN.Common.Web.Models.Entitys.LowCode;
using ELROLIN.Common.Web.Services.Interface;
using ELROLIN.Core.Domain;
using ELROLIN.Core.Dependency;
using ELROLIN.CSRedisCore;
using ELROLIN.Core.Exceptions;
using ELROLIN.Core.Extensions;
using ELROLIN.EntityFrameworkCore.Extensions;
using ELROLIN.Common.Base.Models;
using ELROLIN.EntityFrameworkCore.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Data.Common;
using System.Web;

namespace ELROLIN.Common.Web.Services.Implement;

/// <summary>
/// Per-call state lives in the loaded LowCodeQuery entity and in locals; the instance fields are
/// only injected services, while the regexes, DefaultOrderBy and SysModules are static, so one
/// instance can serve calls for different query names.
/// </summary>
public class LowCodeQueryManager : ILowCodeQueryManager, IDependency
{
    private readonly ILogger<LowCodeQueryManager> _logger;
    private readonly ICurrentUserContext _currentUserContext;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Repository for lowcode_query rows: it loads definitions, receives the call counter update
    /// after each run, and is also the repository system-module SQL Server queries run on.
    /// </summary>
    private readonly IOpRepository<LowCodeQuery, long> _opRepository;
    /// <summary>
    /// Marks where, inside query_tables, a paged query injects its ORDER BY plus OFFSET/LIMIT text,
    /// so paging can happen inside a subquery; non-paged runs, the COUNT statement and the sum
    /// statement replace it with a single space.
    /// </summary>
    private const string PagerPlaceholder = "{{PAGER}}";   // 逻辑分页子查询占位符
    /// <summary>
    /// Upper limit for values sent as separate parameters: an IN list with more values is loaded
    /// into a temp table instead, and the same number is handed to ForEachSplitRange when the
    /// INSERT statements are built. Example: 2500 ids go to a temp table rather than becoming 2500
    /// parameters.
    /// </summary>
    private const int MaxInValues = 1000;

    public LowCodeQueryManager(ILogger<LowCodeQueryManager> logger,
                               ICurrentUserContext currentUserContext,
                               IConfiguration configuration,
                               IOpRepository<LowCodeQuery, long> opRepository)
    {
        _logger = logger;
        _currentUserContext = currentUserContext;
        _configuration = configuration;
        _opRepository = opRepository;
    }
    /// <summary>
    /// 获取当前登录用户(含商城用户)
    /// </summary>
    /// <returns></returns>
    private CurrentUserInfo GetCurrentUser(bool isMallUser=false)
    {
        return _currentUserContext.GetCurrentUser(isMallUser);
    }

    /// <summary>
    /// 执行多数据集查询
    /// </summary>
    /// <param name="inputDto"></param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    public async Task<CallResult<DataSet>> ExecMultidataQueryAsync(ExecMultidataQueryAsyncInputDto inputDto)
    {
        // Comes from Redis or the database and can be null; ValidateQuery turns null into an
        // exception before any field is read.
        LowCodeQuery query = await GetLowCodeQueryEntityAsync(inputDto.Name);
        // Passing true rejects a definition whose is_multidata flag is off; the single-result
        // methods reject the reverse case.
        ValidateQuery(query, true);
        if (string.IsNullOrWhiteSpace(query.query_sql))
        {
            return CallResult.Fail<DataSet>("多数据集查询未配置查询脚本", EnumStateCode.Http500InternalServerError);
        }

        // 1. 生成参数字典和 action(临时表脚本置于查询脚本之前)
        var (dicWhereParam, funcComplete, sessionUser) = GetWhereParamDic(query, inputDto.Params, sql =>
        {
            // The temp-table CREATE/INSERT script is glued in front of query_sql, so it runs in
            // the same batch before the statements that read the temp table. With two oversized
            // lists the later one is prepended last and so comes first.
            query.query_sql = sql + query.query_sql;
        });
        // 2. 可选条件块 {{if @param}}...{{endif}} 渲染(按未清理的字典判定参数)
        RenderOptionalBlocks(query, dicWhereParam);
        // 3. 处理查询表中的参数($XXX)
        HandleQueryTables(query, dicWhereParam);
        // 4. 剔除最终SQL未用到的参数
        StripUnusedParams(query.query_sql, dicWhereParam);
        // 5. 执行多结果集查询
        using var ds = SqlQueryMultiple(query, query.query_sql, dicWhereParam, funcComplete, sessionUser);

        // 6. 其他操作
        _opRepository.ExecuteSqlRaw("UPDATE lowcode_query SET total_call_qty=total_call_qty+1,\r\nlast_call_time=@now WHERE id=@id", new
        {
            id = query.id,
            now = DateTime.Now
        });

        // Result sets are renamed Query1, Query2, … in the order the database returned them, so
        // callers address them by position.
        for (var i = 0; i < ds.Tables.Count; i++)
        {
            ds.Tables[i].TableName = $"Query{i + 1}";
        }
        return CallResult.Ok(ds);
    }

    /// <summary>
    /// 校验排序：仅允许 order by 字段(可带函数、asc/desc)列表
    /// </summary>
    private static void ValidateOrderBy(string orderBy)
    {
        // Null or empty passes; anything else must match _orderByRegex as a whole, e.g. "order by
        // a.name desc, len(code)" is accepted while "order by id desc foo" or text with a
        // semicolon or quote throws.
        if (!string.IsNullOrEmpty(orderBy) && !_orderByRegex.IsMatch(orderBy)) throw new ELROLINException("排序参数不合法");
    }

    /// <summary>
    /// 校验查询是否存在及是否为多数据集查询
    /// </summary>
    private void ValidateQuery(LowCodeQuery query, bool needMultidata)
    {
        // A missing definition and a multidata mismatch in either direction all throw, so callers
        // can read the entity's fields as soon as this returns.
        if (query == null) throw new Exception("未找到查询");
        if (!needMultidata && query.is_multidata) throw new ELROLINException("不支持多数据集查询");
        if (!query.is_multidata && needMultidata) throw new Exception("查询未配置多数据集");
    }

    #region 执行查询
    /// <summary>
    /// 执行查询
    /// </summary>
    /// <param name="inputDto"></param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    public async Task<CallResult> ExecQueryAsync(ExecQueryAsyncInputDto inputDto)
    {
        LowCodeQuery query = await GetLowCodeQueryEntityAsync(inputDto.Name);
        ValidateQuery(query, false);
        // Checked before any default is applied, so DefaultOrderBy itself never goes through the
        // regex.
        ValidateOrderBy(inputDto.OrderBy);

        if (!inputDto.IsSingleResult)
        {
            // Only list results get the default " order by id "; a single-result call keeps an
            // empty ORDER BY because only the first row is read.
            if (string.IsNullOrEmpty(inputDto.OrderBy)) inputDto.OrderBy = DefaultOrderBy;//表再多情况下也能有结果返回(性能略低)
        }

        // Holds any temp-table script first (appended by the callback passed below) and then the
        // SELECT, so both go to the database as one batch.
        var sbQuerySql = new StringBuilder();
        // 1. 生成参数字典和 action（含可能的 sessionUser）
        var (dicWhereParam, funcComplete, sessionUser) = GetWhereParamDic(query, inputDto.Params, sql => sbQuerySql.AppendLine(sql));
        // 2. 可选条件块 {{if @param}}...{{endif}} 渲染(按未清理的字典判定参数)
        RenderOptionalBlocks(query, dicWhereParam);
        // 3. 处理查询表中的参数($XXX)
        HandleQueryTables(query, dicWhereParam);

        // 4. 构建 SQL
        var sbWhere = new StringBuilder();
        // By now query_where has been rewritten by GetWhereParamDic, RenderOptionalBlocks and
        // HandleQueryTables; when it is empty the WHERE clause falls back to 0=0 so the statement
        // stays valid.
        if (!string.IsNullOrEmpty(query.query_where))
        {
            sbWhere.Append(query.query_where);
        }

        // With MatchSort set, the ORDER BY becomes relevance ordering, and the sort keys of the
        // previous ORDER BY are kept after it as tie-breakers.
        inputDto.OrderBy = HandleOrderBy(inputDto.MatchSort, inputDto.OrderBy);
        // Example: fields "id,name", tables "t", empty where and the default order give "SELECT
        // id,name FROM t WHERE 0=0  order by id ".
        sbQuerySql.AppendLine($"SELECT {query.query_fields} FROM {query.query_tables}\r\nWHERE {(sbWhere.Length > 0 ? sbWhere : "0=0")} {inputDto.OrderBy}");
        // StripUnusedParams trims the parameter dictionary against exactly this text, so nothing
        // may be appended to the SQL after this point.
        var querySql = sbQuerySql.ToString();
        // 5. 剔除最终SQL未用到的参数
        StripUnusedParams(querySql, dicWhereParam);
        // The database is chosen by db_type; temp tables created by the script are handed to the
        // completion callback afterwards.
        using var dt = SqlQuery(query, querySql, dicWhereParam, funcComplete, sessionUser);

        // The call counter and last call time are updated only after the query returned; an
        // exception above leaves them unchanged.
        _opRepository.ExecuteSqlRaw("UPDATE lowcode_query SET total_call_qty=total_call_qty+1,\r\nlast_call_time=@now WHERE id=@id", new
        {
            id = query.id,
            now = DateTime.Now
        });

        // Single-result mode turns the first row into a dictionary keyed by trimmed column names;
        // any further rows are ignored.
        if (inputDto.IsSingleResult)
        {
            var newDc = new Dictionary<string, object>();
            if (dt.Rows.Count > 0)
            {
                foreach (DataColumn column in dt.Columns)
                {
                    newDc[column.ColumnName.Trim()] = dt.Rows[0][column];
                }
            }
            // An empty table yields null data rather than an empty dictionary.
            return CallResult.Ok((object)(newDc.Count > 0 ? newDc : null));
        }
        else
        {
            return CallResult.Ok((object)dt);
        }

    }

    /// <summary>
    /// 执行分组汇总查询
    /// </summary>
    /// <param name="inputDto"></param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    public async Task<CallResult> ExecGroupQueryAsync(ExecQueryAsyncInputDto inputDto)
    {
        LowCodeQuery query = await GetLowCodeQueryEntityAsync(inputDto.Name);
        ValidateQuery(query, false);
        ValidateOrderBy(inputDto.OrderBy);

        // Same default rule as ExecQueryAsync. No temp-table callback is passed to
        // GetWhereParamDic here, so an IN list longer than MaxInValues makes it throw instead of
        // creating a temp table.
        if (!inputDto.IsSingleResult && string.IsNullOrEmpty(inputDto.OrderBy))
        {
            inputDto.OrderBy = DefaultOrderBy;
        }

        // 1. 生成参数字典和 action（含可能的 sessionUser）
        var (dicWhereParam, funcComplete, sessionUser) = GetWhereParamDic(query, inputDto.Params, null);
        // 2. 可选条件块 {{if @param}}...{{endif}} 渲染(按未清理的字典判定参数)
        RenderOptionalBlocks(query, dicWhereParam);
        // 3. 处理查询表中的参数($XXX)
        HandleQueryTables(query, dicWhereParam);

        // 4. 构建 SQL
        var sbQuerySql = new StringBuilder();
        if (!string.IsNullOrEmpty(query.query_where))
        {
            sbQuerySql.Append(query.query_where);
        }

        // The select list is query_sum_fields and the grouping is query_group_fields, e.g. "SELECT
        // store_id,SUM(qty) FROM t WHERE 0=0 GROUP BY store_id  order by id "; query_fields is not
        // used by this method.
        var querySql = $"SELECT {query.query_sum_fields} FROM {query.query_tables}\r\nWHERE {(sbQuerySql.Length > 0 ? sbQuerySql : "0=0")} GROUP BY {query.query_group_fields} {inputDto.OrderBy}";
        // 5. 剔除最终SQL未用到的参数
        StripUnusedParams(querySql, dicWhereParam);
        using var dt = SqlQuery(query, querySql, dicWhereParam, funcComplete, sessionUser);

        _opRepository.ExecuteSqlRaw("UPDATE lowcode_query SET total_call_qty=total_call_qty+1,\r\nlast_call_time=@now WHERE id=@id", new
        {
            id = query.id,
            now = DateTime.Now
        });

        // Single-result handling matches ExecQueryAsync: the first grouped row as a dictionary, or
        // null when there are no rows.
        if (inputDto.IsSingleResult)
        {
            var newDc = new Dictionary<string, object>();
            if (dt.Rows.Count > 0)
            {
                foreach (DataColumn column in dt.Columns)
                {
                    newDc[column.ColumnName.Trim()] = dt.Rows[0][column];
                }
            }
            return CallResult.Ok((object)(newDc.Count > 0 ? newDc : null));
        }
        else
        {
            return CallResult.Ok((object)dt);
        }
    }
    #endregion

    #region 执行分页查询
    /// <summary>
    /// 执行分页查询
    /// </summary>
    /// <param name="inputDto"></param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    public async Task<PagingCallResult> ExecQueryPagingAsync(ExecQueryPagingAsyncInputDto inputDto)
    {
        LowCodeQuery query = await GetLowCodeQueryEntityAsync(inputDto.Name);
        ValidateQuery(query, false);
        ValidateOrderBy(inputDto.OrderBy);

        var sortKey = "";
        // Without a caller ORDER BY, the lowercased query_where is searched for whitespace +
        // "order by" + whitespace; when found, that matched text becomes sortKey and the where's
        // own ordering is used, otherwise DefaultOrderBy applies.
        if (string.IsNullOrEmpty(inputDto.OrderBy))
        {
            //正则判断是否包含order by
            var match = Regex.Match((query.query_where ?? "").ToLower(), @"\s{1,}order\s{1,}by\s{1,}");
            if (!match.Success)
            {
                //不传值时，默认使用固定的orderby (多表排序可能性能低)
                inputDto.OrderBy = DefaultOrderBy;
            }
            else
            {
                sortKey = match.Value;
                // The ROW_NUMBER seq column needs an ORDER BY for its OVER clause, and on this
                // path OrderBy stays empty, so the column is switched off.
                inputDto.IsOpenSeq = false;
            }
        }

        // Checked after the definition is loaded but before any SQL is built; PageSize is not
        // checked here.
        if (inputDto.PageNo <= 0)
        {
            return new PagingCallResult
            {
                Code = EnumStateCode.Http500InternalServerError,
                Message = "PageNo不能小于等于0",
                Success = false
            };
        }

        // Receives, in order, any temp-table script, the COUNT statement, the page statement and
        // optionally the sum statement; the result-set positions read at the end depend on this
        // order.
        var sbSql = new StringBuilder();
        // 1. 生成参数字典和 action（含可能的 sessionUser）
        var (dicWhereParam, funcComplete, sessionUser) = GetWhereParamDic(query, inputDto.Params, sql => sbSql.AppendLine(sql));
        // 2. 可选条件块 {{if @param}}...{{endif}} 渲染(按未清理的字典判定参数,须在收集where前渲染)
        RenderOptionalBlocks(query, dicWhereParam);
        // 3. 处理查询表中的参数($XXX)
        HandleQueryTables(query, dicWhereParam, true);

        // 4. 构建 WHERE 和分页
        var sbWhere = new StringBuilder();
        if (!string.IsNullOrEmpty(query.query_where))
        {
            sbWhere.Append(query.query_where);
        }

        var fetchSql = string.Empty;
        switch (query.db_type)
        {
            case EnumDBType.SQLServer:
                // Example: PageNo 3 and PageSize 20 give "OFFSET 40 ROWS FETCH NEXT 20 ROWS ONLY"
                // here and "LIMIT 40 , 20" on MySQL.
                fetchSql = $"OFFSET {(inputDto.PageNo - 1) * inputDto.PageSize} ROWS\r\n                                           FETCH NEXT {inputDto.PageSize} ROWS ONLY";
                break;
            case EnumDBType.MySQL:
                fetchSql = $"LIMIT {(inputDto.PageNo - 1) * inputDto.PageSize} , {inputDto.PageSize}";
                break;
            default:
                // Other database types fail here, after GetWhereParamDic has already run.
                throw new ELROLINException($"不支持DBType:{query.db_type}");
        }

        // 5. 构建 totalRow 查询 和 数据查询
        var sbWhereCopy = new StringBuilder(sbWhere.ToString());

        // sbWhereCopy is the where text cut at the first occurrence of sortKey, so the COUNT and
        // sum statements drop the where's own ORDER BY. The search runs on a lowercased copy and
        // the index is applied to the original text; e.g. "status=1 order by name" becomes
        // "status=1". The COUNT statement built next replaces {{PAGER}} with a space so it counts
        // the whole filtered set.
        if (!string.IsNullOrEmpty(sortKey))
        {
            string sortValue = sbWhereCopy.ToString();
            var index = sortValue.ToLower().IndexOf(sortKey);
            if (index > -1)
            {
                sortValue = sortValue.Substring(0, index);
                sbWhereCopy.Clear();
                sbWhereCopy.Append(sortValue);
            }
        }
        // 5.1 结果总数量的查询
        sbSql.AppendLine($"\r\n                SELECT COUNT(1) FROM {(query.query_tables.Contains(PagerPlaceholder) ? query.query_tables.Replace(PagerPlaceholder, " ") : query.query_tables)} WHERE {(sbWhereCopy.Length > 0 ? sbWhereCopy : "0=0")};");

        // Keeps query_tables with {{PAGER}} intact for the sum statement, because the branch below
        // overwrites query_tables.
        var qTable = query.query_tables;
        // Relevance ordering from MatchSort is applied only here, after the COUNT statement, which
        // carries no ORDER BY anyway.
        inputDto.OrderBy = HandleOrderBy(inputDto.MatchSort, inputDto.OrderBy);
        // 5.2 分页数据查询
        if (query.query_tables.Contains(PagerPlaceholder))
        {
            // Paging moves into the subquery: "(SELECT * FROM t {{PAGER}}) x" with " order by id
            // ", page 2 and size 10 on MySQL becomes "(SELECT * FROM t  order by id  LIMIT 10 ,
            // 10) x". fetchSql is then emptied so the outer statement does not page again.
            query.query_tables = query.query_tables.Replace(PagerPlaceholder, $"{inputDto.OrderBy} {fetchSql}");
            fetchSql = "";
            // The outer statement repeats the ORDER BY unless it contains "sum" in any case, in
            // which case it carries none.
            sbSql.Append($"                \r\n                SELECT {query.query_fields} FROM {query.query_tables} WHERE {(sbWhere.Length > 0 ? sbWhere : "0=0")} {(inputDto.OrderBy?.ToLower().Contains("sum") == true ? "" : inputDto.OrderBy)} {fetchSql};");
        }
        else
        {
            // Without {{PAGER}}, paging applies to the outer statement; with IsOpenSeq a seq
            // column numbers rows by the same ORDER BY before OFFSET/LIMIT, so page 2 of size 10
            // starts at seq 11.
            sbSql.Append($"\r\n                SELECT {query.query_fields} {(inputDto.IsOpenSeq ? ", ROW_NUMBER() OVER (" + inputDto.OrderBy + ") AS seq " : "")} FROM {query.query_tables} WHERE {(sbWhere.Length > 0 ? sbWhere : "0=0")} {inputDto.OrderBy} {fetchSql};");
        }
        // 5.3 总计 (使用去除排序后的where子句)
        if (!string.IsNullOrEmpty(query.query_sum_fields))
        {
            // The optional totals statement uses the saved qTable with {{PAGER}} blanked and the
            // trimmed where, and becomes the third result set; GROUP BY is added only when
            // query_group_fields is set.
            sbSql.Append($"SELECT {query.query_sum_fields} FROM {qTable.Replace(PagerPlaceholder, " ")} WHERE {(sbWhereCopy.Length > 0 ? sbWhereCopy : "0=0")}\r\n                ");

            if (!string.IsNullOrEmpty(query.query_group_fields))
            {
                sbSql.Append($" GROUP BY {query.query_group_fields}");
            }
        }
        var querySql = sbSql.ToString();

        // 6. 剔除最终SQL未用到的参数
        StripUnusedParams(querySql, dicWhereParam);
        using var ds = SqlQueryMultiple(query, querySql, dicWhereParam, funcComplete, sessionUser);

        _opRepository.ExecuteSqlRaw("UPDATE lowcode_query SET total_call_qty=total_call_qty+1,\r\nlast_call_time=@now WHERE id=@id", new
        {
            id = query.id,
            now = DateTime.Now
        });

        if (ds.Tables.Count >= 2)
        {
            // Table 0 is the COUNT, table 1 the page and table 2 the optional totals; totalRow is
            // the first cell of the COUNT result.
            var totalRow = Convert.ToInt32(ds.Tables[0].Rows[0][0]);
            return new PagingCallResult()
            {
                Success = true,
                Code = EnumStateCode.Http200OK,
                Data = new PagingData
                {
                    pageData = ds.Tables[1],
                    totalData = ds.Tables.Count > 2 ? ds.Tables[2] : null,
                    totalRow = totalRow
                }
            };
        }

        // Fewer than two result sets is reported as a failure.
        return new PagingCallResult()
        {
            Code = EnumStateCode.Http500InternalServerError,
            Message = "查询执行出错",
            Success = false
        };
    }
    #endregion

    #region 获取选项数据


    /// <summary>
    /// 根据查询名称+参数获取选项数据
    /// </summary>
    /// <param name="query_name"></param>
    /// <param name="queryString"></param>
    /// <returns></returns>
    public async Task<CallResult> GetOptionsByQueryAsync(string query_name, string queryString)
    {
        // Each query-string pair becomes a parameter whose operator defaults to "="; the call asks
        // for the full list, not a single row.
        var paramList = GetExecQueryParamsByQueryString(queryString);
        var callRet = await ExecQueryAsync(new ExecQueryAsyncInputDto
        {
            Name = query_name,
            Params = paramList,
            IsSingleResult = false
        });

        if (callRet.Success)
        {
            // On success the table is wrapped as the report property of an anonymous object; a
            // failure result is returned as it came.
            return CallResult.Ok((object)new { report = callRet.Data });
        }

        return callRet;
    }
    #endregion
    //==============================================辅助方法=============================================================
    /// <summary>
    /// 推断会话变量所属用户(@@CURRENT_USER_ID/@_CURRENT_USER_ID等)。
    /// module为系统时取运维用户;蓝粤线上商城(module=6)取会员用户及其OpenId;
    /// MySQL在线商城取商城用户;其余取当前用户。
    /// </summary>
    private CurrentUserInfo ResolveSessionUser(LowCodeQuery query, out string openId)
    {
        // openId is set only on the member path below; every other path leaves it null.
        openId = null;
        // The 系统 module reads the operation user; the other SysModules entry, 系统配置, goes through
        // the lookups further down.
        if (query.module == EnumLowCodeQueryModule.系统)
        {
            return _currentUserContext.GetOperationUser();
        }
        if (query.module == EnumLowCodeQueryModule.蓝粤线上商城)
        {
            // 仅取会员用户,须已绑定手机号且含OpenId
            var elreNorUser = _currentUserContext.GetCurrentElreNorUser();
            // This module takes its user from GetCurrentElreNorUser: a missing user or empty
            // OrgId, a non-member, and an empty OpenId each throw with a 401 code, checked in that
            // order.
            if (elreNorUser == null || elreNorUser.OrgId == Guid.Empty)
            {
                throw new ELROLINException("未登录或会员登录凭证已过期", EnumStateCode.Http401Unauthorized, 401);
            }
            if (!elreNorUser.IsMember)
            {
                throw new ELROLINException("请先绑定手机号", EnumStateCode.Http401Unauthorized, 401);
            }
            if (string.IsNullOrWhiteSpace(elreNorUser.OpenId))
            {
                throw new ELROLINException("会员登录凭证缺少OpenId，请重新登录", EnumStateCode.Http401Unauthorized, 401);
            }
            openId = elreNorUser.OpenId;
            // Only UserId, StoreId and OrgId are copied into a new CurrentUserInfo; the OpenId
            // travels separately through the out parameter.
            return new CurrentUserInfo
            {
                UserId = elreNorUser.UserId,
                StoreId = elreNorUser.StoreId,
                OrgId = elreNorUser.OrgId
            };
        }
        // 兜底：按数据库类型 + 模块共同决定
        if (query.db_type == EnumDBType.MySQL && query.module == EnumLowCodeQueryModule.在线商城)
        {
            // Only MySQL definitions of the 在线商城 module ask for the mall user; any other case gets
            // GetCurrentUser(false).
            return _currentUserContext.GetCurrentUser(true);
        }
        return _currentUserContext.GetCurrentUser(false);
    }

    /// <summary>
    /// 判断SQL是否涉及会话变量(@@XXX / @_XXX)
    /// </summary>
    private static bool HasUserSessionVar(EnumDBType dbType, string scripts)
    {
        // True only when a token equals one of the four user-bound names for this database's
        // prefix (@@ on SQL Server, @_ otherwise), ignoring case. Example: a script using only
        // @@OPERATER_ORG_ID returns false, so no user is resolved for it.
        var matches = Regex.Matches(scripts, @"@@[a-zA-Z0-9_]+|@_[a-zA-Z0-9_]+");
        if (matches.Count == 0) return false;
        var userSessionFields = (
            dbType == EnumDBType.SQLServer ?
            new[] { "@@CURRENT_USER_ID", "@@CURRENT_STORE_ID", "@@CURRENT_ORG_ID", "@@CURRENT_OPEN_ID" } :
            new[] { "@_CURRENT_USER_ID", "@_CURRENT_STORE_ID", "@_CURRENT_ORG_ID", "@_CURRENT_OPEN_ID" }
            ).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return matches.Any(m => userSessionFields.Contains(m.Value));
    }

    /// <summary>
    /// 通过查询脚本(query_where/query_tables/query_fields字段)生成参数字典
    /// 主要解决:生成 userSession参数字典
    /// </summary>
    /// <param name="dbType"></param>
    /// <param name="scripts"></param>
    /// <param name="dicWhereParam"></param>
    /// <param name="currentUser"></param>
    /// <param name="openId"></param>
    /// <exception cref="ELROLINException"></exception>
    private void GenerateParamDic(EnumDBType dbType, string scripts, Dictionary<string, object> dicWhereParam, CurrentUserInfo currentUser, string openId)
    {
        // Default used for a missing value: DBNull.Value on SQL Server, plain null on other
        // databases.
        Func<object?> funcNullCalc = () =>
        {
            if (dbType == EnumDBType.SQLServer) return DBNull.Value;
            return null;
        };
        // First pass handles session tokens (@@NAME or @_NAME): values are prepared, then each
        // token is checked against the supported list for the database type.
        var matches = Regex.Matches(scripts, @"@@[a-zA-Z0-9_]+|@_[a-zA-Z0-9_]+");
        if (matches.Any())
        {
            Dictionary<string, object> userSessionValueDic = new Dictionary<string, object>();
            // Without a resolved user only the operator org entry exists, so a user-bound token in
            // the script fails the ContainsKey check further down.
            if (currentUser != null)
            {
                if (dbType == EnumDBType.SQLServer)
                {
                    userSessionValueDic["@@CURRENT_USER_ID"] = currentUser.UserId;
                    userSessionValueDic["@@CURRENT_STORE_ID"] = currentUser.StoreId;
                    userSessionValueDic["@@CURRENT_ORG_ID"] = currentUser.OrgId;
                    if (openId != null)
                    {
                        userSessionValueDic["@@CURRENT_OPEN_ID"] = openId;
                    }
                }
                else
                {
                    userSessionValueDic["@_CURRENT_USER_ID"] = currentUser.UserId;
                    userSessionValueDic["@_CURRENT_STORE_ID"] = currentUser.StoreId;
                    userSessionValueDic["@_CURRENT_ORG_ID"] = currentUser.OrgId;
                    if (openId != null)
                    {
                        userSessionValueDic["@_CURRENT_OPEN_ID"] = openId;
                    }
                }
            }
            if (dbType == EnumDBType.SQLServer)
            {
                // The operator org entry is filled with a fixed id whether or not a user was
                // resolved.
                userSessionValueDic["@@OPERATER_ORG_ID"] = "a35fda80-d0d8-11ea-bd46-fa163e979b8d";//技服平台账套id
            }
            else
            {
                userSessionValueDic["@_OPERATER_ORG_ID"] = "a35fda80-d0d8-11ea-bd46-fa163e979b8d";//技服平台账套id
            }
            // isHandle stays true for a token unless it is in the supported list for SQL Server or
            // MySQL; an unsupported token on those two databases throws with the list of supported
            // names.
            foreach (Match match in matches)
            {
                var isHandle = true;
                var strInfo = string.Empty;
                if (dbType == EnumDBType.SQLServer)
                {
                    if (!LowCodeQueryConst.SupportSessionFields.Keys.Select(t => t.ToLower()).Contains(match.Value.ToLower()))
                    {
                        strInfo = "不支持的会话变量" + match.Value + "，当前支持的会话变量：" + string.Join("、", LowCodeQueryConst.SupportSessionFields.Select(x => x.Key + "(" + x.Value + ")"));
                    }
                    else
                    {
                        isHandle = false;
                    }
                }
                else if (dbType == EnumDBType.MySQL)
                {
                    if (!LowCodeQueryConst.MySupportSessionFields.Keys.Select(t => t.ToLower()).Contains(match.Value.ToLower()))
                    {
                        strInfo = "不支持的会话变量" + match.Value + "，当前支持的会话变量：" + string.Join("、", LowCodeQueryConst.MySupportSessionFields.Select(x => x.Key + "(" + x.Value + ")"));
                    }
                    else
                    {
                        isHandle = false;
                    }
                }

                if (isHandle)
                {
                    if (!string.IsNullOrEmpty(strInfo))
                    {
                        throw new ELROLINException(strInfo);
                    }

                    // Reached only for a database type other than SQL Server and MySQL: return
                    // ends the whole method at the first session token, so the plain @ pass below
                    // is skipped as well.
                    return;
                }

                // Lookup uses the upper-cased token to match the upper-case keys above; a
                // supported token with no value, such as the OpenId token when openId is null,
                // throws.
                var sessionField = match.Value.ToUpper();
                if (!userSessionValueDic.ContainsKey(sessionField))
                {
                    throw new ELROLINException("会话变量" + sessionField + "尚未设值");
                }

                var val = userSessionValueDic[sessionField];
                if (val == null)
                {
                    // A user field that is null becomes the database null default.
                    val = funcNullCalc();
                }

                // The key drops only the first character: "@@CURRENT_USER_ID" is stored as
                // "@CURRENT_USER_ID" and "@_CURRENT_USER_ID" as "_CURRENT_USER_ID".
                dicWhereParam[match.Value.Substring(1)] = val;
            }
        }

        // Second pass gives every plain @name a null default so each reference has a parameter;
        // caller values set later overwrite these. On "@@CURRENT_USER_ID" this regex matches
        // "@CURRENT_USER_ID" from the second character, which is why the SQL Server branch
        // prepends "@" before checking the supported list and skips it instead of nulling the
        // session value.
        var commonValMatches = Regex.Matches(scripts, @"@[a-zA-Z0-9_]+");
        foreach (Match match in commonValMatches)
        {
            if (dbType == EnumDBType.SQLServer)
            {
                if (LowCodeQueryConst.SupportSessionFields.Keys.Select(t => t.ToLower()).Contains("@" + match.Value.ToLower()))
                {
                    continue;
                }
            }
            else if (dbType == EnumDBType.MySQL)
            {
                // MySQL tokens such as "@_CURRENT_USER_ID" match whole here and are skipped the
                // same way.
                if (LowCodeQueryConst.MySupportSessionFields.Keys.Select(t => t.ToLower()).Contains(match.Value.ToLower()))
                {
                    continue;
                }
            }
            // The key drops the leading @, e.g. "@status" is stored as "status".
            dicWhereParam[match.Value.TrimStart('@')] = funcNullCalc();
        }
    }

    /// <summary>
    /// 获取当前租户的Redis客户端
    /// </summary>
    private CSRedisClientEx GetTenantRedisClient()
    {
        // The factory is resolved from IocManager on every call and asked for the client of the
        // current TenantId.
        return IocManager.Resolve<CSRedisClientFactory>().GetClient(_currentUserContext.TenantId);
    }

    /// <summary>
    /// 判断参数名是否为会话变量(忽略前缀 @ 与 _)
    /// </summary>
    private static bool IsSessionVariableParamName(string paramName)
    {
        if (string.IsNullOrWhiteSpace(paramName)) return false;
        // Leading @ and _ are removed on both sides before comparing, ignoring case, so
        // "CURRENT_USER_ID", "@@current_user_id" and "_CURRENT_USER_ID" all compare as
        // "CURRENT_USER_ID" against the SQL Server and MySQL lists alike.
        var normalizedName = paramName.Trim().TrimStart('@', '_');
        return LowCodeQueryConst.SupportSessionFields.Keys
            .Concat(LowCodeQueryConst.MySupportSessionFields.Keys)
            .Any(variable => variable.TrimStart('@', '_').Equals(normalizedName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 转义SQL字符串字面量
    /// </summary>
    private static string EscapeSqlLiteral(string value, EnumDBType dbType)
    {
        // Single quotes are doubled on every database; MySQL also doubles backslashes. Example on
        // MySQL: a'b\c becomes a''b\\c.
        var escaped = value.Replace("'", "''");
        if (dbType == EnumDBType.MySQL)
        {
            escaped = escaped.Replace("\\", "\\\\");
        }
        return escaped;
    }

    /// <summary>
    /// 将查询中的参数值 转换为 查询条件参数字典
    /// </summary>
    /// <param name="query"></param>
    /// <param name="paramItemList"></param>
    /// <param name="actionAppendExecSql"></param>
    /// <returns></returns>
    private Tuple<Dictionary<string, object>, Action<IRepositoryBase, IDbConnection>, CurrentUserInfo> GetWhereParamDic(LowCodeQuery query, List<ExecQueryParamDto> paramItemList, Action<string> actionAppendExecSql = null)
    {

        // Keys ignore case, so @Status and @status in different fragments share one entry and
        // caller names match regardless of case.
        var dicParam = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        //收集所有参与参数识别的脚本片段
        List<string> sqlScriptList = new();

        // A multidata definition is scanned only through query_sql, which must not be blank;
        // otherwise the five column fragments are scanned, skipping empty ones.
        if (query.is_multidata == true)
        {
            if (string.IsNullOrWhiteSpace(query.query_sql))
            {
                throw new ELROLINException("多数据集查询SQL为空");
            }
            // For multidata definitions this is the only fragment, so all later rewriting in this
            // method targets query_sql alone.
            sqlScriptList.Add(query.query_sql);
        }
        else
        {
            if (!string.IsNullOrEmpty(query.query_tables)) sqlScriptList.Add(query.query_tables);
            if (!string.IsNullOrEmpty(query.query_where)) sqlScriptList.Add(query.query_where);
            if (!string.IsNullOrEmpty(query.query_fields)) sqlScriptList.Add(query.query_fields);
            if (!string.IsNullOrEmpty(query.query_group_fields)) sqlScriptList.Add(query.query_group_fields);
            if (!string.IsNullOrEmpty(query.query_sum_fields)) sqlScriptList.Add(query.query_sum_fields);
        }


        // 会话变量 CURRENT_OPEN_ID 仅蓝粤线上商城(module=6)支持
        var openIdSessionVar = query.db_type == EnumDBType.SQLServer ? "@@CURRENT_OPEN_ID" : "@_CURRENT_OPEN_ID";
        if (query.module != EnumLowCodeQueryModule.蓝粤线上商城 && sqlScriptList.Any(script =>
                Regex.Matches(script, @"@@[a-zA-Z0-9_]+|@_[a-zA-Z0-9_]+").Any(match =>
                    match.Value.Equals(openIdSessionVar, StringComparison.OrdinalIgnoreCase))))
        {
            throw new ELROLINException("会话变量" + openIdSessionVar + "仅支持蓝粤线上商城(module=6)");
        }

        // 任一脚本涉及用户会话变量时，解析本次执行统一的会话用户
        CurrentUserInfo sessionUser = null;
        // One user is resolved per call for all fragments; it is also returned so execution can
        // pass the same user to the tenant scope.
        string openId = null;
        if (sqlScriptList.Any(script => HasUserSessionVar(query.db_type, script)))
        {
            sessionUser = ResolveSessionUser(query, out openId);
            // The user is required only when some fragment references a user-bound token;
            // otherwise sessionUser stays null.
            if (sessionUser == null)
            {
                throw new ELROLINException("会话变量未获取到当前用户信息");
            }
        }

        foreach (var script in sqlScriptList)
        {
            // Caller values are applied after this loop, so they overwrite the null defaults it
            // creates.
            GenerateParamDic(query.db_type, script, dicParam, sessionUser, openId);
        }


        var reg_option = RegexOptions.Multiline | RegexOptions.IgnoreCase;
        // 存储查询条件中的 orlike 匹配
        List<KeyValuePair<string, List<Match>>> orLikeMatchList = new();
        // orlike clauses are looked for only in query_tables and query_where of non-multidata
        // definitions, as "(column orlike @p)" groups containing no inner closing parenthesis.
        if (query.is_multidata == false)
        {
            orLikeMatchList.Add(new KeyValuePair<string, List<Match>>("query_tables", Regex.Matches(query.query_tables, @"\(\s*\S+\s+orlike\s+[^\)]+\)", reg_option).ToList()));
            orLikeMatchList.Add(new KeyValuePair<string, List<Match>>("query_where", Regex.Matches(query.query_where ?? "", @"\(\s*\S+\s+orlike\s+[^\)]+\)", reg_option).ToList()));
        }


        // Temp table names created in this call, later used by the returned cleanup callback.
        List<string> tempTableList = new List<string>();

        if (paramItemList != null && paramItemList.Count != 0)
        {
            for (int i = 0; i < paramItemList.Count; i++)
            {
                ExecQueryParamDto paramItem = paramItemList[i];
                // A null value is skipped, so the parameter keeps its null default and any {{if}}
                // block naming it is dropped later.
                if (paramItem.Value == null) continue;
                // 会话变量由服务端单次请求上下文注入，忽略任何前端同名参数以防伪造用户归属
                if (IsSessionVariableParamName(paramItem.Name)) continue;
                // CacheAPI\Auth接口会先设置缓存值,[ValueSource]='cache'时,[Value]值为缓存key;执行查询时从缓存中获取真正的查询条件值[Value]取出，业务逻辑层不用关心cache值
                if (!string.IsNullOrEmpty(paramItem.ValueSource) && paramItem.ValueSource.ToLower().Equals("cache"))
                {
                    // With ValueSource "cache" in any case, Value is a key into the tenant Redis
                    // under this prefix and is replaced by what is stored there; a missing entry
                    // throws.
                    string cacheKey = $"ump_cacheapi:{paramItem.Value}";
                    paramItem.Value = GetTenantRedisClient().Get(cacheKey);
                    if (paramItem.Value == null)
                    {
                        throw new ELROLINException("缓存参数:" + paramItem.Name + "不存在或已过期");
                    }
                }
                // Contains / not-contains values are wrapped for LIKE: "abc" becomes "%abc%", or
                // "abc%" when Attach[0] is "left" and "%abc" when it is "right", in any case.
                if (paramItem.Oper == EnumExecQueryParamOperType.包含.ToDescription() || paramItem.Oper == EnumExecQueryParamOperType.不包含.ToDescription())
                {
                    //条件默认采用两端匹配
                    var likeValue = paramItem.Value;
                    paramItem.Value = $"%{likeValue}%";

                    //条件匹配 attach||(属性 查询参数附加项 如：right、left)  分页查询中需要用到该属性
                    if (paramItem.Attach != null && paramItem.Attach.Length != 0)
                    {
                        switch (paramItem.Attach[0].ToLower())
                        {
                            case "left":
                                paramItem.Value = $"{likeValue}%";
                                break;
                            case "right":
                                paramItem.Value = $"%{likeValue}";
                                break;
                        }
                    }
                    // Stored under the untrimmed Name, unlike the plain case at the end of the
                    // loop, and the SQL text is left as written.
                    dicParam[paramItem.Name] = paramItem.Value;
                    continue;
                }

                // List operators (in, not in, or-contains) split one value into several and
                // rewrite the SQL that refers to it.
                if (paramItem.Oper == EnumExecQueryParamOperType.在规定值.ToDescription()
                    || paramItem.Oper == EnumExecQueryParamOperType.不在规定值.ToDescription()
                    || paramItem.Oper == EnumExecQueryParamOperType.或包含.ToDescription())
                {
                    // A SplitChar of 0 means unset: or-contains then splits on '|', the other two
                    // operators on ','.
                    if (paramItem.SplitChar == 0)
                    {
                        //拆分符默认支持:| ,
                        paramItem.SplitChar = paramItem.Oper == EnumExecQueryParamOperType.或包含.ToDescription() ? '|' : ',';
                    }
                    string[] valArr = null;
                    // Word segmentation is used only for or-contains when the value has no split
                    // character, IsCutWord is set and the value contains a CJK ideograph.
                    var isCutWord = (paramItem.Oper == EnumExecQueryParamOperType.或包含.ToDescription() && !paramItem.Value.ToString().Contains(paramItem.SplitChar) && paramItem.IsCutWord && Regex.IsMatch(paramItem.Value.ToString(), @"[\u4e00-\u9fa5]"));
                    if (isCutWord)
                    {
                        // Jieba cuts the text in precise mode with HMM; tokens longer than
                        // CutWordSaveLen are kept, and if none are, all tokens are used. Segmented
                        // tokens are neither trimmed nor de-duplicated.
                        var valArrTemp = new JiebaSegmenter().Cut(paramItem.Value.ToString(), false, true).ToArray();
                        valArr = valArrTemp.Where(x => x.Length > paramItem.CutWordSaveLen).ToArray();
                        if (valArr.Length == 0)//分词没有一个词符合保留的字符长度
                        {
                            valArr = valArrTemp;
                        }
                    }
                    else
                    {
                        // Example: "1, 2,,2" split on ',' gives ["1","2"]: blanks are dropped,
                        // items trimmed and duplicates removed.
                        valArr = paramItem.Value.ToString().Split(paramItem.SplitChar)
                                        .Where(x => x.Trim().Length > 0)
                                        .Select(x => x.Trim())
                                        .Distinct()
                                        .ToArray();
                    }

                    var tempTable = "";
                    // Temp table names come from the parameter's 1-based position in the list, so
                    // two oversized lists in one call get different tables.
                    var index = i + 1;
                    // Past MaxInValues a temp table is required: without the append callback this
                    // throws, and or-contains cannot use a temp table at all.
                    if (valArr.Length > MaxInValues)
                    {
                        if (actionAppendExecSql == null) throw new ELROLINException("未实现添加方法");

                        if (paramItem.Oper == EnumExecQueryParamOperType.或包含.ToDescription()) throw new ELROLINException("参数个数超出限制");

                        var sbSql = new StringBuilder("CREATE");
                        switch (query.db_type)
                        {
                            case EnumDBType.SQLServer:
                                tempTable = $"#temp{index}";
                                // The column type is decided by the first value only: all digits
                                // gives BIGINT, anything else VARCHAR(50). SQL Server gets a
                                // #-prefixed temp table, MySQL a TEMPORARY table.
                                sbSql.Append($" TABLE {tempTable} (ID {(Regex.IsMatch(valArr[0], @"^\d+$") ? " BIGINT " : " VARCHAR(50) ")}  NOT NULL,PRIMARY KEY (ID) );");
                                break;
                            case EnumDBType.MySQL:
                                tempTable = $"temp{index}";
                                sbSql.Append($" TEMPORARY TABLE {tempTable} (ID {(Regex.IsMatch(valArr[0], @"^\d+$") ? " BIGINT " : " VARCHAR(50) ")}  NOT NULL,PRIMARY KEY (ID) );");
                                break;
                        }

                        // When the first value is all digits, digit-only values go in unquoted and
                        // any others quoted and escaped; otherwise every value is quoted and
                        // escaped. ForEachSplitRange receives MaxInValues, and each list its
                        // callback receives becomes one INSERT statement.
                        if (Regex.IsMatch(valArr[0], @"^\d+$"))
                        {
                            valArr.ToList().ForEachSplitRange(MaxInValues, (_, __, list) =>
                            {
                                sbSql.AppendLine($"INSERT INTO {tempTable}(id) VALUES \r\n\t        {string.Join(",", list.Select(x => Regex.IsMatch(x, @"^\d+$") ? "(" + x + ")" : "('" + EscapeSqlLiteral(x, query.db_type) + "')"))};");
                            });
                        }
                        else
                        {
                            valArr.ToList().ForEachSplitRange(MaxInValues, (_, __, list) =>
                            {
                                sbSql.AppendLine($"INSERT INTO {tempTable}(id) VALUES \r\n\t        {string.Join(",", list.Select(x => "('" + EscapeSqlLiteral(x, query.db_type) + "')"))};");
                            });
                        }


                        //使用临时表目的:提升sql的执行性能
                        if (actionAppendExecSql != null)
                        {
                            // The script goes to the caller's callback, which places it ahead of
                            // the query text in the shown callers.
                            actionAppendExecSql(sbSql.ToString());
                        }
                    }

                    //存储生成的所有的参数名
                    List<string> paramNameList = new List<string>();
                    //没有使用临时表时会生成参数名(参数名1,参数名2,...)
                    if (string.IsNullOrEmpty(tempTable))
                    {
                        // Without a temp table each value gets its own parameter named after the
                        // original: "ids" with "3,5" yields ids0="3" and ids1="5"; or-contains
                        // values are wrapped as "%value%".
                        for (int idx = 0; idx < valArr.Length; idx++)
                        {
                            string k = $"{paramItem.Name}{idx}";
                            paramNameList.Add(k);
                            if (paramItem.Oper == EnumExecQueryParamOperType.或包含.ToDescription())
                            {
                                dicParam[k] = "%" + valArr[idx] + "%";
                            }
                            else
                            {
                                dicParam[k] = valArr[idx];
                            }
                        }
                    }

                    // Or-contains rewrites the stored orlike clause; the other list operators
                    // rewrite "(@name)" groups.
                    if (paramItem.Oper == EnumExecQueryParamOperType.或包含.ToDescription())
                    {
                        //拼接where条件(对orlike特殊处理,防止in子查询)
                        Func<string, string, string> funcJoinOrLikeWhere = (key, str) =>
                        {
                            // query_tables and query_where are each consumed once: the entry is
                            // removed so later parameters and the final cleanup skip it. A missing
                            // entry is the default pair with a null key, so the text is returned
                            // unchanged.
                            var matchList = orLikeMatchList.FirstOrDefault(x => x.Key == key);
                            if (string.IsNullOrEmpty(matchList.Key))
                            {
                                return str;
                            }
                            orLikeMatchList.Remove(matchList);
                            var matches = matchList.Value;
                            // More than one orlike group in the same fragment throws.
                            if (matches.Count > 1) throw new ELROLINException("最多仅支持1个orlike条件");
                            if (matches.Any())
                            {
                                var whereMatch = matches[0];
                                var whereVal = whereMatch.Value.Replace("orlike", "like", StringComparison.OrdinalIgnoreCase);
                                List<string> whereList = new List<string>();
                                paramNameList.ForEach(paramName =>
                                {
                                    // One copy of the clause per generated name, with orlike
                                    // turned into like: "(name orlike @kw)" with kw0 and kw1
                                    // becomes "((name like @kw0) or (name like @kw1))".
                                    whereList.Add(whereVal.Replace(paramItem.Name, paramName, StringComparison.OrdinalIgnoreCase));

                                });
                                var where = "(" + string.Join(" or ", whereList) + ")";
                                // No generated names, as when the value split into nothing, turns
                                // the clause into 1=1.
                                if (whereList.Count == 0)
                                {
                                    where = " 1=1 ";
                                }
                                str = str.Replace(whereMatch.Value, where, StringComparison.OrdinalIgnoreCase);
                            }
                            return str;
                        };

                        query.query_tables = funcJoinOrLikeWhere("query_tables", query.query_tables);
                        query.query_where = funcJoinOrLikeWhere("query_where", query.query_where);
                    }
                    else
                    {
                        // Only a parenthesised "(@name)" with optional spaces is rewritten: "id in
                        // (@ids)" becomes "id in (@ids0,@ids1)", or "id in (SELECT id FROM
                        // #temp2)" when a temp table was used.
                        string regPattern = @"\(\s*\@" + paramItem.Name + @"\s*\)";
                        string val = string.Join(",", paramNameList.Select(x => "@" + x));
                        //将 (@param) 替换为参数列表或临时表子查询
                        string v = $"({val})";
                        if (!string.IsNullOrEmpty(tempTable))
                        {
                            v = $"(SELECT id FROM {tempTable})";
                        }

                        //替换 (@param) 参数部分
                        if (query.is_multidata == true)
                        {
                            // Multidata definitions rewrite query_sql; others rewrite query_tables
                            // and query_where, and a null where becomes empty text.
                            query.query_sql = Regex.Replace(query.query_sql, regPattern, v);
                        }
                        else
                        {
                            query.query_tables = Regex.Replace(query.query_tables, regPattern, v);

                            query.query_where = Regex.Replace(query.query_where ?? "", regPattern, v);
                        }
                    }


                    if (!string.IsNullOrEmpty(tempTable))
                    {
                        tempTableList.Add(tempTable);
                    }

                    // The original list name keeps only its null default from GenerateParamDic;
                    // StripUnusedParams drops it once the rewrite has removed it from the SQL.
                    continue;
                }
                // Any other operator stores the value as given under the trimmed name; the
                // operator text itself is not used.
                dicParam[paramItem.Name.Trim()] = paramItem.Value;
            }
        }

        //处理未使用的orlike,以防止Sql的异常(使用1=1替换)
        orLikeMatchList.ForEach(item =>
        {
            // orlike groups left unconsumed, because no or-contains value arrived for them, are
            // replaced with 1=1 so the orlike keyword is not sent to the database.
            var placeValue = "1=1";

            item.Value.ForEach(match =>
            {
                if (item.Key == "query_tables")
                {
                    query.query_tables = Regex.Replace(query.query_tables, match.Value, placeValue);
                }
                else if (item.Key == "query_where")
                {
                    query.query_where = Regex.Replace(query.query_where, match.Value, placeValue);
                }
            });
        });


        // The callback drops MySQL temp tables in one statement when given a repository, and SQL
        // Server ones one by one when given a connection; with no temp tables, or without the
        // argument its database type needs, it does nothing.
        return new Tuple<Dictionary<string, object>, Action<IRepositoryBase, IDbConnection>, CurrentUserInfo>(dicParam, (IRepositoryBase repository, IDbConnection conn) =>
        {
            //如果使用了临时表,则在最后执行DropTable
            if (query.db_type == EnumDBType.MySQL && repository != null && tempTableList.Count != 0)
            {
                repository.ExecuteSqlRaw($"DROP TEMPORARY TABLE IF EXISTS {string.Join(",", tempTableList)};");
                return;
            }
            tempTableList.ForEach(tempTable =>
            {
                if (query.db_type == EnumDBType.SQLServer && conn != null)
                {
                    var sql = $"IF OBJECT_ID('{tempTable}') IS NOT NULL\r\n                                                        DROP TABLE {tempTable};";
                    Dapper.SqlMapper.Execute(conn, sql);
                }
            });
        }, sessionUser);
    }

    /// <summary>
    /// 获取查询配置
    /// </summary>
    /// <param name="query_name"></param>
    /// <param name="forceRefresh"></param>
    /// <returns></returns>
    public async Task<LowCodeQueryConfigDto> GetQueryConfigAsync(string query_name, bool forceRefresh = false)
    {
        // forceRefresh skips the cache read and re-caches the entity; a missing definition gives
        // null rather than an error.
        LowCodeQuery entity = await GetLowCodeQueryEntityAsync(query_name, forceRefresh);
        if (entity == null) return null;

        return new LowCodeQueryConfigDto
        {
            query_name = entity.query_name,
            module = entity.module,
            is_enabled = entity.is_enabled,
            db_type = entity.db_type,
            cache_ttl = entity.cache_ttl,
            query_fields = entity.query_fields,
            query_tables = entity.query_tables,
            query_sum_fields = entity.query_sum_fields,
            query_group_fields = entity.query_group_fields,
            query_where = entity.query_where,
            query_sql = entity.query_sql,
            is_multidata = entity.is_multidata
        };
    }
    /// <summary>
    /// 获取查询实体，使用Redis缓存
    /// </summary>
    private async Task<LowCodeQuery> GetLowCodeQueryEntityAsync(string query_name, bool forceRefresh = false)
    {
        // forceRefresh skips only the read; whatever the database returns is written back to the
        // same key.
        var cacheKey = LowCodeQueryConst.GetLowCodeQueryCacheKey(query_name);

        if (!forceRefresh)
        {
            var cachedQuery = await RedisHelper.GetAsync<LowCodeQuery>(cacheKey);
            if (cachedQuery != null)
            {
                return cachedQuery;
            }
        }

        // Looked up by exact query_name.
        var query = await _opRepository.FirstOrDefaultAsync(x => x.query_name == query_name);

        if (query != null)
        {
            // A found entity is cached with no expiry argument, so later edits to the stored
            // definition are picked up once a forceRefresh call rewrites the key.
            await RedisHelper.SetAsync(cacheKey, query);
        }
        else
        {
            // 短暂缓存空结果30秒,防止缓存穿透
            await RedisHelper.SetAsync(cacheKey, null, TimeSpan.FromSeconds(30));
        }

        return query;
    }


    /// <summary>
    /// 可选条件块 {{if @key}} ... {{endif}} 语法校验
    /// </summary>
    /// <remarks>
    /// 1. 单参数判定: {{if @key}}...{{endif}}
    /// 2. 多参数AND(全部已传值才渲染): {{if @a && @b}}...{{endif}}
    /// 3. 可选块不支持嵌套
    /// 4. {{PAGER}} 仅作占位符，非可选块语法
    /// 5. 多余的 {{endif}}、未闭合的 {{if}}、无法识别的标记及不成对的大括号均抛错
    /// </remarks>
    public static void ValidateOptionalBlockSyntax(string label, string text)
    {
        // 行列定位(从文本头扫描至index,统计行号/列号)
        string Position(int charIndex)
        {
            int line = 1, col = 1;
            for (int k = 0; k < charIndex && k < text.Length; k++)
            {
                if (text[k] == '\n') { line++; col = 1; }
                else col++;
            }
            return $"行{line}列{col}";
        }
        if (string.IsNullOrEmpty(text)) return;
        // Text with neither "{{" nor "}}" has nothing to validate.
        if (text.IndexOf("{{", StringComparison.Ordinal) < 0 && text.IndexOf("}}", StringComparison.Ordinal) < 0) return;

        // depth only reaches 1 because nesting is rejected; firstUnclosedIfIndex remembers where
        // the open {{if}} began for the error message.
        int depth = 0;
        int? firstUnclosedIfIndex = null;
        // Each non-greedy {{...}} span is taken in order and sorted into PAGER, endif, a
        // well-formed if, a malformed if, or an unknown tag.
        foreach (Match m in _anyTagRegex.Matches(text))
        {
            var raw = m.Value;
            // The braces are stripped and the rest trimmed, so "{{ endif }}" and "{{ENDIF}}" both
            // count as endif.
            var inner = raw.Substring(2, raw.Length - 4).Trim();
            if (inner.Equals("PAGER", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (inner.Equals("endif", StringComparison.OrdinalIgnoreCase))
            {
                if (depth == 0)
                {
                    throw new ELROLINException(label + " 中存在多余的 {{endif}}（" + Position(m.Index) + "），缺少配对的 {{if @xxx}}");
                }
                depth--;
                if (depth == 0) firstUnclosedIfIndex = null;
                continue;
            }
            // A well-formed head is "if" followed by one or more @names joined by &&, e.g. "if @a
            // && @b".
            if (_ifTagInnerRegex.IsMatch(inner))
            {
                if (depth >= 1)
                {
                    throw new ELROLINException(label + " 中可选条件块暂不支持嵌套（" + Position(m.Index) + "），如需多参数同时控制请使用 {{if @a && @b}} 形式");
                }
                depth++;
                firstUnclosedIfIndex = m.Index;
                continue;
            }
            // Anything else starting with "if", such as "if a" without the @, is reported as bad
            // if syntax rather than as an unknown tag.
            if (inner.StartsWith("if", StringComparison.OrdinalIgnoreCase))
            {
                throw new ELROLINException($"{label} 中 {raw} 语法不合法（{Position(m.Index)}），正确形式：{{{{if @paramName}}}} 或 {{{{if @a && @b}}}}");
            }
            throw new ELROLINException($"{label} 中存在无法识别的标记 {raw}（{Position(m.Index)}），仅支持 {{{{if @x}}}} / {{{{endif}}}} / {{{{PAGER}}}}");
        }
        // Every tag was valid but an {{if}} was left open at the end.
        if (depth != 0)
        {
            var pos = firstUnclosedIfIndex.HasValue ? Position(firstUnclosedIfIndex.Value) : "末尾";
            throw new ELROLINException(label + " 中存在未闭合的 {{if ...}}（" + pos + "），缺少配对的 {{endif}}");
        }

        // 配对校验(大括号一致性检查)
        int open = CountOrphan(text, "{{");
        // A stray "}}" with no "{{" before it is not a tag, so the counts of both tokens must
        // match. Example: "a=1 }}" has 0 opens and 1 close and throws.
        int closeCnt = CountOrphan(text, "}}");
        if (open != closeCnt)
        {
            throw new ELROLINException($"{label} 中存在不成对的 {{{{ 或 }}}}（{open} 个 {{{{ vs {closeCnt} 个 }}}}），请检查是否漏写大括号");
        }
    }

    /// <summary>
    /// 统计字符串中token出现次数(用于 ValidateOptionalBlockSyntax)
    /// </summary>
    private static int CountOrphan(string text, string token)
    {
        // Counts non-overlapping occurrences from left to right: "{{{{" holds two "{{", "{{{" only
        // one.
        int count = 0, idx = 0;
        while ((idx = text.IndexOf(token, idx, StringComparison.Ordinal)) >= 0)
        {
            count++;
            idx += token.Length;
        }
        return count;
    }

    /// <summary>
    /// 可选条件块匹配(支持单参数: {{if @key}} 与多参数AND: {{if @a && @b}})。
    /// 仅当所有被引用参数均已传值(非null/DBNull)时保留块体,否则整段移除。
    /// </summary>
    private static readonly Regex _optionalBlockRegex = new Regex(
        @"\{\{\s*if\s+(@[a-zA-Z0-9_]+(?:\s*&&\s*@[a-zA-Z0-9_]+)*)\s*\}\}([\s\S]*?)\{\{\s*endif\s*\}\}",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// 提取SQL/脚本文本中全部@参数引用(含@@会话变量)
    /// </summary>
    private static readonly Regex _paramRefRegex = new Regex(@"@[a-zA-Z0-9_]+", RegexOptions.Compiled);    
    /// <summary>
    /// 块体以 AND/OR 起始(大小写不敏感)时,移除块体后不补 1=1
    /// </summary>
    private static readonly Regex _blockBodyLeadingConnectorRegex = new Regex(
        @"^\s*(AND|OR)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// 任意标记匹配(用于分发判断 {{if ...}} / {{endif}} / {{PAGER}})
    /// </summary>
    private static readonly Regex _anyTagRegex = new Regex(
        @"\{\{[\s\S]*?\}\}",
        RegexOptions.Compiled);
    /// <summary>
    /// 可选块开头 {{if @a && @b}} 内部语法校验(允许多参数AND)
    /// </summary>
    private static readonly Regex _ifTagInnerRegex = new Regex(
        @"^if\s+@[a-zA-Z0-9_]+(?:\s*&&\s*@[a-zA-Z0-9_]+)*\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// 可选块渲染：仅当条件参数均已传值时保留、否则移除
    /// </summary>
    private static string RenderOptionalBlocksOnText(string text, Dictionary<string, object> dicWhereParam)
    {
        // Each {{if ...}}…{{endif}} span becomes its body when every named parameter is present
        // with a value other than null or DBNull; otherwise it becomes a single space when the
        // body starts with AND/OR, or " 1=1 " when it does not. The block regex stops at the first
        // endif, in line with the no-nesting rule.
        if (string.IsNullOrEmpty(text)) return text;
        if (text.IndexOf("{{", StringComparison.Ordinal) < 0) return text; // 快速预判，无块跳过
        return _optionalBlockRegex.Replace(text, m =>
        {
            var expr = m.Groups[1].Value;
            var body = m.Groups[2].Value;
            // Names are split on && and stripped of @, and the dictionary lookup ignores case.
            // Every @name in the fragments already has a null default, so a block survives only
            // when a non-null value was supplied, by the caller or as a session value; an empty
            // string or 0 still counts.
            var refs = expr.Split(new[] { "&&" }, StringSplitOptions.None)
                           .Select(x => x.Trim().TrimStart('@'))
                           .Where(x => x.Length > 0);
            foreach (var key in refs)
            {
                // Example: "status=1 {{if @name}} AND name=@name {{endif}}" with no name gives
                // "status=1  ", while "WHERE {{if @a}} a=@a {{endif}}" gives "WHERE  1=1 ".
                if (!dicWhereParam.TryGetValue(key, out var v) || v == null || v is DBNull)
                {
                    // 块体以连接关键字 and/or 起始 → 直接移除,否则补 1=1
                    return _blockBodyLeadingConnectorRegex.IsMatch(body) ? " " : " 1=1 ";
                }
            }
            return body;
        });
    }

    /// <summary>
    /// 按query_sql/query_where/query_tables渲染可选块
    /// </summary>
    private void RenderOptionalBlocks(LowCodeQuery query, Dictionary<string, object> dicWhereParam)
    {
        // Multidata definitions render only query_sql; others render query_tables and query_where,
        // so blocks in query_fields, query_sum_fields or query_group_fields stay as written.
        if (query.is_multidata == true)
        {
            query.query_sql = RenderOptionalBlocksOnText(query.query_sql, dicWhereParam);
        }
        else
        {
            query.query_tables = RenderOptionalBlocksOnText(query.query_tables, dicWhereParam);
            query.query_where = RenderOptionalBlocksOnText(query.query_where, dicWhereParam);
        }
    }

    /// <summary>
    /// 剔除最终SQL未引用的参数,防止多余参数引发Dapper异常
    /// </summary>
    private static void StripUnusedParams(string finalSql, Dictionary<string, object> dicWhereParam)
    {
        // Removes, in place, every dictionary key the final SQL never references, so the
        // parameters sent match the names in the SQL.
        if (string.IsNullOrEmpty(finalSql) || dicWhereParam.Count == 0) return;
        var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Session tokens are recorded without their first character, so "@@CURRENT_USER_ID" yields
        // "@CURRENT_USER_ID", the key GenerateParamDic stored.
        foreach (Match m in Regex.Matches(finalSql, @"@@[a-zA-Z0-9_]+|@_[a-zA-Z0-9_]+"))
        {
            referenced.Add(m.Value.Substring(1));
        }

        // Plain references are added too; this also picks up "CURRENT_USER_ID" from inside
        // "@@CURRENT_USER_ID", which only adds an extra name to the set.
        foreach (Match m in _paramRefRegex.Matches(finalSql))
        {
            referenced.Add(m.Value.Substring(1));
        }
        // Example: after "(@ids)" became "(@ids0,@ids1)", the null default under "ids" is removed
        // while ids0 and ids1 stay. Keys are copied to a list first because the dictionary changes
        // inside the loop.
        foreach (var k in dicWhereParam.Keys.Where(k => !referenced.Contains(k)).ToList())
        {
            dicWhereParam.Remove(k);
        }
    }       

    /// <summary>
    /// 处理查询表中的参数($TABLE_NAME)
    /// </summary>
    private void HandleQueryTables(LowCodeQuery query, Dictionary<string, object> dicParam, bool is_paging = false)
    {
        // Positions 0–3 of this array map to the switch cases below, so the order must stay
        // fields, tables, where, sum fields; a multidata definition uses only query_sql.
        string?[] sqlArr = new string?[] { query.query_fields, query.query_tables, query.query_where, query.query_sum_fields };//分页查询时增加 query_sum_fields 字段
        if (query.is_multidata == true)
        {
            sqlArr = new string?[] { query.query_sql };
        }

        for (int i = 0; i < sqlArr.Length; i++)
        {
            var sql = sqlArr[i];
            if (string.IsNullOrEmpty(sql)) continue;
            // A $ followed by capitals and underscores, not ending in an underscore: "$TABLE_NAME"
            // matches whole, "$TABLE_" matches "$TABLE", and lowercase names do not match.
            var reg = @"\$[A-Z_]+(?<!_)";
            var matchList = Regex.Matches(sql, reg);
            if (!matchList.Any()) continue;
            for (int j = 0; j < matchList.Count; j++)
            {
                var match = matchList[j];

                //将 $xxx(表变量) 替换  (query_fields,query_tables,query_where)
                if (!dicParam.ContainsKey(match.Value))
                {
                    // Only variables the caller sent, named with the $ included, are replaced;
                    // others stay in the text as written.
                    continue;
                }

                // A null value becomes "0".
                var val = Convert.ToString(dicParam[match.Value] ?? "0");
                if (val != null && (val.Contains("--") || val.Contains("//") || val.Contains("/*") || !_tableVarValueRegex.IsMatch(val)))
                {
                    throw new ELROLINException("存在非法字符");
                }
                if (query.is_multidata == true)
                {
                    // string.Replace swaps every occurrence of the variable text in the fragment.
                    query.query_sql = query.query_sql.Replace(match.Value, val);
                }
                else
                {
                    switch (i){
                        case 0:
                            query.query_fields = query.query_fields.Replace(match.Value, val);
                            break;
                        case 1:
                            query.query_tables = query.query_tables.Replace(match.Value, val);
                            break;
                        case 2:
                            query.query_where = query.query_where.Replace(match.Value, val);
                            break;
                        case 3:
                            query.query_sum_fields = query.query_sum_fields.Replace(match.Value, val);
                            break;
                        default:
                            break;
                    }
                }
            }
        }
        //非分页查询时清除逻辑分页专用标记(PAGER)
        if (query.query_tables != null && query.query_tables.Contains(PagerPlaceholder) && !is_paging)
        {
            // Only the paging method keeps {{PAGER}}; every other path turns it into a space here.
            query.query_tables = query.query_tables.Replace(PagerPlaceholder, " ");
        }
    }

    /// <summary>
    /// Builds a DataTable from Dapper's dynamic rows read as IDictionary&lt;string, object&gt;.
    /// Columns come from the first row's keys and are added with no type, so they take DataColumn's
    /// default string type; an empty sequence gives a table with no columns.
    /// </summary>
    public static DataTable ToDataTable(IEnumerable<dynamic> items)
    {
        var data = items.ToArray();
        var dt = new DataTable();
        if (data.Length == 0) return dt;
        foreach (var key in ((IDictionary<string, object>)data.First()).Keys)
        {
            dt.Columns.Add(key);
        }
        foreach (var d in data)
        {
            var row = dt.NewRow();
            foreach (var key in ((IDictionary<string, object>)d).Keys)
            {
                row[key] = ((IDictionary<string, object>)d)[key];
            }
            dt.Rows.Add(row);
        }
        return dt;
    }

    //系统模块使用运维仓储,其余模块在租户作用域内执行
    private void ExecSQLServer(LowCodeQuery query, Action<IRepositoryBase> action, CurrentUserInfo sessionUser)
    {
        // The two system modules run on the operation repository without a tenant scope; other
        // modules resolve IRepository from a scope built for the current TenantId and the session
        // user.
        if (SysModules.Contains(query.module))
        {
            action?.Invoke(_opRepository);
        }
        else
        {
            TenantLifetimeScopeBuilder.Build(_currentUserContext.TenantId, (scope, orgId) =>
            {
                var repo = scope.Resolve<IRepository>();
                action?.Invoke(repo);
            }, null, sessionUser);
        }
    }

    /// <summary>
    /// Runs action on a MySQL connection that is disposed when action returns, so every statement,
    /// including the completion callback, must run inside action.
    /// </summary>
    private void ExecMySQL(Action<MySqlConnection> action, EnumLowCodeQueryModule module, CurrentUserInfo sessionUser)
    {
        string connStr = string.Empty;
        // System modules use the "OP_MySql" connection string from configuration and throw when it
        // is empty.
        if (SysModules.Contains(module))
        {
            connStr = _configuration.GetConnectionString("OP_MySql");
            if (string.IsNullOrEmpty(connStr))
            {
                throw new ELROLINException("配置有误：无法获取运维数据库连接字符串");
            }
            using MySqlConnection conn = new MySqlConnection(connStr);
            action?.Invoke(conn);
        }
        else
        {
            var tenantOrgId = _currentUserContext.TenantId;
            // Other modules pick a string by module, keyed by TenantId: 在线商城 gets the mall
            // database string, every other module the ERP string; an empty result throws.
            switch (module)
            {
                case EnumLowCodeQueryModule.在线商城:
                    connStr = AppConst.MallMySQLConnectionString(tenantOrgId);
                    break;
                case EnumLowCodeQueryModule.蓝粤线上商城:
                    connStr = AppConst.ERPMySQLConnectionString(tenantOrgId);
                    break;
                default:
                    connStr = AppConst.ERPMySQLConnectionString(tenantOrgId);
                    break;
            }

            if (string.IsNullOrEmpty(connStr))
            {
                throw new ELROLINException($"无法获取数据库连接字符串:{module}");
            }
            TenantLifetimeScopeBuilder.Build(tenantOrgId, (scope, orgId) =>
            {
                using MySqlConnection conn = new MySqlConnection(connStr);
                action?.Invoke(conn);
            }, null, sessionUser);
        }
    }

    /// <summary>
    /// Runs one statement and returns its rows. funcComplete runs in finally, so cleanup is
    /// attempted even when the query throws; the SQL Server path passes the repository and the
    /// MySQL path the connection. Any other db_type returns null.
    /// </summary>
    private DataTable SqlQuery(LowCodeQuery query, string sql, Dictionary<string, object> dicWhereParam, Action<IRepositoryBase, IDbConnection> funcComplete, CurrentUserInfo sessionUser)
    {

        // The SQL and parameter values are logged at Debug level.
        _logger.LogDebug($"SqlQuery sql:{sql} params:{JsonConvert.SerializeObject(dicWhereParam)}");

        switch (query.db_type)
        {
            case EnumDBType.SQLServer:
                DataTable dt = null;
                ExecSQLServer(query, (repo) =>
                {
                    try
                    {
                        dt = repo.SqlQuery(sql, dicWhereParam);
                    }
                    finally
                    {
                        funcComplete?.Invoke(repo, null);
                    }
                }, sessionUser);
                return dt;
            case EnumDBType.MySQL:
                DataTable mySqlTable = null;
                ExecMySQL((conn) =>
                {
                    try
                    {
                        mySqlTable = ToDataTable(conn.Query(sql, dicWhereParam));
                    }
                    finally
                    {
                        funcComplete?.Invoke(null, conn);
                    }
                }, query.module, sessionUser);

                return mySqlTable;
        }

        return null;
    }
    /// <summary>
    /// Like SqlQuery but keeps every result set, in order, as tables of a DataSet; the paging and
    /// multidata methods depend on that order.
    /// </summary>
    private DataSet SqlQueryMultiple(LowCodeQuery query, string sql, Dictionary<string, object> dicWhereParam, Action<IRepositoryBase, IDbConnection> funcComplete, CurrentUserInfo sessionUser)
    {
        _logger.LogDebug($"SqlQueryMultiple sql:{sql} params:{JsonConvert.SerializeObject(dicWhereParam)}");

        switch (query.db_type)
        {
            case EnumDBType.SQLServer:
                DataSet ds = new DataSet();
                ExecSQLServer(query, (repo) =>
                {
                    try
                    {
                        // SQL Server reads all result sets through the SqlQueryMultiple extension
                        // on the repository's DbContext.Database.
                        ds = repo.DbContext.Database.SqlQueryMultiple(sql, dicWhereParam);
                    }
                    finally
                    {
                        funcComplete?.Invoke(repo, null);
                    }
                }, sessionUser);
                return ds;
            case EnumDBType.MySQL:
                DataSet mySqlDataSet = new DataSet();
                ExecMySQL((conn) =>
                {
                    try
                    {
                        // 逐个读取结果集直至读完
                        var gridReader = conn.QueryMultiple(sql, dicWhereParam);
                        // MySQL reads Dapper grids one by one until the reader reports it is
                        // consumed; each grid becomes a table through ToDataTable.
                        while (!gridReader.IsConsumed)
                        {
                            mySqlDataSet.Tables.Add(ToDataTable(gridReader.Read()));
                        }
                    }
                    finally
                    {
                        funcComplete?.Invoke(null, conn);
                    }
                }, query.module, sessionUser);
                return mySqlDataSet;

        }

        return null;
    }

    /// <summary>
    /// 按匹配度排序(matchSort)处理 order by
    /// </summary>
    /// <param name="matchSort"></param>
    /// <param name="orderBy"></param>
    /// <returns></returns>
    private string HandleOrderBy(string matchSort, string orderBy)
    {
        // With no matchSort the ORDER BY passes through unchanged.
        if (string.IsNullOrEmpty(matchSort)) return orderBy;
        // matchSort is JSON such as {"field":"name","value":"A3"}; field must be a plain column
        // name, optionally qualified, or this throws.
        var matchSortObj = JsonConvert.DeserializeAnonymousType(matchSort, new { field = "", value = "" });
        if (!_sortFieldRegex.IsMatch(matchSortObj.field ?? "")) throw new ELROLINException("排序参数不合法");
        // The current ORDER BY, or the default, is split on spaces; its first two words, "order"
        // and "by", are skipped at the end and the rest kept as tie-breakers, e.g. "order by a
        // desc, b" keeps "a desc, b".
        var orderByWords = (orderBy ?? DefaultOrderBy).Split(' ').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();

        var arabicDigits = new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9" };
        var chineseDigits = new[] { "一", "二", "三", "四", "五", "六", "七", "八", "九" };
        // Four variants of the search value: as given, Chinese digits turned Arabic, Arabic digits
        // turned Chinese, and both conversions.
        var list = new List<string>() { matchSortObj.value, matchSortObj.value, matchSortObj.value, matchSortObj.value };
        // Slots 1 and 3 get Chinese digit characters replaced by Arabic ones when this
        // character-class test passes.
        if (Regex.IsMatch(matchSortObj.value, @"[一-二亍-五五四亚-六百八]"))
        {
            for (int i = 0; i < arabicDigits.Length; i++)
            {
                for (int j = 0; j < list.Count; j++)
                {
                    if (j == 1 || j == 3)
                    {
                        list[j] = list[j].Replace(chineseDigits[i], arabicDigits[i]);
                    }
                }
            }
        }
        // Slots 2 and 3 get Arabic 1–9 replaced by Chinese digits; 0 has no mapping.
        if (Regex.IsMatch(matchSortObj.value, @"[1-9]"))
        {
            for (int i = 0; i < arabicDigits.Length; i++)
            {
                for (int j = 0; j < list.Count; j++)
                {
                    if (j == 2 || j == 3)
                    {
                        list[j] = list[j].Replace(arabicDigits[i], chineseDigits[i]);
                    }
                }
            }
        }
        // Duplicates go: "A3" leaves only "A3" and "A三".
        list = list.Distinct().ToList();
        // Each variant becomes a descending dbo.fn_contains_count(field,'value') key with quotes
        // doubled, followed by the kept tie-breakers: "order by dbo.fn_contains_count(name,'A3')
        // desc,dbo.fn_contains_count(name,'A三') desc, id".
        return "order by " + string.Join(",", list.Select(val => @$"dbo.fn_contains_count({matchSortObj.field},'{val.Replace("'", "''")}') desc")) + ", " + string.Join(" ", orderByWords.Skip(2));
    }

    /// <summary>
    /// 前端排序:order by 字段[(参数)] [asc|desc][, ...]
    /// </summary>
    private static readonly Regex _orderByRegex = new Regex(@"^\s*order\s+by\s+[\w\.`\[\]]+(\([\w\.\*]*\))?(\s+(asc|desc))?(\s*,\s*[\w\.`\[\]]+(\([\w\.\*]*\))?(\s+(asc|desc))?)*\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// 匹配度排序字段(列名,可带表别名)
    /// </summary>
    private static readonly Regex _sortFieldRegex = new Regex(@"^[\w\.`\[\]]+$", RegexOptions.Compiled);

    /// <summary>
    /// 表变量($XXX)的值:表名/字段名列表
    /// </summary>
    private static readonly Regex _tableVarValueRegex = new Regex(@"^[\w\.\-]*(\s*,\s*[\w\.\-]+)*$", RegexOptions.Compiled);

    /// <summary>
    /// 默认排序
    /// </summary>
    private const string DefaultOrderBy = " order by id ";

    /// <summary>
    /// 系统级模块集合：使用运维库查询,不切换账套上下文
    /// </summary>
    private static EnumLowCodeQueryModule[] SysModules = new EnumLowCodeQueryModule[] { EnumLowCodeQueryModule.系统, EnumLowCodeQueryModule.系统配置 };

    /// <summary>
    /// 将查询字符串解析为查询参数列表(值可用 "值|操作符" 形式指定操作符)
    /// </summary>
    /// <param name="queryString"></param>
    /// <returns></returns>
    private List<ExecQueryParamDto> GetExecQueryParamsByQueryString(string queryString)
    {
        if (!string.IsNullOrEmpty(queryString))
        {
            // A leading '?' is dropped and pairs are split on '&'; a query_name pair is skipped in
            // any case.
            var pairs = queryString.TrimStart('?').Split('&');
            var execQueryParams = new List<ExecQueryParamDto>();
            foreach (var item in pairs)
            {
                if (item.ToLower().StartsWith("query_name=")) continue;
                var pair = item.Split('=');
                // Only pairs with exactly one '=' are used; "a=b=c" or a bare "a" is dropped
                // without error.
                if (pair.Length == 2)
                {
                    var val = pair[1].Trim();
                    var oper = "=";
                    // The value is trimmed, URL-decoded (so '+' becomes a space) and then split on
                    // '|': "A1|in" gives Value "A1" and Oper "in", and any later parts are
                    // ignored. Names are trimmed but not decoded.
                    val = HttpUtility.UrlDecode(val);
                    var valArr = val.Split('|');
                    if (valArr.Length > 1)
                    {
                        val = valArr[0];
                        oper = valArr[1];
                    }
                    execQueryParams.Add(new ExecQueryParamDto
                    {
                        Name = pair[0].Trim(),
                        Value = val,
                        Oper = oper
                    });
                }
            }
            return execQueryParams;
        }
        // A null or empty query string gives an empty list.
        return new();
    }
}
