/*
 * Describes a configured field by name and type name, defaulting the type name to String, and maps
 * type names to .NET types.
 */
using System;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Описание поля в конфигурации: имя и имя типа (String, Int32, Decimal, ...).
    /// </summary>
    public class FieldInfo
    {
        public FieldInfo()
        {
            FieldType = "String";
        }

        public FieldInfo(string fieldName, string fieldType)
        {
            FieldName = fieldName;
            FieldType = fieldType;
        }

        public string FieldName { get; set; }
        public string FieldType { get; set; }

        /// <summary>
        /// Тип .NET по имени типа поля; String для пустого или неизвестного имени.
        /// </summary>
        public static Type GetTypeFromTypeCode(string typeCode)
        {
            if (string.IsNullOrEmpty(typeCode))
                return typeof(string);
            // Aliases match after trimming and ignoring case, e.g. " Int32 " gives int, "number"
            // gives decimal and "date" gives DateTime.
            switch (typeCode.Trim().ToLowerInvariant())
            {
                case "int": case "int32": case "integer": return typeof(int);
                case "int16": case "short": return typeof(short);
                case "int64": case "long": return typeof(long);
                case "float": case "single": return typeof(float);
                case "double": return typeof(double);
                case "decimal": case "number": return typeof(decimal);
                case "bool": case "boolean": return typeof(bool);
                case "date": case "datetime": return typeof(DateTime);
                case "string": return typeof(string);
            }
            // Other names are tried as System types ignoring case, e.g. "guid" gives System.Guid.
            // Since throwOnError is false, a name that resolves to nothing yields string.
            return Type.GetType("System." + typeCode.Trim(), false, true) ?? typeof(string);
        }
    }
}
