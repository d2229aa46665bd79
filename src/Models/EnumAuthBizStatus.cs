/*
 * Starts at 1, so default(EnumAuthBizStatus), which is 0, names no state.
 */
namespace ELROLIN.Common.Web.Models
{
    public enum EnumAuthBizStatus
    {
        待授权 = 1,
        已授权 = 2,
        已拒绝 = 3
    }
}
