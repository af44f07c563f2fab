using System;

namespace Alnotor.Parsing
{
    /// <summary>
    /// Чтение членов объектов по имени.
    /// </summary>
    public static class Reflection
    {
        /// <summary>
        /// Значение открытого свойства или поля объекта.
        /// </summary>
        /// <exception cref="MissingMemberException">У типа объекта нет такого свойства или поля.</exception>
        public static object GetPropertyValue(object obj, string propertyName)
        {
            if (obj == null)
                return null;

            Type type = obj.GetType();
            System.Reflection.PropertyInfo prop = type.GetProperty(propertyName);
            if (prop != null && prop.GetIndexParameters().Length == 0)
                return prop.GetValue(obj, null);

            System.Reflection.FieldInfo field = type.GetField(propertyName);
            if (field != null)
                return field.GetValue(obj);

            throw new MissingMemberException(type.FullName, propertyName);
        }
    }
}
