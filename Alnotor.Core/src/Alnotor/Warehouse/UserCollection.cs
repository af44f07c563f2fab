using System;
using System.Collections.Generic;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Пользователи.
    /// </summary>
    public class UserCollection : List<User>
    {
        /// <summary>
        /// Найти пользователя по идентификатору (без учёта регистра); null, если его нет.
        /// </summary>
        public User FindById(string id)
        {
            foreach (User user in this)
            {
                if (string.Equals(user.Id, id, StringComparison.OrdinalIgnoreCase))
                    return user;
            }
            return null;
        }

        /// <summary>
        /// Найти пользователя по штрихкоду; null, если его нет.
        /// </summary>
        public User FindByBarcode(string barcode)
        {
            foreach (User user in this)
            {
                if (!string.IsNullOrEmpty(user.Barcode) && user.Barcode == barcode)
                    return user;
            }
            return null;
        }

        /// <summary>
        /// Все пользователи с данным хешем пароля.
        /// </summary>
        public UserCollection FindByPassword(string passwordHash)
        {
            var result = new UserCollection();
            foreach (User user in this)
            {
                if (user.Password == passwordHash)
                    result.Add(user);
            }
            return result;
        }
    }
}
