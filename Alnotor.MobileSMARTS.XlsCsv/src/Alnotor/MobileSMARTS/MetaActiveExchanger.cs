using System;
using System.IO;
using Alnotor.Warehouse;

namespace Alnotor.MobileSMARTS
{
    #region exchanger's interface

    /// <summary>
    /// Тип, которым обработчик может обмениваться с продуктом
    /// </summary>
    [Flags]
    public enum ExchangeDirection
    {
        /// <summary>
        /// Flag values, so Both equals 3 and a direction can be tested with HasFlag or a bitwise
        /// AND.
        /// </summary>
        From = 0x01,
        To = 0x02,
        Both = From | To
    }

    /// <summary>
    /// Формат файла обмена
    /// </summary>
    public enum ExchangeFormat
    {
        /// <summary>
        /// Бинарный формат
        /// </summary>
        Xls = 0,
        /// <summary>
        /// Текстовый формат с данными, разделенными табуляцией
        /// </summary>
        Csv = 1,
        /// <summary>
        /// Текстовый формат с данными, разделенными запятой
        /// с обрамлением полей в двойные кавычки
        /// </summary>
        CsvComma = 2,
        /// <summary>
        /// XML-формат
        /// </summary>
        Xml = 3,
        /// <summary>
        /// XLSX - Бинарный формат
        /// </summary>
        Xlsx = 4
    }

    /// <summary>
    /// Базовый интерфейс для классов, управляющих выгрузкой и загрузкой данных в Рабочее место.
    /// Выполняет предварительное копирование получаемых файлов в локальный кэш для
    /// дальнейшей автоматизированной обработки, а также непосредственную выгрузку
    /// файлов в папку обмена Рабочего места.
    /// </summary>
    public interface IDataConverter
    {
        /// <summary>
        /// Получить список имен файлов документов, помещенных в буфер получения данных
        /// </summary>
        /// <returns></returns>
        string[] GetDocumentFilenames();
        /// <summary>
        /// Получить имя файла для помещения в него ячеек
        /// </summary>
        /// <returns></returns>
        string GetCellsFileName(string folder);
        /// <summary>
        /// Получить имя файла таблицы для закачки
        /// </summary>
        /// <param name="tableName">Системное имя таблицы</param>
        /// <returns></returns>
        string GetTableFilename(string tableName);
        /// <summary>
        /// Получить имя файла для помещения в него палет
        /// </summary>
        /// <returns></returns>
        string GetPalletsFileName();
        /// <summary>
        /// Получить имя файла для помещения в него товаров
        /// </summary>
        /// <returns></returns>
        string GetProductsFileName();
        /// <summary>
        /// Получить имя файла для помещения в него ячеек
        /// </summary>
        /// <returns></returns>
        string GetCellsFileName();
        /// <summary>
        /// Запустить процедуру массового добавления товаров с последующей выгрузкой данных на устройство
        /// </summary>
        /// <param name="overwriteExisting"></param>
        void ImportProductsAndUpload(bool overwriteExisting);
        /// <summary>
        /// Запустить процедуру массового добавления ячеек с последующей выгрузкой данных на устройство
        /// </summary>
        /// <param name="overwriteExisting"></param>
        void ImportCellsAndUpload(bool overwriteExisting);
        /// <summary>
        /// Запустить процедуру обработки файла пользовательской таблицы
        /// </summary>
        /// <param name="tableInfo">Данные таблицы</param>
        void ImportTableAndUpload(DocumentTableInfo tableInfo);
        /// <summary>
        /// Запустить процедуру обработки файла пользовательской таблицы
        /// </summary>
        /// <param name="tableInfo">Данные таблицы</param>
        /// <param name="reader">Источник данных пользовательской таблицы</param>
        void ImportTableAndUpload(DocumentTableInfo tableInfo, TextReader reader);
        /// <summary>
        /// Запустить процедуру массового добавления палет с последующей выгрузкой данных на устройство
        /// </summary>
        void ImportPalletsAndUpload();
        /// <summary>
        /// Запустить процедуру конвертирования файла документа
        /// </summary>
        /// <param name="sourceName">Имя исходного файла</param>
        void ImportDocumentAndUpload(string sourceName);
        /// <summary>
        /// Событие изменения состояния
        /// </summary>
        event ProgressEventHandler ProgressChanged;
        /// <summary>
        /// Признак того, что не считываем первую строку (значения заголовка таблицы)
        /// </summary>
        bool NotReadFirstString { get; set; }
        /// <summary>
        /// Запустить процедуру конвертирования и закачки данных на устройство
        /// </summary>
        /// <param name="doc">Документ</param>
        void ExportDocument(Document doc);
        /// <summary>
        /// Запустить процедуру конвертирования и скачки данных с устройства
        /// </summary>
        /// <param name="doc">Документ</param>
        void ConvertDocumentDownload(Document doc);
        /// <summary>
        /// Метод возвращает расширение файла для данного конвертера
        /// </summary>
        /// <returns>Расширение файла конвертера</returns>
        string GetExtension();
    }

    /// <summary>
    /// Интерфейс, реализуемый для передачи файлов обмена
    /// </summary>
    public interface IDataProvider : IDisposable
    {
        /// <summary>
        /// Метод инициализации экземпляра класса. Должен вызываться при копировании
        /// объекта из исходного объекта.
        /// </summary>
        /// <param name="initializationString">Строка вроде "ComPort=COM3" или "MacAddress=XX:XX:XX:XX:XX:XX:XX"</param>
        /// <param name="direction">Направление обмена</param>
        /// <returns>true, если инициализация прошла успешно</returns>
        bool InitExchange(string initializationString, ExchangeDirection direction);
        /// <summary>
        /// Возвращает true, если уже был произведен вызов InitExchange()
        /// </summary>
        bool IsInited { get; }

        /// <summary>
        /// Возвращает последнюю считанную позицию от начала данных
        /// </summary>
        int LastDataPosition { get; }

        /// <summary>
        /// Закрывает обмен и освобождает интерфейсы.
        /// </summary>
        void CloseExchange();

        /// <summary>
        /// Получение данных от основного приложения
        /// </summary>
        /// <param name="paramenters">Набор параметров</param>
        /// <returns></returns>
        object RetrieveData(params object[] paramenters);
        /// <summary>
        /// Передача данных основному приложению
        /// </summary>
        /// <param name="data">Данные</param>
        /// <param name="parameters">Набор параметров</param>
        /// <returns></returns>
        bool SendData(object data, params object[] parameters);
        /// <summary>
        /// Сброс обмена
        /// </summary>
        /// <returns>true, если операция выполнена успешно</returns>
        bool ResetExchange();
        /// <summary>
        /// Направление обмена
        /// </summary>
        ExchangeDirection Direction { get; }
        /// <summary>
        /// Идентификатор обменника (используется системой для различий между собой)
        /// </summary>
        string Id { get; }
    }
    #endregion
}
