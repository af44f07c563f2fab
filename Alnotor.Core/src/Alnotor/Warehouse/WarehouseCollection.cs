using System;
using System.Collections.Generic;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Склады конфигурации.
    /// </summary>
    public class WarehouseCollection : List<Warehouse>
    {
        /// <summary>
        /// Найти элемент по Id (без учёта регистра); null, если его нет.
        /// </summary>
        public Warehouse FindById(string id)
        {
            foreach (Warehouse item in this)
            {
                if (string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase))
                    return item;
            }
            return null;
        }
    }
}
