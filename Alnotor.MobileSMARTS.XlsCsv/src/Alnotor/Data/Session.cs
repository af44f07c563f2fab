using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

using Alnotor.Warehouse;
using Alnotor.Data;
using Alnotor.Parsing;
using Alnotor.MobileSMARTS;
using Alnotor.Parsing.Parsers;

namespace Alnotor.Data
{
    /// <summary>
    /// Сессия. Через нее происходит доступ к данным и поддерживается
    /// состояние культуры при работе с выражениями.
    /// Сессия является хранилищем пар "имя-значение" для всех
    /// переменных, используемых скриптами.
    /// Также сессия формирует данные, выводимые в шаблонах формата.
    /// </summary>
    public class Session : ILocalScope
    {
        #region Instancing

        /// <summary>
        /// Текущая активная сессия.
        /// </summary>
        private static Session activeSession;

        private Session()
        {
        }

        /// <summary>
        /// Текущая активная сессия.
        /// </summary>
        public static Session ActiveSession
        {
            get
            {
                if( activeSession == null )
                    activeSession = new Session();

                return activeSession;
            }
        }

        #endregion

        #region ILocalScope

        /// <summary>
        /// Получить или установить значение во внутреннем хранилище.
        /// </summary>
        /// <param name="name">Название элемента хранилища.</param>
        /// <returns>Значение элемента хранилища.</returns>
        public object this[string name]
        {
            get
            {
                // Hashtable returns null for a missing key instead of throwing, so reading an
                // unknown name yields null.
                return sessionObjects[name];
            }
            set
            {
                // This compares references, not values. Assigning an equal but separately boxed
                // number or a different string instance still counts as a change and raises
                // ValueChanged.
                if( sessionObjects[name] != value )
                {
                    sessionObjects[name] = value;
                    if( ValueChanged != null )
                        ValueChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Used by SUM for the per-item "Item" variable so that iterating a collection does not
        /// fire ValueChanged once per element.
        /// </summary>
        internal void SetWithoutEvent( string name, object value )
        {
            sessionObjects[name] = value;
        }

        /// <summary>
        /// Содержит ли сессия элемент с указанным именем.
        /// </summary>
        /// <param name="name">Имя целевого элемента.</param>
        /// <returns>true, если целевой элемент существует, false в обратном случае.</returns>
        public bool Contains( string name )
        {
            return sessionObjects.ContainsKey( name );
        }

        /// <summary>
        /// Вызывается при изменении одного из элементов данных.
        /// </summary>
        public event EventHandler ValueChanged;

        /// <summary>
        /// Очистить данные сессии.
        /// </summary>
        public void ClearSession()
        {
            sessionObjects.Clear();
            // Clearing always raises ValueChanged, even when the store was already empty.
            if( ValueChanged != null )
                ValueChanged( this, EventArgs.Empty );
        }

        /// <summary>
        /// Удалить объект по указанному имени.
        /// </summary>
        /// <param name="name">Имя целевого объекта.</param>
        public void Remove( string name )
        {
            sessionObjects.Remove( name );
            // Raised even when the name was absent and nothing was removed.
            if (ValueChanged != null)
                ValueChanged(this, EventArgs.Empty);
        }

        #endregion

        private Hashtable sessionObjects = new Hashtable();

        #region FLD

        private DocumentType documentType;
        public DocumentType DocumentType
        {
            get { return documentType; }
            set { documentType = value; }
        }

        #endregion FLD

        /// <summary>
        /// Преобразовывает шаблон, который содержит буквальное значение, выражение или шаблон.
        /// 
        /// Если значение шаблона равно "{null}", то возвращает null. 
        /// Если значение шаблона равно "{empty}", то возвращает "". 
        /// 
        /// Если переданное значение является буквальным значением, то оно и возвращается.
        /// Если переданное значение является выражением, то оно вычисляется и его результат
        /// возвращается.
        /// Если переданное значение является шаблоном (начинается и заканчивается фигурными скобками), 
        /// то он может содержать фиксированные выражения или их комбинации, форматы, 
        /// фиксированные данные и т.д. В этом случае с помощью метода ProcessTemplate этот шаблон 
        /// преобразовывается в новое строковое значение.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public object FindTemplateValue(string name)
        {
            return FindTemplateValue(name, false);
        }

        /// <summary>
        /// Преобразовывает шаблон, который содержит буквальное значение, выражение или шаблон.
        /// 
        /// Если значение шаблона равно "{null}", то возвращает null. 
        /// Если значение шаблона равно "{empty}", то возвращает "". 
        /// 
        /// Если переданное значение является буквальным значением, то оно и возвращается.
        /// Если переданное значение является выражением, то оно вычисляется и его результат
        /// возвращается.
        /// Если переданное значение является шаблоном (начинается и заканчивается фигурными скобками), 
        /// то он может содержать фиксированные выражения или их комбинации, форматы, 
        /// фиксированные данные и т.д. В этом случае с помощью метода ProcessTemplate этот шаблон 
        /// преобразовывается в новое строковое значение.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="expressionGuaranteed"></param>
        /// <returns></returns>
        public object FindTemplateValue(string name, bool expressionGuaranteed)
        {
            try
            {
                // Null and empty input both yield null rather than an error.
                if (string.IsNullOrEmpty(name))
                    return null;

                // Scans to the first non-whitespace character. Unless it is '{', the input is
                // returned as a literal unchanged, so " abc" comes back with its leading space. A
                // string made only of whitespace finishes the loop and falls through to the
                // expression parser.
                if (!expressionGuaranteed)
                {
                    for (int i = 0; i < name.Length; i++)
                    {
                        if (!char.IsWhiteSpace(name[i]))
                        {
                            if (name[i] == '{')
                                break;
                            else
                                return name;
                        }
                    }
                }

                // These markers are matched only exactly. " {null}" with leading whitespace passes
                // the literal scan and reaches the template parser instead.
                if (name == "{null}")
                    return null;
                else if (name == "{empty}")
                    return "";

                CodeItem body;
                // The check uses the raw first and last characters, so leading or trailing
                // whitespace sends the input to the expression parser rather than the template
                // parser.
                if (name[0] == '{' && name[name.Length - 1] == '}')
                {
                    Code code = TemplatesParser.Parse(name);
                    // Only the first top-level "expr" of the template is evaluated. Literal text
                    // and format parts around it are not included in the result.
                    body = code.Body.FindFirstShallow("expr");
                }
                else
                {
                    Code code = ExpressionsParser.Parse(name);
                    body = code.Body;
                }

                CompiledExpression expression = CompiledExpression.Compile(body);
                return expression.Evaluate(this);
            }
            catch (Exception ex)
            {
                // Any parse or evaluation failure is logged and turned into null, so callers
                // cannot tell a failure from a genuine null value.
                Log.Write("ActionSession.FindTemplateValue(" + name + "):", ex);

                return null;
            }
        }

        /// <summary>
        /// Установить значение по шаблону. Очень ограниченный функционал, на данный момент
        /// допустима установка одного значения по шаблону.
        /// </summary>
        /// <param name="name">Путь.</param>
        /// <param name="value">Значение.</param>
        public void SetTemplateValue(string name, object value)
        {
            try
            {
                if (name == null || name.Length == 0)
                    throw new ArgumentException(LR.Get("Путь не может быть пустым или null."));

                if (name == "{null}")
                    throw new ArgumentException(LR.Get("Значение {null} не может быть изменено."));

                // Strips one pair of outer braces, so "{Doc.Name}" is assigned as "Doc.Name =
                // __value__".
                if (name[0] == '{' && name[name.Length - 1] == '}')
                    name = name.Substring(1, name.Length - 2);

                // The value is passed to the assignment expression through the "__value__" session
                // variable, which stays in the store after the call. It is written directly to the
                // Hashtable, so no ValueChanged event is raised for it.
                this.sessionObjects["__value__"] = value;

                CompiledExpression expression = CompiledExpression.Compile(
                    name + " = __value__");

                expression.Evaluate(this);
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("ActionSession.SetTemplateValue({0}, {1}):", name, value), ex);
                // Unlike FindTemplateValue, failures are logged and then rethrown to the caller.
                throw;
            }
        }

        /// <summary>
        /// Передать в сессию шаблон форматирования. Сессия, на основании
        /// внутреннего состояния, заполняет шаблон и возвращает его для использования
        /// и вывода спользователю.
        /// </summary>
        /// <param name="template">Шаблон.</param>
        /// <returns>Сформированное содержимое. В большинстве случаев является строкой.</returns>
        public object ProcessTemplate(string template)
        {
            try
            {
                if (string.IsNullOrEmpty(template))
                    return "";

                // Both markers render as an empty string here, whereas FindTemplateValue maps
                // "{null}" to null.
                if (template == "{null}")
                    return "";
                if (template == "{empty}")
                    return "";

                // Text with no braces at all is returned as is, without parsing.
                if (template.IndexOfAny(new char[] { '{', '}' }) == -1)
                    return template;

                Code code = TemplatesParser.Parse(template);
                return ParseCodeItem(code.Body);
            }
            catch (Exception ex)
            {
                Log.Write("ActionSession.ProcessTemplate(" + template + "):", ex);
                // On failure the caller receives this error text in place of the result, not an
                // exception.
                return "Ошибка обработки шаблона";
            }
        }

        /// <summary>
        /// Walks the template tree recursively: composite nodes are concatenated, "fv" nodes are
        /// evaluated and formatted, and leaves are emitted as literal text.
        /// </summary>
        private object ParseCodeItem(CodeItem codeItem)
        {
            try
            {
                // The "&&" binds tighter than "||", so a "format" node counts as composite only
                // when it has more than one child.
                if (codeItem.GrammarItem.ReferenceName == "template" ||
                    codeItem.GrammarItem.ReferenceName == "format" && codeItem.ChildItems.Count > 1 ||
                    codeItem.GrammarItem.ReferenceName == "format_template")
                {
                    if (codeItem.ChildItems.Count == 1)
                    {
                        return ParseCodeItem(codeItem.ChildItems[0]);
                    }
                    else
                    {
						StringBuilder sb = new StringBuilder();
                        foreach (CodeItem item in codeItem.ChildItems)
                        {
                            sb.Append(ParseCodeItem(item));
                        }
                        return sb.ToString();
                    }
                }
                else if (codeItem.GrammarItem.ReferenceName == "fv")
                {
                    CodeItem expression = codeItem.FindFirstShallow("expr");
                    CodeItem formatTemplate = codeItem.FindFirstShallow("format");

                    CompiledExpression expr = CompiledExpression.Compile(expression);
                    // Evaluation uses the shared static math implementation for arithmetic.
                    object result = expr.Evaluate(this, CompiledExpression.DefaultGlobalScope, math);

                    if (formatTemplate == null)
                        return result;

                    // Null and empty-string results skip formatting, so the format is never
                    // applied to a missing value.
                    if (result == null)
                        return result;

                    if (result is string && (result as string) == "")
                        return "";

                    object templateFormat = ParseCodeItem(formatTemplate);
                    if (templateFormat is string)
                    {
                        string format = templateFormat as string;
                        return Formatter.Format(format, result);
                    }
                    // If the format part does not evaluate to a string, the unformatted value is
                    // returned.
                    return result;
                }
                else
                {
                    if (codeItem.ChildItems.Count == 1)
                    {
                        return ParseCodeItem(codeItem.ChildItems[0]);
                    }
                    else
                    {
                        // Literal text unescapes doubled braces, so "{{x}}" is output as "{x}".
                        string code = codeItem.GetCode();
                        if (code.IndexOf("{{") != -1)
                        {
                            code = code.Replace("{{", "{");
                        }
                        if (code.IndexOf("}}") != -1)
                        {
                            code = code.Replace("}}", "}");
                        }

                        return code;
                    }
                }
            }
            catch (Exception)
            {
                // A failure here is replaced by the error text inside the surrounding output
                // rather than aborting the whole template.
                return "Ошибка обработки шаблона";
            }
        }

        #region Math

        private static IMath math = new Alnotor.MobileSMARTS.Math();

        #endregion Math


        #region Methods called via InvokeFunction

        /// <summary>
        /// Evaluates itemExpr once per element, with each element exposed as "Item". The result is
        /// null for an empty collection. Afterwards "Item" keeps the last element.
        /// </summary>
        public object SUM(IEnumerable collection, string itemExpr)
        {
            object accum = null;
            foreach (object item in collection)
            {
                // This goes through the static ActiveSession rather than this instance. Because
                // the constructor is private, both are the same object in practice.
                ActiveSession.SetWithoutEvent("Item", item);
                object itemValue = ActiveSession.ProcessTemplate(itemExpr);
                accum = math.Add(accum, itemValue);
            }
            return accum;
        }

        public object IF(bool condition, object o1, object o2)
        {
            if( !condition )
                return o2;
            return o1;
        }

        #endregion Methods called via InvokeFunction

        #region Variables and properties

        public object GetVariableValue(string name)
        {
            return sessionObjects[name];
        }

        public void SetVariableValue(string name, object value)
        {
            string strName = name;
            // Braces anywhere in the name are removed, so "{Qty}" is stored as "Qty".
            if (strName.IndexOfAny(new char[] { '{', '}' }) != -1)
                name = name.Replace("{", "").Replace("}", "");

            this[name] = value;
        }

        public object GetPropertyValue(object obj, string propertyName)
        {
            if (obj == null)
                return null;

            string strPropertyName = propertyName;
            if (strPropertyName.IndexOfAny(new char[] { '{', '}' }) != -1)
                propertyName = propertyName.Replace("{", "").Replace("}", "");

            try
            {
                // IExpandable objects are read by field name and all other objects by reflection.
                return obj is IExpandable ? (obj as IExpandable).GetField(propertyName) : Reflection.GetPropertyValue(obj, propertyName);
            }
            catch
            {
                // When the property lookup fails, types marked with
                // IgnoreMissingMemberExceptionsAttribute yield null; for any other type the
                // original exception is rethrown.
                object[] attrs = obj.GetType().GetCustomAttributes(typeof(IgnoreMissingMemberExceptionsAttribute), true);
                if (attrs != null && attrs.Length > 0)
                    return null;
                throw;
            }
        }

        public void SetPropertyValue(object obj, string propertyName, object value)
        {
            string strPropertyName = propertyName;
            if (strPropertyName.IndexOfAny(new char[] { '{', '}' }) != -1)
                propertyName = propertyName.Replace("{", "").Replace("}", "");

            if (obj is Expandable)
            {
                (obj as Expandable).SetField(propertyName, value);
            }
            else if (obj is IExpandable)
            {
                (obj as IExpandable).SetField(propertyName, value);
            }
            else if (obj is DocumentItemCollection)
            {
                // For a column defined in the document type, the value is converted to that
                // column's declared type before it is stored.
                if (documentType != null && documentType.Columns.Contains(propertyName))
                {
                    Type type = FieldInfo.GetTypeFromTypeCode(documentType.Columns[propertyName].FieldType);
                    (obj as DocumentItemCollection).SetFieldValue(propertyName, Alnotor.DataCollection.Convertion.Convert(value, type)); 
                }
                else
                {
                    // Otherwise the name must be a public property of DocumentItem, and the value
                    // is stored without conversion.
                    if (typeof(DocumentItem).GetProperty(propertyName) == null)
                        throw new MissingFieldException(string.Format(LR.Get("При записи значения по пути '{0}' поле '{1}' не найдено."), "",
                            obj.GetType().FullName + "." + propertyName));
                    (obj as DocumentItemCollection).SetFieldValue(propertyName, value);
                }
            }
            else
            {                
                // Non-public properties are found, but they are assigned only if they have a
                // public setter. A missing property or a read-only one is silently ignored.
                System.Reflection.PropertyInfo prop = obj.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

                if (prop != null && prop.CanWrite)
                {
                    if (prop.GetSetMethod(false) != null)
                        prop.SetValue(obj, Alnotor.DataCollection.Convertion.Convert(value, prop.PropertyType), null);
                }
            }
        }

        #endregion Variables and properties


        /// <summary>
        /// Вызвать функцию, используя указанные аргументы.
        /// </summary>
        /// <param name="name">Имя функции, которую нужно вызвать.</param>
        /// <param name="args">Аргументы вызова функции.</param>
        /// <returns>Возвращенное по итогам выполнения функции значение.</returns>
        public object InvokeFunction(string name, object[] args)
        {
            // Resolves any public method of this class by exact name, such as SUM or IF, and lets
            // Invoke match the arguments to it. An overloaded name makes GetMethod throw an
            // AmbiguousMatchException, and "FindTemplateValue" is such a name.
            System.Reflection.MethodInfo method = this.GetType().GetMethod(name);
            if (method == null)
                throw new MissingMethodException("unknown function '" + name + "'");

            return method.Invoke(this, args);
        }
    }
}
