using System;
using System.Collections.Generic;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Таблицы документа.
    /// </summary>
    public class DocumentTableCollection : List<DocumentTable>
    {
        /// <summary>
        /// Найти элемент по Name (без учёта регистра); null, если его нет.
        /// </summary>
        public DocumentTable FindByName(string name)
        {
            foreach (DocumentTable item in this)
            {
                if (string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase))
                    return item;
            }
            return null;
        }
    }
}
