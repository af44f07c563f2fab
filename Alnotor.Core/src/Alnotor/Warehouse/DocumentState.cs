using System;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Состояние документа в его истории: кто и когда его изменил.
    /// </summary>
    public class DocumentState
    {
        public string Name { get; set; }
        public string UserId { get; set; }
        public string DeviceId { get; set; }
        public bool Modified { get; set; }
        public DateTime ModifiedDate { get; set; }
    }
}
