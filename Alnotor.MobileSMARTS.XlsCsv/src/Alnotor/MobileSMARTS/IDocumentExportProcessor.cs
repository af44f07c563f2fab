using Alnotor.Warehouse;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Интерфейс обработки документов перед экспортом
    /// </summary>
    public interface IDocumentExportProcessor
    {
        /// <summary>
        /// Должны ли ты обрабатывать экспорт всего документа целиком
        /// </summary>
        bool IsExportFullDocument { get; }
    
        /// <summary>
        /// Обработка экспорта всего документа
        /// </summary>
        /// <param name="docType">Тип документа</param>
        /// <param name="doc">Сам документ</param>
        /// <param name="downloadConvertFolder">Папка экспорта</param>
        /// <param name="downloadTemplatesFolder">Папка шаблонов</param>
        /// <returns></returns>
        bool ExportDocFull(DocumentType docType, Document doc, string downloadConvertFolder, string downloadTemplatesFolder);
        /// <summary>
        /// Действие перед экспортом документа
        /// </summary>
        /// <param name="accessProvider">Слой доступа к данным накладных</param>
        /// <param name="docType">Тип документа</param>
        /// <param name="doc">Сам документ</param>
        /// <returns>Продолжать ли экспорт?</returns>
        bool OnPreExport(IStorageAccessProvider accessProvider, DocumentType docType, Document doc);

        /// <summary>
        /// Действие после экспорта документа
        /// </summary>
        /// <param name="docType">Тип документа</param>
        /// <param name="doc">Сам документ</param>
        void OnPostExport(DocumentType docType, Document doc);

        /// <summary>
        /// Действия перед экспортом строки табличной части документа
        /// </summary>
        /// <param name="docType">Тип документа</param>
        /// <param name="item">Какая-то строчка поехала</param>
        /// <returns></returns>
        bool OnPreDocItem(DocumentType docType, DocumentItem item);

        /// <summary>
        /// Действия после экспорта строки табличной части документа
        /// </summary>
        /// <param name="docType">Тип документа</param>
        /// <param name="item">Сама строка</param>
        void OnPostDocItem(DocumentType docType, DocumentItem item);

        /// <summary>
        /// Действия перед экспортом строки табличной части документа
        /// </summary>
        /// <param name="table">Таблица</param>
        /// <param name="row">Строка</param>
        /// <returns></returns>
        bool OnPreDocTableRow(DocumentTableInfo table, Row row);

        /// <summary>
        /// Действия после экспорта строки табличной части документа
        /// </summary>
        /// <param name="table">Таблица</param>
        /// <param name="row">Строка</param>
        void OnPostDocTableRow(DocumentTableInfo table, Row row);
    }
}
