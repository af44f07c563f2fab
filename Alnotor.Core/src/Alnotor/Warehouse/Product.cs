namespace Alnotor.Warehouse
{
    /// <summary>
    /// Товар справочника номенклатуры. Прочие колонки справочника хранятся полями.
    /// </summary>
    public class Product : Expandable
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Marking { get; set; }
        public string Barcode { get; set; }
        public string BasePackingId { get; set; }
        public string UnitId { get; set; }
    }
}
