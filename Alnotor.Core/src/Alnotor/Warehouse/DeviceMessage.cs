using System;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Сообщение пользователю терминала.
    /// </summary>
    public class DeviceMessage
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public string Sender { get; set; }
        /// <summary>
        /// Получатель; пустая строка — все пользователи.
        /// </summary>
        public string UserId { get; set; }
        public DateTime Created { get; set; }
    }
}
