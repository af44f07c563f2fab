using System;
using System.Collections.Generic;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Типы документов конфигурации.
    /// </summary>
    public class DocumentTypeCollection : List<DocumentType>
    {
        /// <summary>
        /// Найти элемент по Name (без учёта регистра); null, если его нет.
        /// </summary>
        public DocumentType FindByName(string name)
        {
            foreach (DocumentType item in this)
            {
                if (string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase))
                    return item;
            }
            return null;
        }
    }
}
