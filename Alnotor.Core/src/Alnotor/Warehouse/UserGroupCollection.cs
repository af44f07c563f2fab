using System;
using System.Collections.Generic;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Группы пользователей.
    /// </summary>
    public class UserGroupCollection : List<UserGroup>
    {
        /// <summary>
        /// Найти элемент по Id (без учёта регистра); null, если его нет.
        /// </summary>
        public UserGroup FindById(string id)
        {
            foreach (UserGroup item in this)
            {
                if (string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase))
                    return item;
            }
            return null;
        }
    }
}
