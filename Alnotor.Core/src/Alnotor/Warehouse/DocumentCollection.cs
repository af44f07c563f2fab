using System;
using System.Collections.Generic;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Список документов хранилища.
    /// </summary>
    public class DocumentCollection : List<Document>
    {
        /// <summary>
        /// Найти элемент по Id (без учёта регистра); null, если его нет.
        /// </summary>
        public Document FindById(string id)
        {
            foreach (Document item in this)
            {
                if (string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase))
                    return item;
            }
            return null;
        }
    }
}
