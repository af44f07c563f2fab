using System;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Итог завершенной работы: результат (или исключение) и название работы.
    /// </summary>
    public class WorkCompleteInfo : EventArgs
    {
        public WorkCompleteInfo(object result, string description)
        {
            Result = result;
            Description = description;
        }

        /// <summary>
        /// Результат работы; исключение, если работа завершилась ошибкой.
        /// </summary>
        public object Result { get; private set; }

        /// <summary>
        /// Название работы ("Upload", "Download", "GetTerminalId" ...).
        /// </summary>
        public string Description { get; private set; }
    }
}
