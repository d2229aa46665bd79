/*
 * Converts a logged-in user model to CurrentUserInfo. A null model returns null, and
 * ArgumentException is thrown when UserId is not positive or OrgId is empty.
 */
using ELROLIN.AspNetCore.Mvc.Models;
using ELROLIN.Common.Base.Models;
using System;

namespace ELROLIN.Common.Web.Extensions
{
    internal static class CurrentUserInfoMapper
    {
        public static CurrentUserInfo From(this CurrentLoginUserModel model)
        {
            if (model == null) return null;
            if (model.UserId <= 0)
                throw new ArgumentException("用户信息无效: UserId 必须大于 0");
            if (model.OrgId == Guid.Empty)
                throw new ArgumentException("用户信息无效: OrgId 不能为空");

            return new CurrentUserInfo
            {
                UserId = model.UserId,
                StoreId = model.StoreId ?? 0,
                OrgId = model.OrgId,
            };
        }
    }
}
