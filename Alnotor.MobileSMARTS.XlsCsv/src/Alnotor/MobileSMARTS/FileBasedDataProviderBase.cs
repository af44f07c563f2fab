using System;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Основа поставщиков данных обмена, работающих с одним файлом: строка инициализации - путь к
    /// файлу. Сам по себе файл не открывает; чтение и запись - в наследниках.
    /// </summary>
    public class FileBasedDataProviderBase : IDataProvider
    {
        public FileBasedDataProviderBase()
        {
            Id = "file";
        }

        /// <summary>
        /// Путь к файлу обмена.
        /// </summary>
        public string Filename { get; protected set; }

        public string Id { get; protected set; }

        public bool IsInited { get; protected set; }

        public int LastDataPosition { get; protected set; }

        public ExchangeDirection Direction { get; protected set; }

        /// <summary>
        /// Запоминает файл и направление; успешна, если путь задан.
        /// </summary>
        public virtual bool InitExchange(string initializationString, ExchangeDirection direction)
        {
            Filename = initializationString;
            Direction = direction;
            LastDataPosition = 0;
            IsInited = !string.IsNullOrEmpty(initializationString);
            return IsInited;
        }

        public virtual void CloseExchange()
        {
            IsInited = false;
        }

        public virtual object RetrieveData(params object[] parameters)
        {
            return null;
        }

        public virtual bool SendData(object data, params object[] parameters)
        {
            return false;
        }

        /// <summary>
        /// Закрывает файл и открывает его заново с начала.
        /// </summary>
        public virtual bool ResetExchange()
        {
            string filename = Filename;
            ExchangeDirection direction = Direction;
            CloseExchange();
            return InitExchange(filename, direction);
        }

        public void Dispose()
        {
            CloseExchange();
        }
    }
}
