/*
 * Database engines numbered from 1, so the default 0 names neither.
 */
namespace ELROLIN.Common.Web.Models
{
    public enum EnumDBType
    {
        SQLServer = 1,
        MySQL = 2
    }
}
