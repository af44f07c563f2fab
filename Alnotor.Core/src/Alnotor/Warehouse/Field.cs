/*
 * Holds one name and value of an extra field; the parameterless constructor leaves both null.
 */
namespace Alnotor.Warehouse
{
    /// <summary>
    /// Значение дополнительного поля расширяемого объекта.
    /// </summary>
    public class Field
    {
        public Field()
        {
        }

        public Field(string fieldName, object value)
        {
            FieldName = fieldName;
            Value = value;
        }

        public string FieldName { get; set; }
        public object Value { get; set; }
    }
}
