using System.IO;

namespace Alnotor.DataCollection.Xml
{
    /// <summary>
    /// Читает объекты, сохранённые сериализатором в файлы одной папки.
    /// </summary>
    public class XmlSerializationReader
    {
        private readonly XmlSerializer serializer = new XmlSerializer();

        public XmlSerializationReader(string folder)
        {
            Folder = folder;
        }

        /// <summary>
        /// Папка, относительно которой ищутся файлы.
        /// </summary>
        public string Folder { get; private set; }

        /// <summary>
        /// Прочитать объект из файла (имя относительно Folder или полный путь); null, если файла нет.
        /// </summary>
        public object Read(string fileName)
        {
            string path = Path.Combine(Folder ?? "", fileName);
            if (!File.Exists(path))
                return null;
            return serializer.Deserialize(File.ReadAllText(path));
        }
    }
}
