namespace Alnotor.DataCollection.Xml
{
    /// <summary>
    /// Читатель объектов, сохранённых сериализатором в файлы одной папки.
    /// </summary>
    public class XmlSerializationReader
    {
        public XmlSerializationReader(string folder)
        {
            Folder = folder;
        }

        /// <summary>
        /// Папка, относительно которой ищутся файлы.
        /// </summary>
        public string Folder { get; private set; }
    }
}
