using Alnotor.Warehouse;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Интерфейс для работы с документами, представляющими собой XLS файлы
    /// </summary>
    public interface IXlsDocumentConverter
    {
        /// <summary>
        /// Хранилище приложения
        /// </summary>
        StorageConnector Connector { set; }
        /// <summary>
        /// Конвертация документа из XLS
        /// </summary>
        /// <param name="downloadConvertFolder">Папка конвертирования для закачки</param>
        /// <param name="downloadTemplatesFolder">Папка с шаблонами</param>
        /// <param name="doc">Документ</param>
        void ConvertDocument(string downloadConvertFolder, string downloadTemplatesFolder, Document doc);
    }
}
