using System;
using System.Collections.Generic;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Устройства (терминалы) хранилища.
    /// </summary>
    public class DeviceInfoCollection : List<DeviceInfo>
    {
        /// <summary>
        /// Найти элемент по DeviceId (без учёта регистра); null, если его нет.
        /// </summary>
        public DeviceInfo FindById(string deviceId)
        {
            foreach (DeviceInfo item in this)
            {
                if (string.Equals(item.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
                    return item;
            }
            return null;
        }
    }
}
