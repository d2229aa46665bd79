/*
 * Module an authorization request comes from; 平台 takes the default 0.
 */
namespace ELROLIN.Common.Web.Models
{
    public enum EnumAuthModule
    {
        平台 = 0,
        门店后台 = 1,
        ERP小程序 = 2,
        书店POS = 3,
        UMP = 4
    }
}
