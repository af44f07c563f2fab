using System;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Сведения об устройстве (терминале): кто на нём работает, когда оно отзывалось,
    /// лицензировано ли. Прочие сведения хранятся полями. Licensed в файле не хранится:
    /// его ставит StorageConnector.GetDevices по файлам лицензий.
    /// </summary>
    public class DeviceInfo : Expandable
    {
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
        public string DeviceIP { get; set; }
        public string UserId { get; set; }
        public string WarehouseId { get; set; }
        public string BatteryStatus { get; set; }
        public DateTime LastInfoTime { get; set; }
        public bool Licensed { get; internal set; }
    }
}
