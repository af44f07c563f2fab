using System;
using System.Collections.Generic;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Дополнительные поля расширяемого объекта.
    /// </summary>
    public class FieldCollection : List<Field>
    {
        /// <summary>
        /// Найти поле по имени (без учёта регистра); null, если его нет.
        /// </summary>
        public Field FindByFieldName(string fieldName)
        {
            foreach (Field field in this)
            {
                if (string.Equals(field.FieldName, fieldName, StringComparison.OrdinalIgnoreCase))
                    return field;
            }
            return null;
        }
    }
}
