using System;
using System.Collections.Generic;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Описания таблиц конфигурации.
    /// </summary>
    public class DocumentTableInfoCollection : List<DocumentTableInfo>
    {
        /// <summary>
        /// Найти элемент по Name (без учёта регистра); null, если его нет.
        /// </summary>
        public DocumentTableInfo FindByName(string name)
        {
            foreach (DocumentTableInfo item in this)
            {
                if (string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase))
                    return item;
            }
            return null;
        }
    }
}
