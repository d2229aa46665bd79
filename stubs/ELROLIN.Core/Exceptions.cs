// Stand-in for ELROLIN.Core.Exceptions (company framework, served by no registry):
// the business exception that carries a state code and an HTTP status.
using ELROLIN.Core.Domain;

namespace ELROLIN.Core.Exceptions
{
    /// <summary>
    /// 业务异常
    /// </summary>
    public class ELROLINException : Exception
    {
        public EnumStateCode Code { get; }

        public int HttpStatusCode { get; }

        public ELROLINException(string message) : this(message, EnumStateCode.ServiceException, 500)
        {
        }

        public ELROLINException(string message, EnumStateCode code, int httpStatusCode) : base(message)
        {
            Code = code;
            HttpStatusCode = httpStatusCode;
        }
    }
}
