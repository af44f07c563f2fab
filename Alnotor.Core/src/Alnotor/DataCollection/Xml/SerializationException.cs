using System;

namespace Alnotor.DataCollection.Xml
{
    /// <summary>
    /// Ошибка разбора XML сериализатором.
    /// </summary>
    public class SerializationException : Exception
    {
        public SerializationException(string message) : base(message) { }
    }
}
