using System.Collections.Generic;

namespace Alnotor.DataCollection.DataAccess
{
    /// <summary>
    /// Общие настройки сериализации: пространства имён, в которых ищутся короткие имена типов,
    /// и читатель объектов по умолчанию.
    /// </summary>
    public static class SerializationContext
    {
        private static readonly List<string> tryOutNamespaces = new List<string>();

        /// <summary>
        /// Пространства имён, в которых ищется тип по короткому имени элемента XML.
        /// </summary>
        public static List<string> TryOutNamespaces
        {
            get { return tryOutNamespaces; }
        }

        /// <summary>
        /// Читатель, которым загружаются объекты, сохранённые отдельными файлами.
        /// </summary>
        public static Alnotor.DataCollection.Xml.XmlSerializationReader DefaultReader { get; set; }
    }
}
