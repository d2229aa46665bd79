// Stand-in for ELROLIN.Core.Domain (company framework, served by no registry):
// the call results that services return and the state codes they carry.
namespace ELROLIN.Core.Domain
{
    /// <summary>
    /// 状态码
    /// </summary>
    public enum EnumStateCode
    {
        Http200OK = 200,
        Http401Unauthorized = 401,
        Http500InternalServerError = 500,
        Unauthorized = 4010,
        登录失败 = 4011,
        INNTER_ERROR = 5000,
        ServiceException = 5001
    }

    /// <summary>
    /// 调用结果
    /// </summary>
    public class CallResult
    {
        public bool Success { get; set; }

        public EnumStateCode Code { get; set; }

        public string Message { get; set; }

        public object Data { get; set; }

        public static CallResult Ok() => new CallResult { Success = true, Code = EnumStateCode.Http200OK };

        public static CallResult Ok(object data) => new CallResult { Success = true, Code = EnumStateCode.Http200OK, Data = data };

        public static CallResult<T> Ok<T>(T data, string message = null) => new CallResult<T> { Success = true, Code = EnumStateCode.Http200OK, Data = data, Message = message };

        public static CallResult Fail(string message, EnumStateCode code = EnumStateCode.ServiceException) => new CallResult { Success = false, Code = code, Message = message };

        public static CallResult<T> Fail<T>(string message, EnumStateCode code = EnumStateCode.ServiceException) => new CallResult<T> { Success = false, Code = code, Message = message };

        public static CallResult<T> Fail<T>(string message, int code) => Fail<T>(message, (EnumStateCode)code);
    }

    /// <summary>
    /// 带类型数据的调用结果
    /// </summary>
    public class CallResult<T> : CallResult
    {
        public new T Data
        {
            get => base.Data is T data ? data : default;
            set => base.Data = value;
        }
    }

    /// <summary>
    /// 分页数据
    /// </summary>
    public class PagingData
    {
        public object pageData { get; set; }

        public object totalData { get; set; }

        public int totalRow { get; set; }
    }

    /// <summary>
    /// 分页调用结果
    /// </summary>
    public class PagingCallResult : CallResult<PagingData>
    {
    }
}
