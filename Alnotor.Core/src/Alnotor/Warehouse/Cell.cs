namespace Alnotor.Warehouse
{
    /// <summary>
    /// Место хранения (ячейка) склада.
    /// </summary>
    public class Cell : Expandable
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Barcode { get; set; }
        public string WarehouseId { get; set; }
    }
}
