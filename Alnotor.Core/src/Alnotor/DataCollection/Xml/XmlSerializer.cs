/*
 * Writes model object graphs to XML and reads them back by reflection. WriteValue recurses from
 * the root. Simple values become element text, lists become child elements named after their
 * items' types, and other objects become one child element per serializable property. A type
 * attribute marks a value whose runtime type differs from the declared one. SerializeWithIndex
 * passes a dictionary and the file stream down the recursion, so each composite object's byte
 * offset is recorded. Reading goes the other way: ElementType and ItemElementType pick each
 * element's type through the shared TypeProvider, and ReadValue builds or fills the objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;

namespace Alnotor.DataCollection.Xml
{
    /// <summary>
    /// XML-сериализатор объектов модели. Корневой элемент и элементы коллекций называются
    /// именем типа объекта (например, &lt;Document&gt;), свойства пишутся вложенными элементами
    /// с именем свойства, у значения другого типа, чем у свойства, есть атрибут type.
    /// Сериализуются открытые свойства с открытым сеттером и коллекции только для чтения;
    /// свойства с XmlIgnore пропускаются.
    /// </summary>
    public class XmlSerializer
    {
        /// <summary>
        /// This is the reserved attribute that carries a TypeProvider name. ReadValue skips it when
        /// it maps attributes to properties.
        /// </summary>
        private const string TypeAttribute = "type";
        /// <summary>
        /// The same provider names types when writing and resolves them when reading. A name from
        /// GetName has to resolve back through Resolve for the XML to read back.
        /// </summary>
        private readonly TypeProvider typeProvider = new TypeProvider();

        public TypeProvider TypeProvider
        {
            get { return typeProvider; }
        }

        /// <summary>
        /// Сериализовать объект в строку XML.
        /// </summary>
        public string Serialize(object obj)
        {
            if (obj == null)
                throw new ArgumentNullException("obj");
            // The StringWriter subclass reports UTF-8, so the XML declaration says utf-8 and not
            // the utf-16 of a plain StringWriter.
            using (var sw = new Utf8StringWriter())
            {
                using (XmlWriter writer = XmlWriter.Create(sw, WriterSettings(true)))
                {
                    // No index and no stream are passed, so offsets are recorded only when writing
                    // a file.
                    WriteRoot(writer, obj, null, null);
                }
                // The text is read after the XmlWriter is disposed, which flushes its buffered
                // output into sw.
                return sw.ToString();
            }
        }

        /// <summary>
        /// Сериализовать объект в файл (без отступов) и вернуть для каждого записанного составного
        /// объекта смещение (в байтах) начала его элемента в файле.
        /// </summary>
        public IDictionary<object, uint> SerializeWithIndex(object obj, string fileName)
        {
            if (obj == null)
                throw new ArgumentNullException("obj");
            // Keys are compared by reference. Two equal but distinct objects each get their own
            // offset, and an overridden Equals cannot merge them.
            var index = new Dictionary<object, uint>(new ReferenceComparer());
            using (var stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            using (XmlWriter writer = XmlWriter.Create(stream, WriterSettings(false)))
            {
                // Offsets are read from stream.Position, so this must be the same stream the
                // writer writes to.
                WriteRoot(writer, obj, index, stream);
            }
            return index;
        }

        /// <summary>
        /// Восстановить объект из строки XML.
        /// </summary>
        public object Deserialize(string xml)
        {
            // Null or empty input yields null and not an error.
            if (string.IsNullOrEmpty(xml))
                return null;
            var doc = new XmlDocument();
            // With no resolver, external resources that the document refers to are not loaded.
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            XmlElement root = doc.DocumentElement;
            // The root has no declared type. Its type comes from a type attribute or from
            // resolving the element name, which the writers set to GetName of the root's type.
            Type type = ElementType(root, null);
            if (type == null)
                throw new SerializationException(string.Format("Неизвестный тип '{0}'.", root.LocalName));
            return ReadValue(root, type, null);
        }

        #region Запись

        /// <summary>
        /// Indentation is used only by Serialize, and the indexed file is written flat. The
        /// encoding writes no byte-order mark, so no extra bytes come before the declaration in the
        /// indexed file.
        /// </summary>
        private static XmlWriterSettings WriterSettings(bool indent)
        {
            // Without indentation an index offset points exactly at the '<' of its element.
            return new XmlWriterSettings { Indent = indent, Encoding = new UTF8Encoding(false) };
        }

        private void WriteRoot(XmlWriter writer, object obj, IDictionary<object, uint> index, Stream stream)
        {
            writer.WriteStartDocument();
            // The root is named after its own type and declared as that type, so it never gets a
            // type attribute.
            WriteValue(writer, typeProvider.GetName(obj.GetType()), obj, obj.GetType(), index, stream);
            writer.WriteEndDocument();
        }

        private void WriteValue(XmlWriter writer, string name, object value, Type declared, IDictionary<object, uint> index, Stream stream)
        {
            Type type = value.GetType();
            // Only composite values are indexed, and only the first time they are met. An object
            // reached again through another property is written again, but it keeps the offset of
            // its first element.
            if (index != null && !IsSimple(type) && !index.ContainsKey(value))
            {
                // The writer holds back the '>' of an open start tag until the next content.
                if (writer.WriteState == WriteState.Element)
                    writer.WriteString(string.Empty);
                // Flush pushes the writer's buffer into the stream, so Position equals the bytes
                // written so far, which is where the next '<' goes.
                writer.Flush();
                index.Add(value, (uint)stream.Position);
            }
            writer.WriteStartElement(name);
            // The attribute is written only when the runtime type differs from the declared one,
            // and T counts as matching a declared T?. For example, an int in an object property
            // gets type, but an int in an int? property does not.
            if (declared != type && Nullable.GetUnderlyingType(declared) != type)
                writer.WriteAttributeString(TypeAttribute, typeProvider.GetName(type));

            if (IsSimple(type))
            {
                writer.WriteString(SimpleToString(value));
            }
            else if (value is IList && !(value is Array && type.GetElementType() == typeof(byte)))
            {
                // Each item is named after its own type and declared as that type, so list items
                // never carry a type attribute.
                foreach (object item in (IList)value)
                {
                    // Null items are dropped, so a list read back is shorter than one written with
                    // nulls.
                    if (item == null)
                        continue;
                    WriteValue(writer, typeProvider.GetName(item.GetType()), item, item.GetType(), index, stream);
                }
            }
            else
            {
                foreach (PropertyInfo prop in SerializableProperties(type))
                {
                    object propValue = prop.GetValue(value, null);
                    // Null properties are left out entirely. On reading, such a property keeps
                    // whatever the constructor gave it.
                    if (propValue == null)
                        continue;
                    WriteValue(writer, prop.Name, propValue, prop.PropertyType, index, stream);
                }
            }
            writer.WriteEndElement();
        }

        private static IEnumerable<PropertyInfo> SerializableProperties(Type type)
        {
            foreach (PropertyInfo prop in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                // Indexers and properties without a public getter are skipped.
                if (prop.GetIndexParameters().Length > 0 || prop.GetGetMethod() == null)
                    continue;
                if (prop.IsDefined(typeof(System.Xml.Serialization.XmlIgnoreAttribute), true))
                    continue;
                // A property with no public setter is kept only when it is a collection, which
                // ReadValue fills in place through the getter.
                if (prop.GetSetMethod() != null || IsCollection(prop.PropertyType))
                    yield return prop;
            }
        }

        #endregion

        #region Чтение

        /// <summary>
        /// The type is decided in this order: a type attribute, which must resolve or an exception
        /// is thrown; then text for a leaf element under an object declaration; then the element
        /// name for open declared types; and otherwise the declared type.
        /// </summary>
        private Type ElementType(XmlElement element, Type declared)
        {
            string typeName = element.GetAttribute(TypeAttribute);
            if (!string.IsNullOrEmpty(typeName))
            {
                Type t = typeProvider.Resolve(typeName);
                if (t == null)
                    throw new SerializationException(string.Format("Неизвестный тип '{0}'.", typeName));
                return t;
            }
            if (declared == typeof(object) && !HasElements(element))
                return typeof(string);
            // For object, interfaces and abstract types, the element name is tried as a type name.
            // When the provider does not know the name, the declared type is kept.
            if (declared == null || declared == typeof(object) || declared.IsInterface || declared.IsAbstract)
                return typeProvider.Resolve(element.LocalName) ?? declared;
            return declared;
        }

        private object ReadValue(XmlElement element, Type type, object existing)
        {
            // Nullable types are read as their underlying type, and blank text gives the default
            // value through SimpleFromString.
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (IsSimple(target))
                return SimpleFromString(element.InnerText, target);

            // An existing list, meaning a read-only collection property, is filled in place.
            // Otherwise arrays go through ReadArray, because their size is fixed, and other lists
            // are created fresh.
            if (IsCollection(target))
            {
                IList list = existing as IList;
                if (list == null)
                {
                    if (target.IsArray)
                        return ReadArray(element, target.GetElementType());
                    list = (IList)CreateInstance(target);
                }
                Type itemType = ItemType(target);
                foreach (XmlNode node in element.ChildNodes)
                {
                    XmlElement child = node as XmlElement;
                    if (child == null)
                        continue;
                    // Every child element becomes one item, and text and comment nodes are
                    // skipped.
                    list.Add(ReadValue(child, ItemElementType(child, itemType), null));
                }
                return list;
            }

            // CreateInstance passes nonPublic true, so types that have only a private
            // parameterless constructor can still be built.
            object obj = existing ?? CreateInstance(target);
            foreach (XmlAttribute attr in element.Attributes)
            {
                // The writer never produces attributes, but hand-written XML may carry simple
                // properties as attributes. Namespace declarations and the type attribute are
                // skipped.
                if (attr.Name == TypeAttribute || attr.Name.StartsWith("xmlns"))
                    continue;
                PropertyInfo prop = target.GetProperty(attr.LocalName, BindingFlags.Instance | BindingFlags.Public);
                // Attributes whose property is missing, read-only or not simple are ignored.
                if (prop != null && prop.GetSetMethod() != null && IsSimple(Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType))
                    prop.SetValue(obj, SimpleFromString(attr.Value, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType), null);
            }
            foreach (XmlNode node in element.ChildNodes)
            {
                XmlElement child = node as XmlElement;
                if (child == null)
                    continue;
                PropertyInfo prop = target.GetProperty(child.LocalName, BindingFlags.Instance | BindingFlags.Public);
                if (prop == null || prop.GetIndexParameters().Length > 0)
                {
                    // Поля, которых нет среди свойств расширяемого объекта, становятся его полями.
                    var expandable = obj as Alnotor.Warehouse.IExpandable;
                    // Only leaf elements become fields, with their text as the value. Unknown
                    // elements that have children, and unknown elements on objects that are not
                    // expandable, are ignored.
                    if (expandable != null && !HasElements(child))
                        expandable.SetField(child.LocalName, child.InnerText);
                    continue;
                }
                Type propType = ElementType(child, prop.PropertyType);
                // A settable property is replaced with the new value, and a read-only collection
                // is filled in place. Other read-only properties are ignored.
                if (prop.GetSetMethod() != null)
                    prop.SetValue(obj, ReadValue(child, propType, null), null);
                else if (IsCollection(prop.PropertyType))
                    ReadValue(child, propType, prop.GetValue(obj, null));
            }
            return obj;
        }

        /// <summary>
        /// A type attribute wins here. After that, the element name is used when it resolves to a
        /// type assignable to itemType. For example, &lt;Circle&gt; in a list of Shape becomes
        /// Circle if the provider knows Circle and it derives from Shape. An unknown name falls
        /// back to itemType, and when itemType is object it throws.
        /// </summary>
        private Type ItemElementType(XmlElement child, Type itemType)
        {
            string typeName = child.GetAttribute(TypeAttribute);
            if (!string.IsNullOrEmpty(typeName))
                return ElementType(child, itemType);
            Type byName = typeProvider.Resolve(child.LocalName);
            if (byName != null && (itemType == null || itemType.IsAssignableFrom(byName)))
                return byName;
            if (itemType == null || itemType == typeof(object))
                throw new SerializationException(string.Format("Неизвестный тип '{0}'.", child.LocalName));
            return itemType;
        }

        private Array ReadArray(XmlElement element, Type itemType)
        {
            // Items are collected first because the count is not known in advance. ToArray then
            // builds an array typed by itemType.
            var items = new ArrayList();
            foreach (XmlNode node in element.ChildNodes)
            {
                XmlElement child = node as XmlElement;
                if (child != null)
                    items.Add(ReadValue(child, ItemElementType(child, itemType), null));
            }
            return items.ToArray(itemType);
        }

        private static bool HasElements(XmlElement element)
        {
            foreach (XmlNode node in element.ChildNodes)
            {
                if (node is XmlElement)
                    return true;
            }
            return false;
        }

        private static object CreateInstance(Type type)
        {
            return Activator.CreateInstance(type, true);
        }

        /// <summary>
        /// This walks up the base types to a one-argument generic that implements IList&lt;T&gt;.
        /// For a class Lines : List&lt;Line&gt;, the walk reaches List&lt;Line&gt; and returns
        /// Line. Non-generic lists give object.
        /// </summary>
        private static Type ItemType(Type collectionType)
        {
            if (collectionType.IsArray)
                return collectionType.GetElementType();
            for (Type t = collectionType; t != null; t = t.BaseType)
            {
                if (t.IsGenericType && t.GetGenericArguments().Length == 1)
                {
                    foreach (Type i in t.GetInterfaces())
                    {
                        if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IList<>))
                            return i.GetGenericArguments()[0];
                    }
                }
            }
            return typeof(object);
        }

        #endregion

        #region Простые значения

        /// <summary>
        /// byte[] is an IList, but it is written as one Base64 value and not as items.
        /// </summary>
        private static bool IsCollection(Type type)
        {
            return typeof(IList).IsAssignableFrom(type) && type != typeof(byte[]);
        }

        private static bool IsSimple(Type type)
        {
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                || type == typeof(DateTime) || type == typeof(Guid) || type == typeof(TimeSpan)
                || type == typeof(Version) || type == typeof(byte[]);
        }

        private static string SimpleToString(object value)
        {
            // Formats are chosen to round-trip through InvariantFromString: ISO dates with their
            // kind, lowercase booleans, the constant "c" TimeSpan format, Base64 for bytes, and
            // invariant culture for everything else.
            if (value is DateTime)
                return XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.RoundtripKind);
            if (value is bool)
                return XmlConvert.ToString((bool)value);
            if (value is TimeSpan)
                return ((TimeSpan)value).ToString("c", CultureInfo.InvariantCulture);
            if (value is byte[])
                return System.Convert.ToBase64String((byte[])value);
            return System.Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static object SimpleFromString(string text, Type type)
        {
            // String text is kept exactly, whitespace included. Other types are trimmed, and empty
            // text gives the default value or null.
            if (type == typeof(string))
                return text;
            text = text.Trim();
            if (text.Length == 0)
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            // Only a FormatException falls back to Convertion. For example, "1 234" as an int
            // fails the invariant parse, and Convertion removes the space and returns 1234.
            try
            {
                return InvariantFromString(text, type);
            }
            catch (FormatException)
            {
                // Файлы, написанные вручную, могут держать даты и числа в местном формате.
                return Convertion.Convert(text, type);
            }
        }

        private static object InvariantFromString(string text, Type type)
        {
            if (type == typeof(DateTime))
                return XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.RoundtripKind);
            // The text is lower-cased because XmlConvert.ToBoolean accepts only lowercase "true"
            // and "false" besides "1" and "0".
            if (type == typeof(bool))
                return XmlConvert.ToBoolean(text.ToLowerInvariant());
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            if (type == typeof(Guid))
                return new Guid(text);
            if (type == typeof(TimeSpan))
                return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(Version))
                return new Version(text);
            if (type == typeof(byte[]))
                return System.Convert.FromBase64String(text);
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        #endregion

        /// <summary>
        /// Formats with the invariant culture and reports UTF-8 without a BOM, which the XML
        /// declaration then names.
        /// </summary>
        private sealed class Utf8StringWriter : StringWriter
        {
            public Utf8StringWriter() : base(CultureInfo.InvariantCulture) { }

            public override Encoding Encoding
            {
                get { return new UTF8Encoding(false); }
            }
        }

        /// <summary>
        /// RuntimeHelpers.GetHashCode ignores any overridden GetHashCode, which matches the
        /// ReferenceEquals comparison.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            bool IEqualityComparer<object>.Equals(object x, object y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(object obj)
            {
                return RuntimeHelpers.GetHashCode(obj);
            }
        }
    }
}
