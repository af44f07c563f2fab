using System;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Протоколируемая информация о ходе обмена.
    /// </summary>
    public class ProgressInfo : EventArgs
    {
        public ProgressInfo(int progress, string message, bool isError)
        {
            Progress = progress;
            Message = message;
            IsError = isError;
        }

        /// <summary>
        /// Накопленный прогресс (в процентах).
        /// </summary>
        public int Progress { get; private set; }

        /// <summary>
        /// Выводимое сообщение.
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// Сообщение об ошибке.
        /// </summary>
        public bool IsError { get; private set; }
    }
}
