using System;
using System.Collections.Generic;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Описания полей (документа, строк, таблицы).
    /// </summary>
    public class FieldInfoCollection : List<FieldInfo>
    {
        /// <summary>
        /// Найти поле по имени (без учёта регистра); null, если его нет.
        /// </summary>
        public FieldInfo FindByFieldName(string fieldName)
        {
            foreach (FieldInfo field in this)
            {
                if (string.Equals(field.FieldName, fieldName, StringComparison.OrdinalIgnoreCase))
                    return field;
            }
            return null;
        }

        public bool Contains(string fieldName)
        {
            return FindByFieldName(fieldName) != null;
        }

        public FieldInfo this[string fieldName]
        {
            get { return FindByFieldName(fieldName); }
        }
    }
}
