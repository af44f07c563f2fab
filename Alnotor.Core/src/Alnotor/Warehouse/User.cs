using System.Collections.Generic;
using System.Xml.Serialization;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Пользователь. Password — хеш пароля.
    /// </summary>
    public class User
    {
        private readonly List<string> warehouseIds = new List<string>();
        private WarehouseCollection warehouses;

        public string Id { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        public string Barcode { get; set; }
        public string GroupId { get; set; }

        /// <summary>
        /// Склады, на которых работает пользователь.
        /// </summary>
        public List<string> WarehouseIds
        {
            get { return warehouseIds; }
        }

        /// <summary>
        /// Склад пользователя по номеру в WarehouseIds; null, если такого склада нет в
        /// конфигурации, с которой пользователь загружен (StorageConnector.GetUsers).
        /// </summary>
        public Warehouse GetWarehouse(int index)
        {
            if (warehouses == null)
                return null;
            return warehouses.FindById(warehouseIds[index]);
        }

        internal void SetWarehouses(WarehouseCollection environmentWarehouses)
        {
            warehouses = environmentWarehouses;
        }
    }
}
