using System;
using System.Collections.Generic;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Строки документа (заявленные или фактические).
    /// </summary>
    public class DocumentItemCollection : List<DocumentItem>
    {
        /// <summary>
        /// Записать значение поля во все строки коллекции.
        /// </summary>
        public void SetFieldValue(string fieldName, object value)
        {
            foreach (DocumentItem item in this)
                item.SetField(fieldName, value);
        }
    }
}
