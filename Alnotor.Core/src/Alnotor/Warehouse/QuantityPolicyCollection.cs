using System;
using System.Collections.Generic;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Количественные политики.
    /// </summary>
    public class QuantityPolicyCollection : List<QuantityPolicy>
    {
        /// <summary>
        /// Найти элемент по Name (без учёта регистра); null, если его нет.
        /// </summary>
        public QuantityPolicy FindByName(string name)
        {
            foreach (QuantityPolicy item in this)
            {
                if (string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase))
                    return item;
            }
            return null;
        }
    }
}
