using System;
using System.Collections.Generic;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Операции конфигурации.
    /// </summary>
    public class OperationCollection : List<Operation>
    {
        /// <summary>
        /// Найти элемент по Name (без учёта регистра); null, если его нет.
        /// </summary>
        public Operation FindByName(string name)
        {
            foreach (Operation item in this)
            {
                if (string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase))
                    return item;
            }
            return null;
        }
    }
}
