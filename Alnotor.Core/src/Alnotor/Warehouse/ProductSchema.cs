namespace Alnotor.Warehouse
{
    /// <summary>
    /// Настройки справочника номенклатуры: где он хранится и ищется, размеры обновлений.
    /// </summary>
    public class ProductSchema
    {
        /// <summary>
        /// Справочник хранится на терминале.
        /// </summary>
        public bool DeviceSide { get; set; }
        /// <summary>
        /// Справочник хранится на сервере.
        /// </summary>
        public bool ServerSide { get; set; }
        /// <summary>
        /// Товары запрашиваются из учётной системы.
        /// </summary>
        public bool ErpSide { get; set; }
        /// <summary>
        /// Искать товар сначала на сервере.
        /// </summary>
        public bool ServerSearchPriority { get; set; }
        public int ProductsXmlSizeForSupportUpdates { get; set; }
        public int UpdateMaxSize { get; set; }
    }
}
