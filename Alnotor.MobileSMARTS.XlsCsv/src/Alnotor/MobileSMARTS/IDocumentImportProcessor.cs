using Alnotor.Warehouse;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Интерфейс для обработки докуменов при импорте
    /// </summary>
    public interface IDocumentImportProcessor
    {
        /// <summary>
        /// Должны ли ты обрабатывать импорт всего документа целиком
        /// </summary>
        bool IsImportFullDocument { get; }
    
        /// <summary>
        /// Обработка импорта всего документа
        /// </summary>
        /// <param name="docType">Тип документа</param>
        /// <param name="filename">Имя файла</param>
        /// <param name="uploadConvertFolder">Папка для загрузки данных на устройств</param>
        /// <param name="uploadTemplatesFolder">Папка с шаблонами</param>
        /// <returns>Результирующий документ</returns>
        Document ImportDocFull(DocumentType docType, string filename, string uploadConvertFolder, string uploadTemplatesFolder);

        /// <summary>
        /// Действие перед загрузкой документа 
        /// </summary>
        /// <param name="provider">Слой доступа к данным накладных</param>
        /// <param name="docType">Тип документа</param>
        /// <returns>Продолжать ли импорт</returns>
        bool OnPreImport(IStorageAccessProvider provider, DocumentType docType);

        /// <summary>
        /// Действие после загрузки документа 
        /// </summary>
        /// <param name="docType">Тип документа</param>
        /// <param name="doc">Сам документ</param>
        void OnPostImport(DocumentType docType, Document doc);

        /// <summary>
        /// Действия перед загрузкой строки таблицы документа 
        /// </summary>
        /// <param name="doc">Строка, документ</param>
        /// <returns>Документ</returns>
        DocumentItem OnPreDocItem(Document doc);

        /// <summary>
        /// Действия после загрузкой строки таблицы документа 
        /// </summary>
        /// <param name="docType">Тип документа</param>
        /// <param name="item">Строки документов</param>
        /// <returns>Добавляить ли в документ</returns>
        bool OnPostDocItem(DocumentType docType, DocumentItem item);

        /// <summary>
        /// Действия перед загрузкой строки таблицы докуменов при импорте
        /// </summary>
        /// <param name="doc">Документы</param>
        /// <param name="tableInfo">Строки документов</param>
        /// <returns></returns>
        Row OnPreDocTableRow(Document doc, DocumentTableInfo tableInfo);
        
        /// <summary>
        /// Действия после загрузкой строки таблицы докуменов
        /// </summary>
        /// <param name="docType">Тип документа</param>
        /// <param name="tableInfo">Таблица в документе</param>
        /// <param name="row">Строки документов</param>
        /// <returns>Добавляить ли в документ</returns>
        bool OnPostDocTableRow(DocumentType docType, DocumentTableInfo tableInfo, Row row);
    }
}
