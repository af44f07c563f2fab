/*
 * Holds global expression variables in a hashtable and raises ValueChanged after every write,
 * removal or clear, even ones that change nothing. Because it implements ILocalScope, it can be
 * passed as either scope to CompiledExpression.Evaluate.
 */
using System;
using System.Collections;

namespace Alnotor.Parsing
{
    /// <summary>
    /// Глобальная область выражений: переменные, видимые в каждом выражении, если
    /// локальная область не содержит переменной с тем же именем. Своих функций не имеет.
    /// </summary>
    public class DefaultGlobalScope : ILocalScope
    {
        private readonly Hashtable values = new Hashtable();

        public object this[string name]
        {
            // A missing name reads as null; storing null still adds the key, so Contains returns
            // true for it afterwards.
            get { return values[name]; }
            set
            {
                values[name] = value;
                if (ValueChanged != null)
                    ValueChanged(this, EventArgs.Empty);
            }
        }

        public bool Contains(string name)
        {
            return values.ContainsKey(name);
        }

        public event EventHandler ValueChanged;

        public void ClearSession()
        {
            values.Clear();
            if (ValueChanged != null)
                ValueChanged(this, EventArgs.Empty);
        }

        public void Remove(string name)
        {
            values.Remove(name);
            if (ValueChanged != null)
                ValueChanged(this, EventArgs.Empty);
        }

        public object GetVariableValue(string name)
        {
            return values[name];
        }

        public void SetVariableValue(string name, object value)
        {
            this[name] = value;
        }

        public object GetPropertyValue(object obj, string propertyName)
        {
            return Reflection.GetPropertyValue(obj, propertyName);
        }

        public void SetPropertyValue(object obj, string propertyName, object value)
        {
            // Only a public property is found by name; a missing one throws MissingMemberException
            // naming the object's type.
            System.Reflection.PropertyInfo prop = obj.GetType().GetProperty(propertyName);
            if (prop == null)
                throw new MissingMemberException(obj.GetType().FullName, propertyName);
            prop.SetValue(obj, value, null);
        }

        public object InvokeFunction(string name, object[] args)
        {
            // This always throws, so any function call in an expression whose local scope is this
            // object fails.
            throw new MissingMethodException("unknown function '" + name + "'");
        }
    }
}
