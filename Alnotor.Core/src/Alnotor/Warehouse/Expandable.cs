using System.Reflection;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Объект модели с дополнительными полями: имя поля — это имя свойства объекта, если такое
    /// свойство есть, иначе имя значения в Fields.
    /// </summary>
    public class Expandable : IExpandable
    {
        private readonly FieldCollection fields = new FieldCollection();

        /// <summary>
        /// Дополнительные поля (которых нет среди свойств объекта).
        /// </summary>
        public FieldCollection Fields
        {
            get { return fields; }
        }

        /// <summary>
        /// Значение свойства или дополнительного поля; null, если нет ни того, ни другого.
        /// </summary>
        public virtual object GetField(string name)
        {
            PropertyInfo prop = FindProperty(name);
            if (prop != null)
                return prop.GetValue(this, null);
            Field field = fields.FindByFieldName(name);
            return field == null ? null : field.Value;
        }

        /// <summary>
        /// Записать свойство (с приведением значения к его типу) или дополнительное поле.
        /// </summary>
        public virtual void SetField(string name, object value)
        {
            PropertyInfo prop = FindProperty(name);
            if (prop != null && prop.GetSetMethod() != null)
            {
                prop.SetValue(this, Alnotor.DataCollection.Convertion.Convert(value, prop.PropertyType), null);
                return;
            }
            Field field = fields.FindByFieldName(name);
            if (field == null)
                fields.Add(new Field(name, value));
            else
                field.Value = value;
        }

        private PropertyInfo FindProperty(string name)
        {
            if (string.IsNullOrEmpty(name) || name == "Fields")
                return null;
            PropertyInfo prop = GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (prop == null || prop.GetIndexParameters().Length > 0)
                return null;
            return prop;
        }
    }
}
